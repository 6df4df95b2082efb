/*
 * Turns WPF key input into comparable shortcut strings and decides whether a keystroke belongs to
 * a text-entry control. ConvertKeysToString builds "modifier+key" text with the WPF and WinForms
 * converters. For Oem keys it falls back to the Win32 ToUnicode call, so punctuation appears as
 * the character produced on the current layout. KeyList stores one shortcut, with equality based
 * on key, modifiers and help text. ShortcutConflictDetector compares a candidate to existing
 * shortcuts through the same string form and logs each clash without preventing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Text;
using System.Windows.Forms;
using P1Infrastructure.Logging;

namespace P1WindowsFoundation.KeyboardManager
{
    public class KeyboardUtils
    {
        /// <summary>
        /// Get what keys are pressed using windows API.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int ToUnicode(
            uint virtualKeyCode, uint scanCode,
            byte[] keyboardState,
            [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder receivingBuffer,
            int bufferSize, uint flags);

        /// <summary>
        /// Fills a 256-byte array with the state of each virtual key, which ToUnicode needs in
        /// order to apply Shift and other modifiers.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetKeyboardState(
            [Out] byte[] receivingBuffer);

        /// <summary>
        /// Matches exact runtime type names only, so a control derived from TextBox under another
        /// class name returns false.
        /// </summary>
        public bool InputControlHasKeyFocus(System.Windows.Input.KeyEventArgs args)
        {
            var element = Keyboard.FocusedElement;

            var frameworkElement = element as System.Windows.FrameworkElement;

            bool thisIsInputControl = false;
            if (frameworkElement is not null)
            {
                if (frameworkElement.GetType().Name == "TextBox" || frameworkElement.GetType().Name == "MenuItem" || frameworkElement.GetType().Name == "ItemsTextBox")
                {
                    thisIsInputControl = true;
                }
                else
                {
                    thisIsInputControl = false;
                }

                // On Escape inside such a control, focus moves to the nearest focusable ancestor
                // so that later keys reach shortcut handling. The method still returns true, so
                // this Escape itself is not treated as a shortcut.
                if (thisIsInputControl && args.Key == Key.Escape)
                {
                    // The walk starts at the logical Parent and then follows visual parents. If
                    // Parent is null, focus does not change.
                    DependencyObject parent = frameworkElement.Parent;
                    while (parent != null)
                    {
                        if (parent is UIElement p && p.Focusable)
                        {
                            p.Focus();
                            break;
                        }
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                }
            }
            return thisIsInputControl;
        }

        /// <summary>
        /// Converts a key and a modifier to what we called each short key in string format e.g. Ctrl+Shift+S.
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="modifier">Modifier</param>
        /// <returns>Return what the key-combination looks like e.g. Ctrl+Shift+S.</returns>
        public string ConvertKeysToString(Key key, ModifierKeys modifier)
        {
            // Key.None yields an empty string, which LogConflicts treats as having no shortcut.
            if (key == Key.None)
                return "";

            var modifierKeysConverter = new ModifierKeysConverter();
            string modifierString = modifierKeysConverter.ConvertToInvariantString(modifier); // e.g. Control

            var keysConverter = new KeysConverter();
            // The WPF Key is mapped through its virtual-key code to the WinForms Keys value,
            // because KeysConverter works on Keys.
            var convertedKey = (Keys)KeyInterop.VirtualKeyFromKey(key);
            string keyString = keysConverter.ConvertToInvariantString(convertedKey);
            // Oem key names such as OemPeriod are replaced by the character the current keyboard
            // layout produces for that key.
            if (keyString.Contains("Oem")) //OemPeriod or OemPlus or OemComma or OemMinus
            {
                var shiftModifier = modifier == ModifierKeys.Shift;
                var altModifier = modifier == ModifierKeys.Alt;
                keyString = GetCharsFromKeys(convertedKey, shiftModifier, altModifier);
            }

            string shortcut = "";
            // With no modifiers the result is the key alone, such as "F5". Otherwise it is the
            // modifier text, a "+" and the key.
            if (modifierString == "")
            {
                shortcut = keyString;
            }
            else
            {
                shortcut = modifierString + "+" + keyString;
            }

            return shortcut;
        }

        static string GetCharsFromKeys(Keys keys, bool shift, bool altGr)
        {
            // ToUnicode writes at most 256 characters using the live keyboard state, so a
            // physically held Shift changes the character returned. A key that produces no
            // character gives an empty string.
            var buf = new StringBuilder(256);
            var keyboardState = new byte[256];
            GetKeyboardState(keyboardState);
            ToUnicode((uint)keys, 0, keyboardState, buf, 256, 0);
            return buf.ToString();
        }
    }

    /// <summary>
    /// Equality ignores Action and IsGlobal, so two entries with the same key, modifiers and help
    /// text are equal even if their actions differ.
    /// </summary>
    public class KeyList
    {
        public Key Key { get; set; }
        public string HelpText { get; set; }
        public Action Action { get; set; }
        public ModifierKeys ModifierKeys { get; set; }
        public bool IsGlobal { get; set; }

        public bool Equals(KeyList other)
        {
            return other != null &&
                   other.Key == Key &&
                   other.ModifierKeys == ModifierKeys &&
                   other.HelpText == HelpText;
        }

        public override bool Equals(object obj) => Equals(obj as KeyList);

        /// <summary>
        /// Hashes the same three fields that Equals compares, so equal entries land in the same
        /// hash bucket.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Key, ModifierKeys, HelpText);
    }

    public static class ShortcutConflictDetector
    {
        public static void LogConflicts(
            string scope,
            string title,
            KeyList candidate,
            IReadOnlyDictionary<string, List<KeyList>> existingKeys)
        {
            // A null candidate or a null dictionary logs nothing.
            if (candidate == null || existingKeys == null)
                return;

            var keyboardUtils = new KeyboardUtils();
            var candidateShortcut = keyboardUtils.ConvertKeysToString(candidate.Key, candidate.ModifierKeys);
            // A candidate whose key is Key.None converts to an empty string and is skipped.
            if (string.IsNullOrEmpty(candidateShortcut))
                return;

            foreach (var keyListGroup in existingKeys)
            {
                foreach (var existingKey in keyListGroup.Value)
                {
                    var existingShortcut = keyboardUtils.ConvertKeysToString(existingKey.Key, existingKey.ModifierKeys);
                    if (existingShortcut != candidateShortcut)
                        continue;

                    // An equal entry under the same title is not reported, so re-registering an
                    // identical shortcut is silent. The same keys under another title, or under
                    // the same title with different help text, are logged.
                    if (keyListGroup.Key == title && existingKey.Equals(candidate))
                        continue;

                    Logger.LogDebug(
                        $"Shortcut conflict: '{candidateShortcut}' registered as {scope} for '{title}' ({candidate.HelpText}) " +
                        $"is already used by '{keyListGroup.Key}' ({existingKey.HelpText}, {(existingKey.IsGlobal ? "global" : "local")})");
                }
            }
        }

        /// <summary>
        /// Checks several dictionaries in turn and skips null ones. A conflict found in more than
        /// one dictionary is logged once per dictionary.
        /// </summary>
        public static void LogConflicts(
            string scope,
            string title,
            KeyList candidate,
            params IReadOnlyDictionary<string, List<KeyList>>[] existingKeyLists)
        {
            foreach (var existingKeyList in existingKeyLists.Where(k => k != null))
                LogConflicts(scope, title, candidate, existingKeyList);
        }
    }
}
