/*
 * Routes keyboard input for the application. A preview key-down is first matched against the
 * registered global shortcuts; on a match it runs that shortcut's action and marks the event
 * handled, and otherwise it is forwarded to each registered client's OnKeyDown. A preview key-up
 * always goes to the clients. Both previews do nothing while IsEnabled is false, or while
 * KeyboardUtils reports that a text box, menu item or ItemsTextBox has keyboard focus. Shortcuts
 * are grouped by title, and each new one is checked by ShortcutConflictDetector, which logs
 * clashes with existing entries before the shortcut is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using P1Infrastructure.Localization;
using P1Infrastructure.Logging;

namespace P1WindowsFoundation.KeyboardManager
{
    public class GlobalKeyboardManager : IPreviewKeyboardHandler, IKeyboardHandler
    {
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Clients are called in the order they were added. A client added twice is called twice,
        /// and RemoveClient drops only its first occurrence.
        /// </summary>
        readonly List<IKeyboardHandler> _clientList = new List<IKeyboardHandler>();
        /// <summary>
        /// Maps a title to every shortcut registered under it, so one title can hold several key
        /// combinations.
        /// </summary>
        private Dictionary<string, List<KeyList>> _globalKeyList { get; set; } = new Dictionary<string, List<KeyList>>();

        /// <summary>
        /// Last focused element reported by WhoHasKeyFocus, kept so that a focus change is logged
        /// once rather than on every call.
        /// </summary>
        private UIElement _keyboardFocusElement;

        public GlobalKeyboardManager()
        {
        }

        public void AddClient(IKeyboardHandler client)
        {
            _clientList.Add(client);
        }

        public void RemoveClient(IKeyboardHandler client)
        {
            _clientList.Remove(client);
        }

        public void OnPreviewKeyDown(KeyEventArgs args)
        {
            if (!IsEnabled)
                return;

            var keyboardUtils = new KeyboardUtils();
            // Returning leaves the event unhandled, so keys typed into a text box are not taken as
            // shortcuts. On Escape this call also moves focus out of the control.
            if (keyboardUtils.InputControlHasKeyFocus(args))
                return;

            var modifier = Keyboard.Modifiers; // e.g. control
            // Shortcuts are compared by their string form, so the modifier set must match exactly:
            // Ctrl+Shift+S does not match a shortcut registered with Control alone.
            string pressedShortcut = keyboardUtils.ConvertKeysToString(args.Key, modifier);

            // The first match in dictionary enumeration order wins and ends the search, so when
            // two titles share a combination only one action runs.
            foreach (var keyLists in _globalKeyList.Values)
            {
                foreach (var keyList in keyLists)
                {
                    if (keyboardUtils.ConvertKeysToString(keyList.Key, keyList.ModifierKeys) == pressedShortcut)
                    {
                        if (keyList.Action != null)
                            keyList.Action();

                        // Handled is set even when Action is null, so a shortcut without an action
                        // still swallows the key and no client sees it.
                        args.Handled = true;
                        return;
                    }
                }
            }

            // Clients get the key-down only when no global shortcut matched.
            foreach (var keyClient in _clientList)
            {
                keyClient.OnKeyDown(args);
            }
        }

        public void OnPreviewKeyUp(KeyEventArgs args)
        {
            if (!IsEnabled)
                return;

            var keyboardUtils = new KeyboardUtils();
            if (keyboardUtils.InputControlHasKeyFocus(args))
                return;

            foreach (var keyClient in _clientList)
            {
                keyClient.OnKeyUp(args);
            }
        }

        /// <summary>
        /// These IKeyboardHandler members perform no work in either state of IsEnabled.
        /// </summary>
        public void OnKeyDown(KeyEventArgs args)
        {
            if (IsEnabled)
            { }
        }

        public void OnKeyUp(KeyEventArgs args)
        {
            if (IsEnabled)
            { }
        }

        /// <summary>
        /// Add a global keyboard shortcut
        /// </summary>
        /// <param name="title"></param>
        /// <param name="key"></param>
        /// <param name="action"></param>
        /// <param name="modifiers"></param>
        public void AddGlobalShortcut(string title, Key key, Action action, string helpText = "", ModifierKeys modifiers = ModifierKeys.None)
        {
            var keyList = new KeyList()
            {
                Key = key,
                HelpText = Strings.Lookup("Shortcut.HelpText", helpText),
                Action = action,
                ModifierKeys = modifiers,
                IsGlobal = true
            };

            List<KeyList> keyLists;
            // The check runs before the new entry is added, so the candidate is compared only with
            // earlier shortcuts. A conflict is only logged; registration still goes ahead.
            ShortcutConflictDetector.LogConflicts("global", title, keyList, _globalKeyList);
            if (!_globalKeyList.TryGetValue(title, out keyLists))
            {
                keyLists = new List<KeyList>();
                keyLists.Add(keyList);
                _globalKeyList.Add(title, keyLists);
            }
            else
            {
                // Registering under an existing title appends to its list instead of replacing it,
                // and identical duplicate entries are kept.
                keyLists.Add(keyList);
                _globalKeyList[title] = keyLists;
            }
        }

        /// <summary>
        /// Drops every shortcut under the title. An unknown title is ignored.
        /// </summary>
        public void RemoveGlobalShortcut(string title)
        {
            _globalKeyList.Remove(title);
        }

        /// <summary>
        /// The shortcut list is usually private in the class for global shortcuts.
        /// This method returns a clone of that list.
        /// This is to prevent source shortcut list from be changed outside of original class.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<KeyList>> GetGlobalKeys()
        {
            // Each list is copied, but the KeyList objects inside are the same instances, so
            // changing an entry's properties changes the registered shortcut.
            var dic = _globalKeyList.ToDictionary(item => item.Key, item => new List<KeyList>(item.Value));
            return dic;
        }

        /// <summary>
        /// Logs the focused element whenever it differs from the last one logged. When nothing has
        /// focus it returns before updating the stored element, so the null focus is logged again
        /// on every call.
        /// </summary>
        private void WhoHasKeyFocus()
        {
            var newFocus = Keyboard.FocusedElement as UIElement;
            FrameworkElement fe = Keyboard.FocusedElement as FrameworkElement;

            if (_keyboardFocusElement != newFocus)
            {
                if (newFocus == null)
                {
                    Logger.LogInformation($"KeyboardFocus: {{null}}");
                    return;
                }
                else if (fe is not null)
                {
                    Logger.LogInformation($"KeyboardFocus: {newFocus} Name={fe.Name}");
                }
                else
                {
                    Logger.LogInformation($"KeyboardFocus: {newFocus}");
                }
                _keyboardFocusElement = newFocus;
            }
        }
    }
}
