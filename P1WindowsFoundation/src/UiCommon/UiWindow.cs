using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using P1WindowsFoundation.KeyboardManager;

namespace P1WindowsFoundation.UiCommon
{
    /// <summary>
    /// Base of every top-level window's view model. When its view attaches it keeps the window,
    /// registers it under its id (window place) and routes the window's preview keys to the keyboard
    /// handler, then to the local shortcuts, while IsShortcutKeysEnabled.
    /// </summary>
    public abstract class UiWindow : Screen
    {
        private readonly string _windowId;
        private readonly IPreviewKeyboardHandler _keyboardHandler;

        protected UiWindow(string windowId, string title, IPreviewKeyboardHandler keyboardHandler)
        {
            _windowId = windowId;
            _keyboardHandler = keyboardHandler;
            WindowTitle = title;
            DisplayName = title;
        }

        /// <summary>
        /// Called with each window and its id when the window's view attaches.
        /// </summary>
        public static Action<System.Windows.Window, string> RegisterWindow { get; set; }

        public string WindowTitle { get; }

        public System.Windows.Window Window { get; private set; }

        public bool IsShortcutKeysEnabled { get; set; } = true;

        public Dictionary<string, List<KeyList>> LocalKeyList { get; } = new Dictionary<string, List<KeyList>>();

        public void AddLocalShortcut(string title, List<KeyList> keyList)
        {
            foreach (var key in keyList)
            {
                ShortcutConflictDetector.LogConflicts("local", title, key, LocalKeyList, _keyboardHandler?.GetGlobalKeys());
            }
            LocalKeyList[title] = keyList;
        }

        public void RemoveLocalShortcut(string title)
        {
            LocalKeyList.Remove(title);
        }

        public void RemoveGlobalShortcut(string title)
        {
            _keyboardHandler?.RemoveGlobalShortcut(title);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);

            // The attached view is the window itself, or a view the window manager put in a window.
            var window = GetView(context) as System.Windows.Window ??
                         (view is DependencyObject element ? System.Windows.Window.GetWindow(element) : null);
            if (window == null || window == Window)
            {
                return;
            }

            Window = window;
            RegisterWindow?.Invoke(window, _windowId);
            window.PreviewKeyDown += OnWindowPreviewKeyDown;
            window.PreviewKeyUp += OnWindowPreviewKeyUp;
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (!IsShortcutKeysEnabled)
            {
                return;
            }

            var focusedElement = Keyboard.FocusedElement;
            _keyboardHandler?.OnPreviewKeyDown(args);

            var keyboardUtils = new KeyboardUtils();
            // A focus change here is an Escape that left an input control; it runs no shortcut.
            if (args.Handled || Keyboard.FocusedElement != focusedElement || keyboardUtils.InputControlHasKeyFocus(args))
            {
                return;
            }

            var key = args.Key == Key.System ? args.SystemKey : args.Key;
            var pressed = keyboardUtils.ConvertKeysToString(key, Keyboard.Modifiers);
            var match = LocalKeyList.Values.SelectMany(keys => keys)
                .FirstOrDefault(k => k.Action != null && k.Key != Key.None && keyboardUtils.ConvertKeysToString(k.Key, k.ModifierKeys) == pressed);
            if (match != null)
            {
                match.Action();
                args.Handled = true;
            }
        }

        private void OnWindowPreviewKeyUp(object sender, KeyEventArgs args)
        {
            if (IsShortcutKeysEnabled)
            {
                _keyboardHandler?.OnPreviewKeyUp(args);
            }
        }
    }
}
