// Small replacement for Jotunn's LocalizationManager and CustomLocalization: registers translations with the game's Localization.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        /// <summary>The translation set of the plug-in.</summary>
        public CustomLocalization GetLocalization() => m_localization;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>
        /// Gives the game's Localization the words of a language (keys without "$"); the game picks the words of
        /// its selected language and falls back to English.
        /// </summary>
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            foreach (KeyValuePair<string, string> pair in translations)
                Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }
}
