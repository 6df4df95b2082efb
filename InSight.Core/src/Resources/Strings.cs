using System.Resources;

namespace InSight.Resources
{
    /// <summary>
    /// The string table (Strings.resx) behind P1Infrastructure.Localization.Strings; entries are
    /// named "category.text".
    /// </summary>
    public class Strings
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("InSight.Resources.Strings", typeof(Strings).Assembly);
    }
}
