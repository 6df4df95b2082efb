/*
 * Holds a shortcut's display title, key text and action name as plain settable strings.
 */
using System.Windows.Input;
using P1Infrastructure.Localization;

namespace P1WindowsFoundation.KeyboardManager
{
    public class ContextMenuShortcutObject
    {
        public string Title { get; set; }
        public string Key { get; set; }
        public string Action { get; set; }
    }
}
