using System;
using System.Collections.Generic;
using System.Linq;

namespace InSight.UiStatusBar
{
    /// <summary>
    /// The global status-message hub. Every message is kept, so a status window opened later can
    /// show those sent before it subscribed. Times passed to the events are milliseconds since
    /// ReferenceTimeMs; stored messages keep the absolute clock value.
    /// </summary>
    public static class StatusBar
    {
        private const int RunningMessageSeconds = 60;
        private static readonly object _lock = new object();
        private static readonly List<StatusMessage> _messages = new List<StatusMessage>();
        private static int _nextId;

        /// <summary>
        /// id, start (ms since ReferenceTimeMs), is complete, message, seconds to show.
        /// </summary>
        public static event Action<int, long, bool, string, int> OnStatusStart;

        /// <summary>
        /// id, start (ms since ReferenceTimeMs), message, duration in ms.
        /// </summary>
        public static event Action<int, long, string, long> OnStatusDone;

        public static long ReferenceTimeMs { get; } = Environment.TickCount64;

        public static void Status(string message, int seconds = 5)
        {
            var statusMessage = Add(message, true);
            OnStatusStart?.Invoke(statusMessage.Id, statusMessage.StartMs - ReferenceTimeMs, true, message, seconds);
        }

        /// <summary>
        /// Shows a message for a running task; pass the returned key to Completed when it ends.
        /// </summary>
        public static int Start(string message)
        {
            var statusMessage = Add(message, false);
            OnStatusStart?.Invoke(statusMessage.Id, statusMessage.StartMs - ReferenceTimeMs, false, message, RunningMessageSeconds);
            return statusMessage.Id;
        }

        public static void Completed(int key)
        {
            StatusMessage statusMessage;
            lock (_lock)
            {
                statusMessage = _messages.FirstOrDefault(m => m.Id == key && !m.IsComplete);
                if (statusMessage == null)
                {
                    return;
                }
                statusMessage.IsComplete = true;
                statusMessage.DurationMs = Environment.TickCount64 - statusMessage.StartMs;
            }
            OnStatusDone?.Invoke(key, statusMessage.StartMs - ReferenceTimeMs, statusMessage.Message + " - done", statusMessage.DurationMs);
        }

        public static IEnumerable<StatusMessage> GetAllMessages()
        {
            lock (_lock)
            {
                return _messages.ToList();
            }
        }

        private static StatusMessage Add(string message, bool isComplete)
        {
            lock (_lock)
            {
                var statusMessage = new StatusMessage(++_nextId, Environment.TickCount64, message, isComplete);
                _messages.Add(statusMessage);
                return statusMessage;
            }
        }
    }
}
