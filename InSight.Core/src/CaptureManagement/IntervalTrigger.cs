using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using P1Infrastructure.DataEvents;

namespace InSight.CaptureManagement
{
    /// <summary>
    /// Captures through the CaptureManager every IntervalMs while running, the first time one
    /// interval after Start. The interval is kept within the minimum and maximum and stored in its
    /// DataEvent; the measured time before each capture of a run is kept in Intervals.
    /// </summary>
    public class IntervalTrigger
    {
        public const string TriggerSource = "IntervalTrigger";
        private const int TickMs = 100;
        private readonly object _lock = new object();
        private readonly CaptureManager _captureManager;
        private readonly DataEvent<uint> _intervalMs;
        private readonly DataEvent<uint> _minimumIntervalMs;
        private readonly DataEvent<uint> _maximumIntervalMs;
        private readonly bool _enableTickEvents;
        private readonly Stopwatch _sinceCapture = new Stopwatch();
        private readonly List<long> _intervals = new List<long>();
        private Timer _timer;

        /// <summary>
        /// enableTickEvents: raise TickEvent every TickMs while running.
        /// </summary>
        public IntervalTrigger(CaptureManager captureManager, DataEvent<uint> intervalMs, DataEvent<uint> minimumIntervalMs, DataEvent<uint> maximumIntervalMs, bool enableTickEvents)
        {
            _captureManager = captureManager;
            _intervalMs = intervalMs;
            _minimumIntervalMs = minimumIntervalMs;
            _maximumIntervalMs = maximumIntervalMs;
            _enableTickEvents = enableTickEvents;
        }

        /// <summary>
        /// Progress towards the next capture: tenths of a second passed, and the number at which it
        /// is taken.
        /// </summary>
        public event Action<int, int> TickEvent;

        public uint IntervalMs
        {
            get => _intervalMs.Data;
            set => _intervalMs.Data = Math.Max(MinimumIntervalMs, Math.Min(value, MaximumIntervalMs));
        }

        public uint MinimumIntervalMs => _minimumIntervalMs.Data;
        public uint MaximumIntervalMs => _maximumIntervalMs.Data;

        /// <summary>
        /// Milliseconds from the previous trigger (or the start) to each capture of the current or
        /// last run.
        /// </summary>
        public IReadOnlyList<long> Intervals
        {
            get
            {
                lock (_lock)
                {
                    return _intervals.ToList();
                }
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_timer != null)
                {
                    return;
                }
                _intervals.Clear();
                _sinceCapture.Restart();
                _timer = new Timer(_ => OnTick(), null, TickMs, TickMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
                _sinceCapture.Stop();
            }
        }

        private void OnTick()
        {
            long elapsed;
            var intervalMs = IntervalMs;
            lock (_lock)
            {
                if (_timer == null)
                {
                    return;
                }
                elapsed = _sinceCapture.ElapsedMilliseconds;
                if (elapsed >= intervalMs)
                {
                    _sinceCapture.Restart();
                }
            }
            if (elapsed >= intervalMs)
            {
                if (_captureManager.Capture(TriggerSource))
                {
                    lock (_lock)
                    {
                        _intervals.Add(elapsed);
                    }
                }
                elapsed = 0;
            }
            if (_enableTickEvents)
            {
                TickEvent?.Invoke((int)(elapsed / TickMs), (int)(intervalMs / TickMs));
            }
        }
    }
}
