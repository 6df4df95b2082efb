using System;
using System.Collections.Generic;
using System.Windows;
using P1Infrastructure.Logging;

namespace InSight.Resources.SkinManager
{
    /// <summary>
    /// Applies a skin: merges its resource dictionaries (pack URIs) into the application's resources.
    /// </summary>
    public class SkinManager
    {
        public SkinManager(string skinName, List<string> resourceUris)
        {
            foreach (var resourceUri in resourceUris)
            {
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(resourceUri, UriKind.RelativeOrAbsolute) });
            }
            Logger.LogInformation($"Skin {skinName} loaded from {string.Join(", ", resourceUris)}");
        }
    }
}
