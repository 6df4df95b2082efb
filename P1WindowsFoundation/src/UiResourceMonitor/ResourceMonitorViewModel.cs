/*
 * Samples system CPU load and available memory from Windows performance counters, and the free
 * space of listed drives, and publishes each as a text property for binding. If the counters
 * cannot be created, the constructor logs the failure, sets FailedToStart and starts no loop.
 * Otherwise MonitorAsync, when started, calls Update at once and then on each one-second tick
 * until StopMonitoring cancels it, and disposes the counters when it ends. _warningDrives is the
 * lock for both drive sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Logging;

namespace P1WindowsFoundation.UiResourceMonitor
{
    /// <summary>
    /// Shows CPU load, free memory and the free space of the drives on the warning list, once a
    /// second from the Windows performance counters; a drive below LowDiskSpaceBytes is flagged.
    /// </summary>
    public class ResourceMonitorViewModel : PropertyChangedBase
    {
        /// <summary>
        /// 10 GiB: 10 × 1024³ = 10,737,418,240 bytes. The L suffix keeps the product in long
        /// arithmetic, which int would overflow.
        /// </summary>
        private const long LowDiskSpaceBytes = 10L * 1024 * 1024 * 1024;

        private readonly DataEvent<bool> _visibility;
        private readonly bool _isDebugMode;
        private readonly List<string> _warningDrives = new List<string>();
        /// <summary>
        /// Drives already reported low, so the warning is logged once per drop below the limit
        /// rather than every second.
        /// </summary>
        private readonly HashSet<string> _lowDrives = new HashSet<string>();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly PerformanceCounter _cpuCounter;
        private readonly PerformanceCounter _memoryCounter;
        private string _cpuUsage = "";
        private string _memoryUsage = "";
        private string _diskSpace = "";
        private bool _isDiskSpaceLow;

        /// <param name="visibility">The setting that shows the monitor; Close clears it.</param>
        /// <param name="isDebugMode">Also shows the program's own memory use.</param>
        /// <param name="startMonitoring">Starts the once-a-second update at once.</param>
        public ResourceMonitorViewModel(DataEvent<bool> visibility, bool isDebugMode, bool startMonitoring)
        {
            _visibility = visibility;
            _isDebugMode = isDebugMode;
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                _memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
                // The first NextValue of a rate counter such as % Processor Time has no earlier
                // sample to compare with. It is read here and discarded, so the first Update gets
                // a real figure.
                _cpuCounter.NextValue();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Resource monitor: performance counters unavailable. " + ex.Message);
                FailedToStart = true;
                return;
            }

            if (startMonitoring)
            {
                _ = MonitorAsync(_cancellation.Token);
            }
        }

        public bool FailedToStart { get; }

        public string CpuUsage
        {
            get => _cpuUsage;
            private set => Set(ref _cpuUsage, value);
        }

        public string MemoryUsage
        {
            get => _memoryUsage;
            private set => Set(ref _memoryUsage, value);
        }

        public string DiskSpace
        {
            get => _diskSpace;
            private set => Set(ref _diskSpace, value);
        }

        public bool IsDiskSpaceLow
        {
            get => _isDiskSpaceLow;
            private set => Set(ref _isDiskSpaceLow, value);
        }

        public void AddDriveToWarningList(string drive)
        {
            lock (_warningDrives)
            {
                if (!_warningDrives.Contains(drive))
                {
                    _warningDrives.Add(drive);
                }
            }
        }

        public void RemoveDriveFromWarningList(string drive)
        {
            lock (_warningDrives)
            {
                _warningDrives.Remove(drive);
                _lowDrives.Remove(drive);
            }
        }

        public void StopMonitoring()
        {
            _cancellation.Cancel();
        }

        public void Close()
        {
            _visibility.Data = false;
        }

        private async Task MonitorAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                do
                {
                    // The do-while runs Update once before the first tick, so values appear at
                    // once rather than after a second.
                    Update();
                }
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("Resource monitor stopped");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Resource monitor stopped: " + ex.Message);
            }
            finally
            {
                _cpuCounter.Dispose();
                _memoryCounter.Dispose();
            }
        }

        private void Update()
        {
            // System-wide CPU percentage rounded to a whole number; 37.6 reads as "CPU 38%".
            CpuUsage = $"CPU {_cpuCounter.NextValue():0}%";
            var memory = $"RAM {_memoryCounter.NextValue():0} MB free";
            if (_isDebugMode)
            {
                using var process = Process.GetCurrentProcess();
                // Integer division by 1,048,576 truncates; 524,000,000 bytes shows as 499 MB.
                memory += $", program {process.WorkingSet64 / (1024 * 1024)} MB";
            }
            MemoryUsage = memory;

            string[] drives;
            lock (_warningDrives)
            {
                // Copied under the lock so the drive loop can query DriveInfo without holding it.
                drives = _warningDrives.ToArray();
            }

            var texts = new List<string>();
            var anyLow = false;
            foreach (var drive in drives)
            {
                var info = new DriveInfo(drive);
                if (!info.IsReady)
                {
                    // A drive that is not ready is left out of the text, does not count as low and
                    // keeps its earlier low state.
                    continue;
                }

                var isLow = info.AvailableFreeSpace < LowDiskSpaceBytes;
                anyLow |= isLow;
                // Whole gigabytes, truncated: 15.9 GiB free shows as 15 GB.
                texts.Add($"{drive}: {info.AvailableFreeSpace / (1024 * 1024 * 1024)} GB free");
                lock (_warningDrives)
                {
                    // Add returns true only on the first low reading, so the warning is logged
                    // once. A reading at or above the limit removes the drive, so a new drop warns
                    // again.
                    if (isLow && _lowDrives.Add(drive))
                    {
                        Logger.LogWarning($"Drive {drive} is low on space: {info.AvailableFreeSpace / (1024 * 1024)} MB free");
                    }
                    else if (!isLow)
                    {
                        _lowDrives.Remove(drive);
                    }
                }
            }
            DiskSpace = string.Join("  ", texts);
            IsDiskSpaceLow = anyLow;
        }
    }
}
