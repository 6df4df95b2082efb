/*
 * Builds the settings page as a list of BoolSetting rows. Each row is bound to one DataEvent<bool>
 * of the UI configuration or camera event group, so ticking a box writes that event's data, and
 * every notification from it refreshes the box. Which rows exist is decided once, in the
 * constructor, from ProgramOptions and from whether a camera event group was supplied. The process
 * type is a separate list of names mapped to the enum, and the hardware synchronization button
 * runs a delegate from the owner.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using InSight.EventGroups;
using P1Infrastructure.DataEvents;
using P1Infrastructure.DataEventStorage;
using P1WindowsFoundation.KeyboardManager;
using ProcessType = InSight.EventGroups.UiConfigurationEventGroup.ImageSdkProcessType;

namespace InSight.UiMain.UiSettingsView
{
    /// <summary>
    /// The settings page: switches for the settings of the event groups, which the configurator has
    /// registered with DataEventStorage, so each change is stored at once. Processing, copy and
    /// camera settings are listed only where the edition has them; with camera support the page
    /// opens the hardware synchronization window.
    /// </summary>
    public class SettingsViewModel : MainWindowContents
    {
        private readonly Action _showHardwareSynchronization;
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;

        public SettingsViewModel(string title, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys,
            Action showHardwareSynchronization, ProgramOptions programOptions, UiConfigurationEventGroup uiConfigurationEventGroup,
            CameraEventGroup cameraEventGroup, GlobalKeyboardManager keyboardManager, DataEventStorage dataEventStorage,
            IWindowManager windowManager)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            _showHardwareSynchronization = showHardwareSynchronization;
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            IsProcessingEnabled = programOptions.EnableProcessing;
            // A null camera event group means no camera support: this flag and the camera rows
            // below both depend on it.
            IsCameraSupported = cameraEventGroup != null;

            var ui = uiConfigurationEventGroup;
            // Rows appear in the order they are added here.
            Settings.Add(new BoolSetting("Show keyboard shortcuts", ui.ShowShortCuts));
            Settings.Add(new BoolSetting("Show resource monitor", ui.ResourceMonitorVisibility));
            Settings.Add(new BoolSetting("Automatically create missing previews", ui.AutomaticallyCreatePreviews));
            Settings.Add(new BoolSetting("Save created previews as JPEGs", ui.SaveCreatedPreviewsAsJpegs));
            Settings.Add(new BoolSetting("Show thumbnail size in the info bar", ui.InfoBarShowThumbnailSize));
            // The option flags are read only at construction; changing them later neither adds nor
            // removes rows.
            if (programOptions.EnableProcessing)
            {
                Settings.Add(new BoolSetting("Process images when dropped", ui.AutoProcessOnDrop));
                Settings.Add(new BoolSetting("Use distributed processing", ui.UseDistributedProcessing));
                Settings.Add(new BoolSetting("Show process recipe in the info bar", ui.InfoBarShowProcessRecipe));
                Settings.Add(new BoolSetting("Show destination folder in the info bar", ui.InfoBarShowDestinationDirectory));
            }
            if (programOptions.EnableCopying)
            {
                Settings.Add(new BoolSetting("Add copied files to the project", ui.AddCopiedFilesToProject));
                Settings.Add(new BoolSetting("Skip files already copied", ui.AutoCheckForFilesAlreadyCopied));
            }
            if (programOptions.EnableCardSupport)
            {
                Settings.Add(new BoolSetting("Show cards in the info bar", ui.InfoBarShowCards));
            }
            if (cameraEventGroup != null)
            {
                // From here on, apart from this first row, the settings belong to the camera event
                // group rather than the UI configuration.
                Settings.Add(new BoolSetting("Show camera button in the info bar", ui.InfoBarShowCamera));
                Settings.Add(new BoolSetting("Keep auto exposure images", cameraEventGroup.KeepAutoExposureImages));
                Settings.Add(new BoolSetting("Write image id log", cameraEventGroup.EnableImageIdLog));
                Settings.Add(new BoolSetting("Write EXIF log", cameraEventGroup.EnableExifLog));
                Settings.Add(new BoolSetting("GPS time is UTC", cameraEventGroup.GpsTimeIsUTC));
                Settings.Add(new BoolSetting("Alarm on images without GPS", cameraEventGroup.EnableNoGpsAlarm));
            }
        }

        /// <summary>
        /// Filled only by the constructor.
        /// </summary>
        public BindableCollection<BoolSetting> Settings { get; } = new BindableCollection<BoolSetting>();

        public bool IsProcessingEnabled { get; }

        public bool IsCameraSupported { get; }

        /// <summary>
        /// By name, as ImageSdkProcessType has aliases.
        /// </summary>
        public string[] ProcessTypes { get; } = { nameof(ProcessType.Auto), nameof(ProcessType.CUDA), nameof(ProcessType.CPU) };

        public string SelectedProcessType
        {
            // Array.Find returns the first listed name whose parsed value equals the stored value,
            // or null when none matches; with aliases the first listed name wins.
            get => Array.Find(ProcessTypes, name => Enum.Parse<ProcessType>(name) == _uiConfigurationEventGroup.ProcessType.Data);
            // Enum.Parse throws on null or on a name the enum lacks; the names in ProcessTypes
            // always parse.
            set => _uiConfigurationEventGroup.ProcessType.Data = Enum.Parse<ProcessType>(value);
        }

        public void ShowHardwareSynchronization()
        {
            _showHardwareSynchronization();
        }
    }

    /// <summary>
    /// One on/off setting, shown as a check box; it follows changes made elsewhere.
    /// </summary>
    public class BoolSetting : PropertyChangedBase, IDataEventHandler
    {
        /// <summary>
        /// The setting this row shows; the row holds no copy of its value.
        /// </summary>
        private readonly DataEvent<bool> _dataEvent;

        public BoolSetting(string label, DataEvent<bool> dataEvent)
        {
            Label = label;
            _dataEvent = dataEvent;
            // Subscribes with client id 0; HandleDataEvent ignores both the id and the event.
            _dataEvent.Subscribe(this, 0);
        }

        public string Label { get; }

        public bool IsChecked
        {
            // Reads the current data each time, so a notification only has to raise IsChecked
            // again.
            get => _dataEvent.Data;
            set => _dataEvent.Data = value;
        }

        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            // Every notification raises IsChecked, whatever it carries.
            NotifyOfPropertyChange(nameof(IsChecked));
        }
    }
}
