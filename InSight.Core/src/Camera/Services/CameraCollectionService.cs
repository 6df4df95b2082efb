/*
 * Builds the list of cameras whose IsExpected is true among the CameraManager's proxies, and
 * reports each difference as an added or removed event. Update runs when the manager's list
 * changes and when any single proxy changes; to catch the latter it subscribes to each proxy's
 * ChangedEvent while that proxy is in the list. The difference is computed under the lock, and the
 * events are raised afterwards on the UI thread, removals first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;

namespace InSight.Camera.Services
{
    /// <summary>
    /// The cameras to show side by side: the expected cameras of the CameraManager, connected or
    /// not. Changes of the camera list or of a camera's expected state come out as CameraAdded and
    /// CameraRemoved, raised on the UI thread.
    /// </summary>
    public class CameraCollectionService
    {
        private readonly object _lock = new object();
        private readonly CameraManager _cameraManager;
        /// <summary>
        /// The handler subscribed to each proxy, kept so that the same delegate can be unsubscribed
        /// when the proxy leaves the list.
        /// </summary>
        private readonly Dictionary<CameraProxy, Action> _watched = new Dictionary<CameraProxy, Action>();
        private List<CameraProxy> _cameras = new List<CameraProxy>();

        public CameraCollectionService(CameraManager cameraManager)
        {
            _cameraManager = cameraManager;
            cameraManager.CameraListChangedEvent += Update;
            // On the first run, cameras that are already present are reported as added, on the UI
            // thread.
            Update(cameraManager.CameraList);
        }

        public event Action<CameraProxy> CameraAdded;
        public event Action<CameraProxy> CameraRemoved;

        public IEnumerable<CameraProxy> Cameras
        {
            get
            {
                lock (_lock)
                {
                    // Returns a copy, so callers can enumerate it while Update replaces the list.
                    return _cameras.ToList();
                }
            }
        }

        private void Update(ConcurrentDictionary<string, CameraProxy> cameraList)
        {
            List<CameraProxy> added;
            List<CameraProxy> removed;
            lock (_lock)
            {
                var proxies = cameraList.Values.ToList();
                foreach (var cameraProxy in proxies.Where(c => !_watched.ContainsKey(c)))
                {
                    // Re-reads the manager's whole list rather than only the changed proxy, so a
                    // proxy whose IsExpected flips is added or removed.
                    Action onChanged = () => Update(_cameraManager.CameraList);
                    _watched[cameraProxy] = onChanged;
                    cameraProxy.ChangedEvent += onChanged;
                }
                foreach (var cameraProxy in _watched.Keys.Except(proxies).ToList())
                {
                    cameraProxy.ChangedEvent -= _watched[cameraProxy];
                    _watched.Remove(cameraProxy);
                }

                var shown = proxies.Where(c => c.IsExpected).ToList();
                added = shown.Except(_cameras).ToList();
                removed = _cameras.Except(shown).ToList();
                // Kept cameras stay in place and new ones go to the end: with [A,B,C], B no longer
                // expected and D new, the list becomes [A,C,D].
                _cameras = _cameras.Except(removed).Concat(added).ToList();
            }
            if (added.Count > 0 || removed.Count > 0)
            {
                Execute.OnUIThread(() =>
                {
                    removed.ForEach(c => CameraRemoved?.Invoke(c));
                    added.ForEach(c => CameraAdded?.Invoke(c));
                });
            }
        }
    }
}
