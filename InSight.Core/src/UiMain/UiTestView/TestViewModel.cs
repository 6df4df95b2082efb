using System;
using System.Collections.Generic;
using Caliburn.Micro;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain.UiTestView
{
    /// <summary>
    /// The test page of test mode: a plain page.
    /// </summary>
    public class TestViewModel : MainWindowContents
    {
        public TestViewModel(string title, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys,
            GlobalKeyboardManager keyboardManager, IWindowManager windowManager)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
        }
    }
}
