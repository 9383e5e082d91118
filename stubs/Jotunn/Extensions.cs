// Stand-in for the item/skill library's extension-method namespace, which the plug-in imports;
// it calls none of its methods, so the class is empty.
namespace Jotunn.Extensions;

public static class GameObjectExtensions
{
}
