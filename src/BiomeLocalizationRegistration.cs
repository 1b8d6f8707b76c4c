using Jotunn.Managers;

namespace BiomeGenerator
{
    internal static class BiomeLocalizationRegistration
    {
        internal static void Register()
        {
            // Adds each language's catalog from Loc to Jotunn's localization.
            Jotunn.Entities.CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            foreach (string language in Loc.Languages)
            {
                // AddTranslation takes the language by ref, and a foreach variable cannot be
                // passed by ref, so it is copied first.
                string lang = language;
                loc.AddTranslation(ref lang, Loc.Catalog(lang));
            }
        }
    }
}
