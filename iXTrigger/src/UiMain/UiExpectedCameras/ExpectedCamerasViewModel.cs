/*
 * Keeps a bindable list of camera view models in step with the camera manager, and stores which
 * cameras are expected and which IP cameras exist in the camera event group. The constructor
 * registers the stored IP cameras with the manager, then either registers the stored USB ids or
 * drops them when auto expect is on. It then builds the list once. Each manager list change runs a
 * full reconciliation: it diffs old against new, and under auto expect it ticks USB cameras up to
 * four and unticks vanished or unavailable ones. The running expected count drives whether the
 * checkboxes stay enabled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Caliburn.Micro;
using InSight.Camera;
using InSight.EventGroups;
using InSight.UiMain;
using InSight.UiMain.UiAerial;
using InSight.UiMain.UiCamera;
using InSight.UiMain.UiCamera.Dialogs;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Localization;
using P1Infrastructure.Logging;
using P1WindowsFoundation.KeyboardManager;

namespace iXTrigger.UiMain.UiExpectedCameras
{
    internal class ExpectedCamerasViewModel : MainWindowContents, IDataEventHandler
    {
        private readonly CameraManager _cameraManager;
        private readonly IPreviewKeyboardHandler _keyboardHandler;
        private readonly IWindowManager _windowManager;
        private readonly CameraEventGroup _cameraEventGroup;
        /// <summary>
        /// Running count of expected cameras. It is written through NoOfExpected so each camera's
        /// checkbox enabling is updated with it.
        /// </summary>
        private int _noOfExpected = 0;
        /// <summary>
        /// Upper limit for cameras that auto expect will tick, and the count at which checkboxes
        /// stay enabled.
        /// </summary>
        private readonly int _maxCameraTabs = 4;

        /// <summary>
        /// Rebuilt wholesale by OnCameraListChanged, with USB cameras placed before the others.
        /// </summary>
        public BindableCollection<KnownCameraViewModel> CameraList { get; private set; } = new BindableCollection<KnownCameraViewModel>();

        public ExpectedCamerasViewModel(string title, CameraManager cameraManager, CameraEventGroup cameraEventGroup, Action<string, List<KeyList>> addLocalKeys,
            Action<string> removeLocalKeys,
            IPreviewKeyboardHandler keyboardHandler,
            IWindowManager windowManager)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            IsInfoBarVisible = false;
            _cameraManager = cameraManager;
            _keyboardHandler = keyboardHandler;
            _windowManager = windowManager;
            _cameraEventGroup = cameraEventGroup;
            // Subscribing before the cameras are added means manager notifications for them reach
            // the reconciliation, and the explicit call further down covers the current list in
            // any case.
            _cameraManager.CameraListChangedEvent += OnCameraListChanged;
            List<string> expectedCameraList = _cameraEventGroup.ExpectedCameraList.Data;    // update here not every time inside loop
            // Item1 is the name and Item2 the IP address, the same order AddCamera stores. An IP
            // camera id is removed from the expected ids so it is not also registered as a USB
            // camera below.
            foreach (Tuple<string, string> ipCamera in _cameraEventGroup.IpCameraList.Data)
            {
                CameraProxy cameraProxy = _cameraManager.AddIpCamera(ipCamera.Item1, ipCamera.Item2);

                expectedCameraList.Remove(cameraProxy.Id);   // never in expected list !
            }

            // With auto expect on, stored expected ids are discarded and written back, leaving
            // auto expect to choose cameras. With it off, each stored id is registered with the
            // manager as a USB camera.
            bool autoExpect = _cameraEventGroup.AutoExpect.Data;
            List<string> expectedEventGroupCameraList = _cameraEventGroup.ExpectedCameraList.Data;    // update here not every time inside loop
            foreach (string cameraId in expectedCameraList)
            {
                if (autoExpect)
                {
                    expectedEventGroupCameraList.Remove(cameraId);
                }
                else
                {
                    _cameraManager.AddUsbCamera(cameraId);
                }
            }
            if (autoExpect)
            {
                _cameraEventGroup.ExpectedCameraList.Data = expectedEventGroupCameraList;
            }

            // Builds the initial CameraList from whatever the manager already holds.
            OnCameraListChanged(_cameraManager.CameraList);
            CameraList.CollectionChanged += UpdateShowNoCameraText;

            // Hands the constructing thread's WPF dispatcher and Normal priority to the dispatcher
            // that delivers AutoExpect changes to HandleDataEvent under the kAutoExpect client id.
            DataEventDispatcher dispatcher = new DataEventDispatcher(this, System.Windows.Threading.Dispatcher.CurrentDispatcher, System.Windows.Threading.DispatcherPriority.Normal);
            _cameraEventGroup.AutoExpect.Subscribe(dispatcher, (int)EventId.kAutoExpect);
        }

        /// <summary>
        /// Reacts to AutoExpect changes from the event group, whether set here or elsewhere.
        /// Turning it off only refreshes the binding; cameras already expected stay expected.
        /// </summary>
        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            if (clientId == (int)EventId.kAutoExpect)
            {
                NotifyOfPropertyChange(() => AutoExpect);
                if (_cameraEventGroup.AutoExpect.Data)
                {
                    AutoExpectIsEnabled();
                }
            }
        }

        /// <summary>
        /// Reconciles CameraList with the manager's dictionary. View models whose proxy is still
        /// present are kept, proxies not yet wrapped get new view models, and the rest are dropped.
        /// The expected count is recomputed from kept and new cameras before any auto-expect
        /// ticking.
        /// </summary>
        private void OnCameraListChanged(ConcurrentDictionary<string, CameraProxy> cameraList)
        {
            // Both the constructor call and event-driven calls take this lock, so two
            // reconciliations cannot interleave their edits of CameraList.
            lock (CameraList)
            {
                // Starts with every proxy; each one already wrapped is removed in the loop below,
                // leaving only new proxies.
                List<CameraProxy> addList = cameraList.Values.ToList();
                List<KnownCameraViewModel> remainList = new List<KnownCameraViewModel>();
                List<KnownCameraViewModel> removeList = new List<KnownCameraViewModel>();
                int noOfExpected = 0;
                foreach (KnownCameraViewModel knownCamera in CameraList)
                {
                    if (cameraList.Values.Contains(knownCamera.CameraProxy))
                    {
                        remainList.Add(knownCamera);
                        addList.Remove(knownCamera.CameraProxy);
                        if (knownCamera.IsExpected)
                        {
                            noOfExpected++;
                        }
                    }
                    else
                    {
                        removeList.Add(knownCamera);
                    }
                }
                foreach (CameraProxy cameraProxy in addList)
                {
                    if (cameraProxy.IsExpected)
                    {
                        noOfExpected++;
                    }
                }

                // Each new view model is hooked to OnExpectedChange so checkbox changes reach the
                // stored expected list. Under auto expect, a new USB proxy is ticked only while
                // the count is below four. For example, with three already expected, only the
                // first of two new USB cameras is ticked.
                foreach (CameraProxy cameraProxy in addList)
                {
                    KnownCameraViewModel camera = new KnownCameraViewModel(cameraProxy,
                                                                            OnOpen, OnClose, OnRemove
                                                                            );
                    remainList.Add(camera);

                    camera.PropertyChanged += OnExpectedChange;

                    // auto expect implementation
                    if (noOfExpected < _maxCameraTabs &&
                        _cameraEventGroup.AutoExpect.Data &&
                        !cameraProxy.IsExpected &&
                        cameraProxy.IsUsb)
                    {
                        noOfExpected++;
                        cameraProxy.IsExpected = true;  // does not (have to) change UI
                    }
                }
                // auto expect implementation (updating list)
                if (_cameraEventGroup.AutoExpect.Data)
                {
                    // With auto expect on, vanished USB cameras are unticked, and each remaining
                    // USB camera's IsExpected is moved toward its availability. Ticking respects
                    // the limit of four, and unticking lowers the count only if the camera was
                    // actually expected.
                    foreach (KnownCameraViewModel camera in removeList)
                    {
                        if (camera.CameraIsUsb)
                        {
                            camera.IsExpected = false;  // does not (have to) change UI
                        }
                    }

                    foreach (KnownCameraViewModel camera in remainList)
                    {
                        if (camera.CameraIsUsb &&
                            (camera.IsExpected != camera.CameraIsAvailable))
                        {
                            if (camera.CameraIsAvailable)
                            {
                                if (noOfExpected < _maxCameraTabs)
                                {
                                    camera.IsExpected = camera.CameraIsAvailable;
                                    noOfExpected++;
                                }
                            }
                            else
                            {
                                if (camera.IsExpected)
                                {
                                    noOfExpected--;
                                    camera.IsExpected = camera.CameraIsAvailable;
                                }
                            }

                        }
                    }
                }
                // OrderBy is stable and false sorts first, so USB cameras come before the others
                // in their previous relative order. For example, USB A, IP C, USB B becomes A, B,
                // C.
                CameraList.Clear();
                CameraList.AddRange(remainList.OrderBy(x => x.CameraIsUsb == false));

                // Set after the list is rebuilt so the setter's enabling pass reaches the new view
                // models.
                NoOfExpected = noOfExpected;

                if (CameraList.Count != cameraList.Count)
                {
                    Logger.LogDebug($"CameraList has {CameraList.Count} ({cameraList.Count}) entries");
                }
                Logger.LogDebug($"CameraList has {CameraList.Count} entries");
            }
        }

        /// <summary>
        /// Runs when auto expect is switched on. It recounts from the current checkboxes, then
        /// ticks unexpected USB cameras in list order until four are expected. For example, one
        /// expected and five unticked USB cameras leaves the last two unticked.
        /// </summary>
        private void AutoExpectIsEnabled()
        {
            NoOfExpected = CameraList.Count(camera => camera.IsExpected);
            foreach (KnownCameraViewModel camera in CameraList)
            {
                // Counts from the cameras expected now, manual choices included, and keeps
                // incrementing through NoOfExpected so the checkboxes follow.
                if (_noOfExpected < _maxCameraTabs &&
                    _cameraEventGroup.AutoExpect.Data &&
                    (camera.IsExpected == false) &&
                    camera.CameraIsUsb)
                {
                    NoOfExpected++;
                    camera.IsExpected = true;  // does not (have to) change UI
                }
            }
        }

        /// <summary>
        /// Mirrors a checkbox change into the stored expected list. It reads the proxy's
        /// IsExpected, not the view model's.
        /// </summary>
        private void OnExpectedChange(object sender, PropertyChangedEventArgs e)
        {
            KnownCameraViewModel model = sender as KnownCameraViewModel;
            if (model == null)
            {
                return;
            }
            if (e.PropertyName == nameof(KnownCameraViewModel.IsExpected))
            {
                List<string> expectedCameraList = _cameraEventGroup.ExpectedCameraList.Data;
                // The Contains check keeps an id from being stored twice. Removing an absent id
                // leaves the list unchanged.
                if (model.CameraProxy.IsExpected)
                {
                    if (!expectedCameraList.Contains(model.CameraProxy.Id))
                    {
                        expectedCameraList.Add(model.CameraProxy.Id);
                    }
                }
                else
                {
                    expectedCameraList.Remove(model.CameraProxy.Id);
                }
                // The edited list is assigned back to Data, the same read-modify-write used for
                // every event group list here.
                _cameraEventGroup.ExpectedCameraList.Data = expectedCameraList;
            }
        }

        private void OnOpen(CameraProxy cameraProxy)
        {

        }

        private void OnClose(CameraProxy cameraProxy)
        {

        }

        public void OnAddIpCamera()
        {
            AddIpCamera();
        }
        /// <summary>
        /// Opens the edit dialog on a blank network camera. The callback passes the name and
        /// address it receives to AddCamera.
        /// </summary>
        private void AddIpCamera()
        {
            EditCameraProxyViewModel viewModel = new EditCameraProxyViewModel(new NetworkCamera("", ""), (proxy) =>
            {
                AddCamera(proxy.Name, proxy.IpAddress);
            }
            );
            _windowManager.ShowDialogAsync(viewModel);
        }

        /// <summary>
        /// Stores the camera in the event group first and then registers it with the manager, whose
        /// list change then reaches the reconciliation.
        /// </summary>
        private void AddCamera(string name, string ipAddress)
        {
            List<Tuple<string, string>> ipCameraList = _cameraEventGroup.IpCameraList.Data;
            ipCameraList.Add(new Tuple<string, string>(name, ipAddress));
            _cameraEventGroup.IpCameraList.Data = ipCameraList;
            _cameraManager.AddIpCamera(name, ipAddress);
        }

        /// <summary>
        /// Finds the stored entry by IP address only. The loop does not stop at a match, so with
        /// duplicate addresses only the last one is removed.
        /// </summary>
        private void OnRemove(CameraProxy cameraProxy)
        {
            List<Tuple<string, string>> ipCameraList = _cameraEventGroup.IpCameraList.Data;
            int indexToRemove = -1;
            int i = 0;
            foreach (Tuple<string, string> item in ipCameraList)
            {
                if (item.Item2 == cameraProxy.IpAddress)
                {
                    indexToRemove = i;
                }
                i++;
            }
            // With no match the list is written back unchanged, and the id and manager removal
            // still go ahead.
            if (indexToRemove >= 0)
            {
                ipCameraList.RemoveAt(indexToRemove);
            }

            _cameraEventGroup.IpCameraList.Data = ipCameraList;
            List<string> expectedCameraList = _cameraEventGroup.ExpectedCameraList.Data;
            expectedCameraList.Remove(cameraProxy.Id);
            _cameraEventGroup.ExpectedCameraList.Data = expectedCameraList;
            _cameraManager.RemoveIpCamera(cameraProxy);
        }
        /// <summary>
        /// CameraList.Clear and AddRange raise collection changes, so the empty-list text refreshes
        /// after each reconciliation.
        /// </summary>
        private void UpdateShowNoCameraText(object sender, NotifyCollectionChangedEventArgs args)
        {
            NotifyOfPropertyChange(nameof(ShowNoCameraText));
        }

        public bool ShowNoCameraText => CameraList.Count == 0;

        /// <summary>
        /// The setter stores the value in the event group, which also fires the kAutoExpect
        /// subscription into HandleDataEvent.
        /// </summary>
        public bool AutoExpect
        {
            get => _cameraEventGroup.AutoExpect.Data;
            set
            {
                _cameraEventGroup.AutoExpect.Data = value;
                NotifyOfPropertyChange(() => AutoExpect);
            }
        }
        /// <summary>
        /// Checkboxes stay enabled while the count is at most four. For example, a count of 4 keeps
        /// them enabled and 5 disables every one.
        /// </summary>
        private int NoOfExpected
        {
            get => _noOfExpected;
            set
            {
                _noOfExpected = value;

                bool isEnabled = _noOfExpected <= _maxCameraTabs;

                foreach (KnownCameraViewModel camera in CameraList)
                {
                    camera.IsExpectedEnabled = isEnabled;
                }
            }
        }

        #region strings for CodedUITests
        /// <summary>
        /// Each text is looked up under the "Camera" section, with the English wording as the
        /// second argument.
        /// </summary>
        public string AddButtonText => Strings.Lookup("Camera", "Add Network Camera...");
        public string AddButtonToolTip => Strings.Lookup("Camera", "IP cameras need to be created manually");
        public string AutoExpectText => Strings.Lookup("Camera", "Auto Expect");
        public string AutoExpectToolTip => Strings.Lookup("Camera", "Automatically expect detected cameras\nIf available Tabs");
        #endregion

        /// <summary>
        /// Client id passed with the AutoExpect subscription and checked in HandleDataEvent.
        /// </summary>
        private enum EventId
        {
            kAutoExpect,
        }
    }
}
