/*
 * Builds one top-level WPF MenuItem and its entries. Action and option entries both pass through
 * AddShortcut. When a key is given, it shows the key text on the entry and registers the shortcut
 * in one of two places: as a global shortcut with the keyboard handler, remembering its title, or
 * as a key list in DynamicMenuKeys. Clear undoes both kinds of registration and empties the menu,
 * so the menu can be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using P1Infrastructure.Localization;
using P1WindowsFoundation.KeyboardManager;

namespace P1WindowsFoundation.Window
{
    /// <summary>
    /// One top-level menu. Entry shortcuts become global shortcuts when the menu has a keyboard
    /// handler; otherwise they are kept in DynamicMenuKeys for the menu's owner to use.
    /// </summary>
    public class Menu
    {
        private readonly IPreviewKeyboardHandler _keyboardHandler;
        /// <summary>
        /// Titles registered with the keyboard handler, so Clear removes exactly these global
        /// shortcuts.
        /// </summary>
        private readonly List<string> _globalShortcutTitles = new List<string>();

        public Menu(string title, IMenuViewModel viewModel, IPreviewKeyboardHandler keyboardHandler = null)
        {
            MenuItem = new MenuItem { Header = title };
            ViewModel = viewModel;
            _keyboardHandler = keyboardHandler;
        }

        public MenuItem MenuItem { get; }

        /// <summary>
        /// The owner that option entries added from now on bind to.
        /// </summary>
        public IMenuViewModel ViewModel { get; set; }

        public Dictionary<string, List<KeyList>> DynamicMenuKeys { get; } = new Dictionary<string, List<KeyList>>();

        public MenuItem AddActionMenu(string title, Action action, Key key = Key.None, ModifierKeys modifiers = ModifierKeys.None,
            string helpText = "", ImageSource icon = null)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action?.Invoke();
            if (icon != null)
            {
                item.Icon = new Image { Source = icon };
            }
            AddShortcut(item, title, key, modifiers, helpText, action);
            MenuItem.Items.Add(item);
            return item;
        }

        /// <summary>
        /// A check entry bound two-way to the owner's bool property; its shortcut toggles it.
        /// </summary>
        public void AddOptionMenu(string title, string boolPropertyName, Key key = Key.None, ModifierKeys modifiers = ModifierKeys.None,
            string helpText = "")
        {
            var item = new MenuItem { Header = title, IsCheckable = true };
            // The binding takes ViewModel as it is at this call; setting ViewModel later does not
            // rebind entries already added.
            item.SetBinding(MenuItem.IsCheckedProperty, new Binding(boolPropertyName) { Source = ViewModel, Mode = BindingMode.TwoWay });
            // Toggling IsChecked goes through the two-way binding, so the shortcut changes the
            // owner's property just as a click does.
            AddShortcut(item, title, key, modifiers, helpText, () => item.IsChecked = !item.IsChecked);
            MenuItem.Items.Add(item);
        }

        public void AddMenuSeparator()
        {
            MenuItem.Items.Add(new Separator());
        }

        public void Clear()
        {
            foreach (var title in _globalShortcutTitles)
            {
                // Titles are recorded only when a keyboard handler exists, so this loop never runs
                // with a null handler.
                _keyboardHandler.RemoveGlobalShortcut(title);
            }
            _globalShortcutTitles.Clear();
            DynamicMenuKeys.Clear();
            MenuItem.Items.Clear();
        }

        private void AddShortcut(MenuItem item, string title, Key key, ModifierKeys modifiers, string helpText, Action action)
        {
            if (key == Key.None)
            {
                return;
            }

            item.InputGestureText = new KeyboardUtils().ConvertKeysToString(key, modifiers);
            var text = string.IsNullOrEmpty(helpText) ? title : helpText;
            if (_keyboardHandler != null)
            {
                _keyboardHandler.AddGlobalShortcut(title, key, action, text, modifiers);
                _globalShortcutTitles.Add(title);
            }
            else
            {
                // Keyed by title, so a later entry with the same title replaces the earlier one's
                // keys. The help text is localised under the "Shortcut.HelpText" category before
                // it is stored.
                DynamicMenuKeys[title] = new List<KeyList>
                {
                    new KeyList { Key = key, ModifierKeys = modifiers, HelpText = Strings.Lookup("Shortcut.HelpText", text), Action = action }
                };
            }
        }
    }
}
