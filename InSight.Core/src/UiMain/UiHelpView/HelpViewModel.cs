using System;
using System.Collections.Generic;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain.UiHelpView
{
    /// <summary>
    /// The help page: the keyboard shortcut list the main window fills before showing it.
    /// </summary>
    public class HelpViewModel : MainWindowContents
    {
        public HelpViewModel(string title, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys,
            ShortCutViewModel shortCutViewModel)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            ShortCutView = shortCutViewModel;
        }

        public ShortCutViewModel ShortCutView { get; }
    }
}
