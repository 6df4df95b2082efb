using System;
using System.Collections.Generic;
using System.Linq;

namespace InSight.Camera.Alarms
{
    /// <summary>
    /// The alarms of the cameras, one list per camera. An alarm stays active until its condition
    /// is reset and stays listed, inactive, until the alarms are cleared.
    /// </summary>
    public class AlarmManager
    {
        private readonly object _lock = new object();
        private readonly List<AlarmList> _alarmLists = new List<AlarmList>();

        public event Action AlarmListChanged;

        public IEnumerable<AlarmList> AlarmLists
        {
            get
            {
                lock (_lock)
                {
                    return _alarmLists.ToList();
                }
            }
        }

        /// <summary>
        /// An alarm of source that is still active under alarmId takes the new message and time;
        /// otherwise a new active alarm is added.
        /// </summary>
        public void RaiseAlarm(string source, string alarmId, string message)
        {
            lock (_lock)
            {
                var alarmList = _alarmLists.FirstOrDefault(l => l.Name == source);
                if (alarmList == null)
                {
                    alarmList = new AlarmList(source);
                    _alarmLists.Add(alarmList);
                }
                alarmList.Raise(alarmId, message);
            }
            AlarmListChanged?.Invoke();
        }

        /// <summary>
        /// The condition of alarmId is gone: its active alarm of source becomes inactive.
        /// </summary>
        public void ResetAlarm(string source, string alarmId)
        {
            bool changed;
            lock (_lock)
            {
                changed = _alarmLists.FirstOrDefault(l => l.Name == source)?.Reset(alarmId) ?? false;
            }
            if (changed)
            {
                AlarmListChanged?.Invoke();
            }
        }

        public void ClearAlarms()
        {
            lock (_lock)
            {
                _alarmLists.Clear();
            }
            AlarmListChanged?.Invoke();
        }
    }
}
