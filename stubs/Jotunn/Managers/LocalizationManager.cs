// Small working replacement of the Jotunn library for the ChurchGlass mod: collecting the mods'
// texts and handing them to the game's Localization.
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        /// <summary>The texts of the calling mod (one collection serves every mod here).</summary>
        public CustomLocalization GetLocalization() => _localization;

        /// <summary>
        /// Copies every language's texts into the game's Localization, which looks a token up in
        /// its selected language when asked, so later language changes need nothing more. Runs
        /// after each AddTranslation.
        /// </summary>
        internal void Apply()
        {
            Localization loc = Localization.instance;
            if (loc == null) return;
            foreach (KeyValuePair<string, Dictionary<string, string>> language in _localization.Translations)
            {
                if (!loc.m_translations.TryGetValue(language.Key, out Dictionary<string, string> words))
                {
                    words = new Dictionary<string, string>();
                    loc.m_translations[language.Key] = words;
                }
                foreach (KeyValuePair<string, string> kv in language.Value) words[kv.Key] = kv.Value;
            }
        }
    }
}
