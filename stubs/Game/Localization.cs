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

    /// <summary>Language name → (key without "$" → text). The game's own texts are in it; mods add theirs.</summary>
    public readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

    private string m_language = "English";

    private Localization()
    {
        foreach (var t in GameTexts)
        {
            Table("English")[t.key] = t.en;
            Table("German")[t.key] = t.de;
        }
    }

    private Dictionary<string, string> Table(string language)
    {
        if (!m_translations.TryGetValue(language, out Dictionary<string, string> table))
        {
            table = new Dictionary<string, string>();
            m_translations[language] = table;
        }
        return table;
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

    // The game's own texts that its stand-in and the mod show.
    private static readonly (string key, string en, string de)[] GameTexts =
    {
        ("KEY_AltPlace", "Shift", "Umschalt"),
        ("KEY_TabLeft", "Q", "Q"),
        ("KEY_TabRight", "E", "E"),
        ("msg_missingrequirement", "Missing requirements", "Fehlende Voraussetzungen"),
        ("msg_missingstation", "Requires a crafting station nearby", "Benötigt eine Werkbank in der Nähe"),
        ("msg_nobuildzone", "You can't build here", "Hier kannst du nicht bauen"),
        ("msg_privatezone", "This area is protected", "Dieses Gebiet ist geschützt"),
        ("msg_cantremovenow", "You can't remove this now", "Das kannst du jetzt nicht entfernen"),
        ("msg_invalidplacement", "Invalid placement", "Ungültige Platzierung"),
        ("msg_repaired", "repaired", "repariert"),
        ("msg_doesnotneedrepair", "does not need repair", "muss nicht repariert werden"),
        ("inventory_full", "Inventory full", "Inventar voll"),
        ("item_hammer", "Hammer", "Hammer"),
        ("item_bronzenails", "Bronze nails", "Bronzenägel"),
        ("item_ironnails", "Iron nails", "Eisennägel"),
        ("item_crystal", "Crystal", "Kristall"),
        ("item_tin", "Tin", "Zinn"),
        ("item_stone", "Stone", "Stein"),
        ("item_wood", "Wood", "Holz"),
        ("item_coal", "Coal", "Kohle"),
        ("item_bonefragments", "Bone fragments", "Knochenfragmente"),
        ("item_raspberries", "Raspberries", "Himbeeren"),
        ("item_bloodbag", "Bloodbag", "Blutbeutel"),
        ("item_dandelion", "Dandelion", "Löwenzahn"),
        ("item_resin", "Resin", "Harz"),
        ("item_honey", "Honey", "Honig"),
        ("item_guck", "Guck", "Glibber"),
        ("item_blueberries", "Blueberries", "Blaubeeren"),
        ("item_thistle", "Thistle", "Distel"),
        ("piece_crystalwall1x1", "Crystal wall", "Kristallwand"),
        ("piece_irongrate", "Iron grate", "Eisengitter"),
        ("piece_stonewall1x1", "Stone wall", "Steinwand"),
        ("piece_woodwall", "Wood wall", "Holzwand"),
        ("piece_woodwindow", "Wood window", "Holzfenster"),
        ("piece_forge", "Forge", "Schmiede"),
        ("piece_stonecutter", "Stonecutter", "Steinmetzbank"),
        ("piece_workbench", "Workbench", "Werkbank"),
    };
}
