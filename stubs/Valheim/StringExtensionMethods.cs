// Stand-in for the game's string extension that gives a hash stable across runs (FNV-1a over the chars).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}
