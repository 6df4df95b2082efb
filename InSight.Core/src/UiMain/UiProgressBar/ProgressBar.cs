using System;
using P1WindowsFoundation.UiProgressBar;

namespace InSight.UiMain.UiProgressBar
{
    /// <summary>
    /// Makes progress bars through the factory the main window installs, so that they show in
    /// its list. Bars made before that work but are shown nowhere.
    /// </summary>
    public static class ProgressBar
    {
        private static Func<string, Action, IProgressBar> _factory;

        public static void Initialize(Func<string, Action, IProgressBar> factory)
        {
            _factory = factory;
        }

        public static IProgressBar Create(string title, Action cancelAction = null)
        {
            var factory = _factory;
            return factory != null ? factory(title, cancelAction) : new ProgressBarViewModel(title, cancelAction);
        }
    }
}
