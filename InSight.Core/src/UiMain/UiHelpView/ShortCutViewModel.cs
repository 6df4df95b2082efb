/*
 * Builds the flat list of keyboard shortcuts the help view binds to. GetShortcutList walks each
 * group in each dictionary it is given and turns every binding into a ShortCut record holding a
 * readable key text. It then refills the bound collection in one pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Caliburn.Micro;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain.UiHelpView
{
    /// <summary>
    /// The keyboard shortcut list: global shortcuts first, then the window's local groups, then the
    /// menus' and pages' groups; keys registered twice alike are listed once.
    /// </summary>
    public class ShortCutViewModel : PropertyChangedBase
    {
        public BindableCollection<ShortCut> ShortCuts { get; } = new BindableCollection<ShortCut>();

        public void GetShortcutList(GlobalKeyboardManager keyboardManager, Dictionary<string, List<KeyList>> localKeys,
            List<Dictionary<string, List<KeyList>>> keyGroups)
        {
            var keyboardUtils = new KeyboardUtils();
            var shortCuts = new List<ShortCut>();

            void Add(Dictionary<string, List<KeyList>> keys)
            {
                foreach (var group in keys)
                {
                    // Bindings with Key.None have no key to press and are left out.
                    shortCuts.AddRange(group.Value.Where(k => k.Key != Key.None)
                        .Select(k => new ShortCut(group.Key, keyboardUtils.ConvertKeysToString(k.Key, k.ModifierKeys), k.HelpText)));
                }
            }

            Add(keyboardManager.GetGlobalKeys());
            Add(localKeys);
            keyGroups.ForEach(Add);

            ShortCuts.Clear();
            // Records compare by all three fields, so the same key under two groups, or with
            // different help text, still appears twice.
            ShortCuts.AddRange(shortCuts.Distinct());
        }
    }

    public record ShortCut(string Group, string Keys, string HelpText);
}
