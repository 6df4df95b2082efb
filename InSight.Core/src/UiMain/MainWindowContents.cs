using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using P1Infrastructure.Localization;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.Window;

namespace InSight.UiMain
{
    /// <summary>
    /// A page of the main window: title, its own menu and shortcuts. The view's keys
    /// (ViewKeyList) and the menu's keys are the window's local shortcut group named after the
    /// title while the page is visible; AddLocalKeys adds a group that stays.
    /// </summary>
    public abstract class MainWindowContents : TabViewModel
    {
        private readonly Action<string, List<KeyList>> _addLocalKeys;
        private readonly Action<string> _removeLocalKeys;
        private bool _isVisible;

        protected MainWindowContents(string title, Menu menu, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys)
            : base(title)
        {
            Title = title;
            DisplayName = title;
            Menu = menu;
            _addLocalKeys = addLocalKeys;
            _removeLocalKeys = removeLocalKeys;
        }

        public string Title { get; }

        public Menu Menu { get; protected set; }

        public bool IsInfoBarVisible { get; set; } = true;

        /// <summary>
        /// Whether Back returns to this page after leaving it.
        /// </summary>
        public bool PutOnViewStack { get; protected set; } = true;

        public List<KeyList> ViewKeyList { get; } = new List<KeyList>();

        public override bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (!Set(ref _isVisible, value))
                {
                    return;
                }
                if (value)
                {
                    _addLocalKeys?.Invoke(Title, LocalKeys());
                }
                else
                {
                    _removeLocalKeys?.Invoke(Title);
                }
            }
        }

        protected void AddLocalViewKeys(Key key, Action action, string helpText, ModifierKeys modifiers)
        {
            ViewKeyList.Add(new KeyList { Key = key, Action = action, HelpText = Strings.Lookup("Shortcut.HelpText", helpText), ModifierKeys = modifiers });
            if (IsVisible)
            {
                _addLocalKeys?.Invoke(Title, LocalKeys());
            }
        }

        private List<KeyList> LocalKeys()
        {
            return ViewKeyList.Concat(Menu?.DynamicMenuKeys.Values.SelectMany(keys => keys) ?? Enumerable.Empty<KeyList>()).ToList();
        }

        protected void AddLocalKeys(string group, List<KeyList> keys)
        {
            _addLocalKeys?.Invoke(group, keys);
        }
    }
}
