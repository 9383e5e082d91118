// Stand-in for the UnpatchSelf member of the Harmony build that BepInEx ships (the NuGet Harmony
// package lacks it): removes every patch made under this instance's id.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
