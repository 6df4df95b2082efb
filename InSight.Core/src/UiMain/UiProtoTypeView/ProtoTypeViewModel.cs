using System;
using System.Collections.Generic;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain.UiProtoTypeView
{
    /// <summary>
    /// The prototype page of test mode: a plain page for trying out layouts.
    /// </summary>
    public class ProtoTypeViewModel : MainWindowContents
    {
        public ProtoTypeViewModel(string title, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
        }
    }
}
