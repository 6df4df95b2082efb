/*
 * Keeps one camera's alarms in a list that is locked on every read and write. Raise either
 * refreshes the active alarm with the same id or appends a new one. Reset only marks an alarm
 * inactive, so it stays listed. Readers get snapshots rather than the live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InSight.Camera.Alarms
{
    /// <summary>
    /// The alarms of one camera, oldest first.
    /// </summary>
    public class AlarmList
    {
        private readonly List<Alarm> _alarms = new List<Alarm>();

        public AlarmList(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IReadOnlyList<Alarm> Alarms
        {
            get
            {
                lock (_alarms)
                {
                    // Copies under the lock, so callers can enumerate while Raise or Reset changes
                    // the list.
                    return _alarms.ToList();
                }
            }
        }

        public IReadOnlyList<Alarm> ActiveAlarms
        {
            get
            {
                lock (_alarms)
                {
                    return _alarms.Where(a => a.IsActive).ToList();
                }
            }
        }

        internal void Raise(string alarmId, string message)
        {
            lock (_alarms)
            {
                // Only an active alarm matches. Raising an id again after its reset appends a
                // second entry and leaves the inactive one listed.
                var alarm = _alarms.FirstOrDefault(a => a.Id == alarmId && a.IsActive);
                if (alarm == null)
                {
                    _alarms.Add(new Alarm(alarmId, message));
                }
                else
                {
                    alarm.Message = message;
                    alarm.Time = DateTime.Now;
                }
            }
        }

        internal bool Reset(string alarmId)
        {
            lock (_alarms)
            {
                var alarm = _alarms.FirstOrDefault(a => a.Id == alarmId && a.IsActive);
                // False when no alarm is active under that id, so the caller can skip reporting a
                // change.
                if (alarm == null)
                {
                    return false;
                }
                alarm.IsActive = false;
                return true;
            }
        }
    }

    public class Alarm
    {
        internal Alarm(string id, string message)
        {
            Id = id;
            Message = message;
            Time = DateTime.Now;
            IsActive = true;
        }

        public string Id { get; }
        public string Message { get; internal set; }

        /// <summary>
        /// When it was last raised.
        /// </summary>
        public DateTime Time { get; internal set; }
        public bool IsActive { get; internal set; }
    }
}
