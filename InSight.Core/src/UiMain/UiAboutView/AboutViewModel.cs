/*
 * Fills the about page's four texts once, at construction, from the program options and the
 * application version. Nothing updates them afterwards.
 */
using System;
using System.Collections.Generic;
using P1Infrastructure.Utils;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain.UiAboutView
{
    /// <summary>
    /// The about page: program name, edition, version and copyright.
    /// </summary>
    public class AboutViewModel : MainWindowContents
    {
        /// <summary>
        /// Gives the base a null menu, so only the page's own view keys become its local shortcuts.
        /// </summary>
        public AboutViewModel(string title, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys,
            ApplicationVersion version, ProgramOptions programOptions)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            ProgramName = programOptions.ProgramName;
            Edition = programOptions.EditionName;
            // When releaseType is empty, TrimEnd drops the trailing space, so the text ends with
            // the build number.
            Version = $"Version {version.major}.{version.minor}.{version.build} {version.releaseType}".TrimEnd();
            Copyright = version.copyright;
        }

        public string ProgramName { get; }
        public string Edition { get; }
        public string Version { get; }
        public string Copyright { get; }
    }
}
