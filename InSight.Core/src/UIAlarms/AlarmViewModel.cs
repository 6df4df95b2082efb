using System.Linq;
using Caliburn.Micro;
using InSight.Camera.Alarms;

namespace InSight.UIAlarms
{
    /// <summary>
    /// The camera alarms, shown in a message box; ClearAlarms is the user's choice to clear them
    /// when the box is closed.
    /// </summary>
    public class AlarmViewModel : PropertyChangedBase
    {
        private readonly AlarmManager _alarmManager;
        private bool _clearAlarms;

        public AlarmViewModel(AlarmManager alarmManager)
        {
            _alarmManager = alarmManager;
        }

        public BindableCollection<string> Alarms { get; } = new BindableCollection<string>();

        public bool ClearAlarms
        {
            get => _clearAlarms;
            set => Set(ref _clearAlarms, value);
        }

        public void UpdateAlarmList()
        {
            var alarms = _alarmManager.AlarmLists
                .SelectMany(list => list.Alarms.Select(alarm =>
                    $"{alarm.Time:T} {list.Name}: {alarm.Message}{(alarm.IsActive ? " (active)" : "")}"))
                .ToList();
            Alarms.Clear();
            Alarms.AddRange(alarms);
            if (alarms.Count == 0)
            {
                ClearAlarms = false;
            }
        }
    }
}
