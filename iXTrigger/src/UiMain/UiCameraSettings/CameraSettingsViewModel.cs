/*
 * Runs the camera settings window, with one tab for each expected camera in Tabs and the
 * expected-cameras tab in RightTabs. Camera list changes from CameraManager are moved onto the UI
 * thread. There a view model is created for each new camera id, expected cameras get a tab and are
 * connected, and view models for cameras that have left the list are closed and dropped. When a
 * tab becomes visible it takes the selection, and the selection rebuilds the window menu from that
 * tab. Tab alarms are merged into the highest level, received images are queued while a project is
 * open, and termination closes every view model and camera.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.CaptureManagement;
using InSight.EventGroups;
using InSight.Project;
using InSight.UiMain;
using InSight.UiMain.UiAerial;
using InSight.UiStatusBar;
using P1Infrastructure.DataEventStorage;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.Window;
using iXTrigger.UiMain.UiExpectedCameras;

namespace iXTrigger.UiMain.UiCameraSettings;

internal class CameraSettingsViewModel : MainWindowContents, IDataEventHandler
{
    /// <summary>
    /// RemoveTab falls back to RightTabs[0] when Tabs is empty, so it must always hold the expected
    /// cameras tab added in the constructor.
    /// </summary>
    public ObservableCollection<TabViewModel> Tabs { get; } = [];
    public ObservableCollection<TabViewModel> RightTabs { get; } = [];

    /// <summary>
    /// Carries the highest AlarmLevel found in Tabs, or 0 when none is above zero.
    /// </summary>
    public event Action<int> AlarmEvent;

    private IPreviewKeyboardHandler _keyboardHandler;
    private IWindowManager _windowManager;
    private readonly ProjectManager _projectManager;
    private readonly CameraEventGroup _cameraEventGroup;
    private readonly CameraManager _cameraManager;
    private readonly CaptureManager _captureManager;
    private readonly CameraFirmwareService _cameraFirmwareService;
    private readonly CameraTimeSyncService _cameraTimeSyncService;
    private readonly CameraPropertyService _cameraPropertyService;
    private readonly CameraHwTriggerService _cameraHwTriggerService;
    private readonly DataEventStorage _cameraSettingsStorage;
    private readonly string _cameraSettingsStorageGroup;
    private TabViewModel _selectedTab;
    private readonly Action<string, bool> _selectImageForViewing;
    private readonly ReceivedImageQueue _imageQueue;
    private readonly ExpectedCamerasViewModel _expectedCamerasViewModel;
    /// <summary>
    /// One settings set, passed to every AerialCameraViewModel created here.
    /// </summary>
    private readonly CameraSettingsSet _cameraSettingsSet = new();
    /// <summary>
    /// Starts true, and OnImageReceived queues images only while it is set.
    /// </summary>
    private bool _addImagesToProject = true;
    private readonly List<AerialCameraViewModel> _aerialCameraViewModels = [];
    /// <summary>
    /// Set by OnTermination; once it is true, camera list updates already queued return without
    /// changing tabs.
    /// </summary>
    private bool _isTerminating;

    public CameraSettingsViewModel(
        string title,
        CameraManager cameraManager,
        CaptureManager captureManager,
        CameraFirmwareService cameraFirmwareService,
        CameraTimeSyncService cameraTimeSyncService,
        CameraPropertyService cameraPropertyService,
        CameraHwTriggerService cameraHwTriggerService,
        IPreviewKeyboardHandler keyboardHandler,
        IWindowManager windowManager,
        ProjectManager projectManager,
        CameraEventGroup cameraEventGroup,
        DataEventStorage cameraSettingsStorage,
        string cameraSettingsStorageGroup,
        Action<string, bool> selectImageForViewing,
        Action<string, List<KeyList>> addLocalKeys,
        Action<string> removeLocalKeys) :
        base(title, null, addLocalKeys, removeLocalKeys)
    {
        _cameraManager = cameraManager;
        _captureManager = captureManager;
        _cameraFirmwareService = cameraFirmwareService;
        _cameraTimeSyncService = cameraTimeSyncService;
        _cameraPropertyService = cameraPropertyService;
        _cameraHwTriggerService = cameraHwTriggerService;
        _projectManager = projectManager;
        _keyboardHandler = keyboardHandler;
        _windowManager = windowManager;
        _cameraEventGroup = cameraEventGroup;
        _cameraSettingsStorage = cameraSettingsStorage;
        _cameraSettingsStorageGroup = cameraSettingsStorageGroup;
        _selectImageForViewing = selectImageForViewing;
        _imageQueue = new ReceivedImageQueue(projectManager);

        // Unsubscribed in OnTermination, so later list changes stop reaching this window.
        _cameraManager.CameraListChangedEvent += OnCameraListChanged;

        Menu = new Menu("Camera", this);
        IsInfoBarVisible = false;
        _expectedCamerasViewModel = new ExpectedCamerasViewModel("Expected Cameras", cameraManager,
            cameraEventGroup, addLocalKeys, removeLocalKeys, keyboardHandler, windowManager);
        // This is added before any camera tab, so SelectedTab is still null and AddTab makes the
        // expected cameras tab visible and selected.
        AddTab(_expectedCamerasViewModel, RightTabs);
        // The current list goes through the same path as a reported change, reaching
        // OnCameraListChangedOnUIThread after two UI-thread dispatches.
        Execute.BeginOnUIThread(() => { OnCameraListChanged(_cameraManager.CameraList); });

        Termination.OnBeginTerminate += OnTermination;
    }

    /// <summary>
    /// Left empty, so data events are accepted and ignored.
    /// </summary>
    public void HandleDataEvent(int clientId, DataEventBase dataEvent)
    {
    }

    private void OnAlarm(int alarmLevel)
    {
        // The merge reads every tab rather than the reported level; with tab levels 0, 2 and 1 the
        // result is 2.
        var maxAlarm = 0;
        foreach (var tab in Tabs)
        {
            if (tab.AlarmLevel > maxAlarm)
            {
                maxAlarm = tab.AlarmLevel;
            }
        }
        AlarmEvent?.Invoke(maxAlarm);
    }

    private void AddTab(TabViewModel tab, ObservableCollection<TabViewModel> tabs)
    {
        // A duplicate is only logged and then added anyway, so the tab appears twice and its
        // handlers are subscribed twice.
        if (tabs.Contains(tab))
        {
            Logger.LogWarning("Tab added twice: " + tab.Name);
        }

        tabs.Add(tab);
        tab.PropertyChanged += OnTabPropertyChanged;
        // A tab that is already visible takes the selection, and the SelectedTab setter rebuilds
        // the menu.
        if (tab.IsVisible)
        {
            SelectedTab = tab;
        }
        // When nothing is selected, the new tab is shown and selected so the window never opens
        // with no selection.
        if (SelectedTab == null)
        {
            tab.IsVisible = true;
            SelectedTab = tab;
        }
        tab.AlarmEvent += OnAlarm;
    }

    private void RemoveTab(TabViewModel tab, ObservableCollection<TabViewModel> tabs)
    {
        // Unsubscribing first keeps the visibility change below from selecting the tab being
        // removed.
        tab.PropertyChanged -= OnTabPropertyChanged;
        tabs.Remove(tab);
        if (SelectedTab == tab) // Move selection to first menu item
        {
            // Showing the first remaining tab, or the expected cameras tab when none is left,
            // hides the removed tab and selects the shown one (OnTabPropertyChanged).
            (tabs.Count > 0 ? tabs[0] : RightTabs[0]).IsVisible = true;
        }
        tab.AlarmEvent -= OnAlarm;
    }

    private void OnTabPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // This reacts to any IsVisible change, not only a change to true, and its last assignment
        // leaves the sender selected while the previous tab is hidden.
        if (e.PropertyName == nameof(TabViewModel.IsVisible))
        {
            if (SelectedTab != null)
            {
                SelectedTab.IsVisible = false;
            }
            SelectedTab = sender as TabViewModel;
        }
    }

    private void OnCameraListChanged(ConcurrentDictionary<string, CameraProxy> cameraList)
    {
        // The event may come from another thread, and the bound collections must only change on
        // the UI thread.
        Execute.BeginOnUIThread(() => { OnCameraListChangedOnUIThread(cameraList); });
    }

    private void OnCameraListChangedOnUIThread(ConcurrentDictionary<string, CameraProxy> cameraList)
    {
        // Do not handle when window is closing!
        if (_isTerminating)
        {
            return;
        }

        // List of cameras ordered to have USB first
        var cameras = cameraList.Values.ToList().OrderByDescending(x => x.IsUsb);

        var currentCameraIds = new List<string>();
        foreach (var camera in cameras)
        {
            currentCameraIds.Add(camera.Id);
            Logger.LogDebug($"{camera.SerialNo} Expected: {camera.IsExpected} Available: {camera.Available} " +
                            $"Connected: {camera.Connected}");
        }

        // A view model is created once per camera id while the camera is listed, and kept even
        // when the camera is not expected, so a later change to IsExpected can add its tab
        // through OnCameraProxyChanged.
        foreach (var camera in cameras)
        {
            var name = camera.DisplayName;
            var found = false;
            foreach (var aerialCameraViewModel in _aerialCameraViewModels)
            {
                // This is a linear search by camera id over all view models, not only those with
                // tabs.
                if (aerialCameraViewModel.CameraProxy.Id == camera.Id)
                {
                    found = true;
                }
            }

            if (!found)
            {
                StatusBar.Status("Found camera " + name);
                var aerialCameraViewModel = new AerialCameraViewModel(
                    name,
                    _keyboardHandler,
                    _windowManager,
                    camera,
                    _captureManager,
                    _cameraFirmwareService,
                    _cameraTimeSyncService,
                    _cameraPropertyService,
                    _cameraHwTriggerService,
                    OnCameraProxyChanged,
                    OnImageReceived,
                    _selectImageForViewing,
                    _cameraSettingsSet);
                // A camera that is not expected gets a view model but no tab and no Connect call.
                if (camera.IsExpected)
                {
                    AddTab(aerialCameraViewModel, Tabs);
                    aerialCameraViewModel.Connect();
                }
                _aerialCameraViewModels.Add(aerialCameraViewModel);
            }
        }

        // Remove the ones no longer existing
        var pagesToRemove = new List<AerialCameraViewModel>();
        foreach (var aerialCameraViewModel in _aerialCameraViewModels)
        {
            // Any view model whose id was not in this update's list is collected for removal.
            if (!currentCameraIds.Contains(aerialCameraViewModel.CameraProxy.Id))
            {
                pagesToRemove.Add(aerialCameraViewModel);
            }
        }
        // Items are removed in a second loop because removing from _aerialCameraViewModels while
        // iterating over it would throw.
        foreach (var aerialCameraViewModel in pagesToRemove)
        {
            aerialCameraViewModel.Close();
            // This also runs for view models that never had a tab; Remove then finds nothing, and
            // the selection only moves if this tab was selected.
            RemoveTab(aerialCameraViewModel, Tabs);
            _aerialCameraViewModels.Remove(aerialCameraViewModel);
        }
    }

    private void OnCameraProxyChanged(AerialCameraViewModel aerialCameraViewModel)
    {
        try
        {
            // OnUIThread waits for the action to finish. Cancellation is ignored and any other
            // failure is only logged.
            Execute.OnUIThread(() =>
            {
                if (aerialCameraViewModel.CameraProxy.IsExpected)
                {
                    // The check keeps a repeated IsExpected report from adding the tab or
                    // connecting a second time.
                    if (!Tabs.Contains(aerialCameraViewModel))
                    {
                        AddTab(aerialCameraViewModel, Tabs);
                        aerialCameraViewModel.Connect();
                    }
                }
                else
                {
                    // The view model stays in _aerialCameraViewModels, so if the camera becomes
                    // expected again the branch above restores its tab.
                    aerialCameraViewModel.Close();
                    RemoveTab(aerialCameraViewModel, Tabs);
                }
            });
        }
        catch (TaskCanceledException)
        {

        }
        catch (Exception ex)
        {
            Logger.LogDebug("OnCameraProxyChanged exception: " + ex.Message);
        }
    }

    private void OnImageReceived(string fullPath)
    {
        // Images are dropped when no project is open.
        if (_addImagesToProject && _projectManager.CurrentProject != null)
        {
            _imageQueue.Add(fullPath);
        }
    }

    public void OnTermination()
    {
        // Setting the flag first makes any camera list updates still queued return early.
        _isTerminating = true;
        _cameraManager.CameraListChangedEvent -= OnCameraListChanged;
        _imageQueue.Stop();
        foreach (var vm in _aerialCameraViewModels)
        {
            vm.Close();
        }

        // Every camera in the manager is terminated, including ones that never had a view model.
        foreach (var camera in _cameraManager.CameraList.Values)
        {
            camera.Terminate();
        }
    }

    private void SetupTabMenu(TabViewModel tab)
    {
        // The menu is cleared even when no tab is selected, leaving it empty.
        Menu.Clear();
        if (tab != null)
        {
            // ViewModel points at the tab while it adds its items and is then set back to this
            // window.
            Menu.ViewModel = tab;
            tab.PopulateMenu(Menu);
            Menu.ViewModel = this;
        }
    }

    public TabViewModel SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Set returns true only when the value actually changes, so the menu is rebuilt only
            // then.
            if (Set(ref _selectedTab, value))
            {
                SetupTabMenu(_selectedTab);
            }
        }
    }
}
