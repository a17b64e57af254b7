// Small working replacement of the Jotunn library for the ChurchGlass mod: a mod's texts per
// language. It sits beside LocalizationManager in Jotunn.Managers, where the mod looks for it.
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class CustomLocalization
    {
        /// <summary>Language name ("English", "German") to token (without "$") to text.</summary>
        internal Dictionary<string, Dictionary<string, string>> Translations { get; } =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds or replaces texts of one language and hands them to the game's Localization.</summary>
        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            if (!Translations.TryGetValue(language, out Dictionary<string, string> words))
            {
                words = new Dictionary<string, string>();
                Translations[language] = words;
            }
            foreach (KeyValuePair<string, string> kv in tokenValue) words[kv.Key] = kv.Value;
            LocalizationManager.Instance.Apply();
        }
    }
}
