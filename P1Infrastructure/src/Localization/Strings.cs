using System.Globalization;
using System.Resources;

namespace P1Infrastructure.Localization
{
    /// <summary>
    /// Localised text: the entry named "category.text" in StringResourceManager for the current UI
    /// culture, else the text itself.
    /// </summary>
    public static class Strings
    {
        public static ResourceManager StringResourceManager { get; set; }

        public static string Lookup(string category, string text)
        {
            var resourceManager = StringResourceManager;
            if (resourceManager == null || text == null)
            {
                return text;
            }
            try
            {
                return resourceManager.GetString(category + "." + text, CultureInfo.CurrentUICulture) ?? text;
            }
            catch (MissingManifestResourceException)
            {
                return text;
            }
        }
    }
}
