// Stand-in for the game's Localization: the words of the chosen language, looked up by token.
// SetupLanguage starts the language over with no words; AddWord adds or replaces one; Localize
// replaces every $token in a text ($KEY_Button by the key bound to the game's button) and shows an
// unknown token as [token], then $1, $2... by the words given.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    private static readonly Regex s_token = new(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    /// <summary>Null until the game first asks for its localization.</summary>
    public static Localization m_instance;

    private readonly Dictionary<string, string> m_words = new();
    private string m_language = "English";

    /// <summary>Made on first use, in English.</summary>
    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>The key has no leading $.</summary>
    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) => s_token.Replace(text, match => Word(match.Groups[1].Value));

    public string Localize(string text, params string[] words)
    {
        var localized = Localize(text);
        for (var i = words.Length; i > 0; i--) localized = localized.Replace("$" + i, words[i - 1]);
        return localized;
    }

    private string Word(string key)
    {
        if (m_words.TryGetValue(key, out var word)) return word;
        var bound = key.StartsWith("KEY_") ? ZInput.instance.GetBoundKeyString(key.Substring(4)) : string.Empty;
        return bound.Length > 0 ? bound : "[" + key + "]";
    }
}
