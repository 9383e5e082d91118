// Stand-in for the game's Localization: words per language, the selected language, and turning
// $tokens into the selected language's words (English when it has none).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public void SetLanguage(string language) => m_language = language;

    /// <summary>
    /// A token found in neither language stays as written here, while the game shows its name in
    /// brackets.
    /// </summary>
    public string Localize(string text) => text == null ? null : Token.Replace(text, match =>
        Find(m_language, match.Groups[1].Value) ?? Find("English", match.Groups[1].Value) ?? match.Value);

    internal void AddWords(string language, Dictionary<string, string> words)
    {
        if (!m_words.TryGetValue(language, out var known)) m_words[language] = known = new Dictionary<string, string>();
        foreach (var pair in words) known[pair.Key] = pair.Value;
    }

    private string Find(string language, string key) =>
        m_words.TryGetValue(language, out var words) && words.TryGetValue(key, out var text) ? text : null;
}
