using System;
using Caliburn.Micro;
using P1WindowsFoundation.Window;

namespace InSight.UiMain
{
    /// <summary>
    /// A page shown as a tab: IsVisible marks the shown tab, AlarmLevel is reported through
    /// AlarmEvent when it changes, and while selected the tab may add entries to its owner's menu.
    /// </summary>
    public class TabViewModel : Screen, IMenuViewModel
    {
        private bool _isVisible;
        private int _alarmLevel;

        public TabViewModel(string name)
        {
            Name = name;
        }

        public event Action<int> AlarmEvent;

        public string Name { get; }

        public virtual bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        public int AlarmLevel
        {
            get => _alarmLevel;
            protected set
            {
                if (Set(ref _alarmLevel, value))
                {
                    AlarmEvent?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// Called with the owner's menu while its ViewModel is this tab, so option entries bind to
        /// this tab's properties. A tab without entries of its own adds none.
        /// </summary>
        public virtual void PopulateMenu(Menu menu)
        {
        }
    }
}
