using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace P1WindowsFoundation.KeyboardManager
{
    /// <summary>
    /// Sits in a window's preview key path and owns the global shortcuts; windows and menus get the
    /// GlobalKeyboardManager through this interface.
    /// </summary>
    public interface IPreviewKeyboardHandler
    {
        void OnPreviewKeyDown(KeyEventArgs args);

        void OnPreviewKeyUp(KeyEventArgs args);

        void AddGlobalShortcut(string title, Key key, Action action, string helpText = "", ModifierKeys modifiers = ModifierKeys.None);

        void RemoveGlobalShortcut(string title);

        Dictionary<string, List<KeyList>> GetGlobalKeys();
    }

    /// <summary>
    /// A client of the GlobalKeyboardManager: gets the keys no global shortcut took.
    /// </summary>
    public interface IKeyboardHandler
    {
        void OnKeyDown(KeyEventArgs args);

        void OnKeyUp(KeyEventArgs args);
    }
}
