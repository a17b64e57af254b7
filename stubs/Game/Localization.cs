// Stand-in of the game's localization for the ChurchGlass mod: $tokens replaced by the selected language's texts.
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Texts per language (key without "$" → text). Localize replaces every "$token" (letters,
/// digits, "_") by the selected language's text, else English; unknown tokens stay as they are.
/// </summary>
public class Localization
{
    private static Localization s_instance;

    /// <summary>Always there (made on first use), in the start menu and in the world.</summary>
    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    /// <summary>Language name → (key without "$" → text). English holds the stand-in's own texts; mods add theirs.</summary>
    public readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

    private string m_language = "English";

    private Localization()
    {
        m_translations["English"] = new Dictionary<string, string>(GameTexts);
    }

    /// <summary>Selects a language that has texts; false (and no change) for an unknown one.</summary>
    public bool SetLanguage(string language)
    {
        if (language == null || !m_translations.ContainsKey(language))
        {
            return false;
        }
        m_language = language;
        return true;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int end = i + 1;
            while (c == '$' && end < text.Length && IsTokenChar(text[end]))
            {
                end++;
            }
            if (c != '$' || end == i + 1)
            {
                sb.Append(c);
                i++;
                continue;
            }
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(TryTranslate(key, out string found) ? found : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }

    private static bool IsTokenChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    private bool TryTranslate(string key, out string text)
    {
        if (m_translations.TryGetValue(m_language, out Dictionary<string, string> table) && table.TryGetValue(key, out text))
        {
            return true;
        }
        if (m_translations.TryGetValue("English", out table) && table.TryGetValue(key, out text))
        {
            return true;
        }
        text = null;
        return false;
    }

    // English texts of the tokens the stand-in and the mod show: key names in the mod's help
    // line and the messages of building, taking down, repairing and a full inventory.
    private static readonly Dictionary<string, string> GameTexts = new Dictionary<string, string>
    {
        { "KEY_AltPlace", "Shift" },
        { "KEY_TabLeft", "Q" },
        { "KEY_TabRight", "E" },
        { "msg_missingrequirement", "Missing requirements" },
        { "msg_missingstation", "Requires a crafting station nearby" },
        { "msg_nobuildzone", "You can't build here" },
        { "msg_privatezone", "This area is protected" },
        { "msg_cantremovenow", "You can't remove this now" },
        { "msg_invalidplacement", "Invalid placement" },
        { "msg_repaired", "repaired" },
        { "msg_doesnotneedrepair", "does not need repair" },
        { "inventory_full", "Inventory full" },
    };
}
