/*
 * Drives the review screen of a multi-camera capture tool: it keeps one ReviewCamera tile per
 * connected camera, tracks which tile is selected, and exposes manual, interval and auto-exposure
 * capture commands together with the interval timing controls. Camera add and remove notifications
 * from CameraCollectionService build and tear down tiles, and ImageFileManager events prune their
 * image history. Persistent settings such as layout, linking, interval mode and focus controls
 * live in CameraEventGroup; setters write there, and the resulting data events come back through
 * HandleDataEvent to refresh bindings. The interval value itself is held by IntervalTrigger, which
 * every interval property reads and writes. OnTermination sets a flag that makes the camera and
 * image handlers ignore late notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using InSight;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.CaptureManagement;
using InSight.EventGroups;
using InSight.ImageFiles;
using InSight.UiMain;
using InSight.UiMain.UiAerial;
using InSight.Project;

using Caliburn.Micro;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Localization;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;

using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiMessageBox;
using P1WindowsFoundation.Window;

namespace iXTrigger.UiMain.UiReview
{
	internal class ReviewViewModel : MainWindowContents, IDataEventHandler
	{
		/// <summary>
		/// Client ids passed to each CameraEventGroup subscription, so HandleDataEvent can tell
		/// which setting changed; the minimum and maximum limits share one id.
		/// </summary>
		private enum EventId
		{
			kCaptureIntervalChanged,
			kCaptureIntervalLimitsChanged,
			kUiShowAdvancedSettingsChanged,
			kLinkEnabledChanged,
			kEnableIntervalTriggeringChanged,
			kLayoutChanged,
			kEnableHwSynchronizationChanged,
			kShowFocusControlsChanged
		}

		public ObservableCollection<ReviewCamera> CameraList { get; } = new ObservableCollection<ReviewCamera>();

		public string CaptureText { get; } = Strings.Lookup("Generic", "Capture");
		public string AutoExposureText { get; } = Strings.Lookup("Generic", "Auto");
		public string IntervalStartTriggerText { get; } = Strings.Lookup("Generic", "Interval Start");
		public string IntervalStopTriggerText { get; } = Strings.Lookup("Generic", "Interval Stop");

		public ReviewViewModel(
			string title,
			CameraCollectionService cameraCollectionService,
			CaptureManager captureManager,
			CameraEventGroup cameraEventGroup,
			CameraPropertyService cameraPropertyService,
			Action<string, bool> selectImageForViewing,
			Action<String, List<KeyList>> addLocalKeys,
			Action<String> removeLocalKeys,
			ImageFileManager imageFileManager)
			: base(title, null, addLocalKeys, removeLocalKeys)
		{
			// The camera added and removed handlers are attached before the existing cameras are
			// walked below, so a camera can arrive both ways; OnCameraAdded skips duplicate ids.
			_captureManager = captureManager;
			_cameraEventGroup = cameraEventGroup;
			_selectImageForViewing = selectImageForViewing;
			_cameraCollectionService = cameraCollectionService;
			_cameraCollectionService.CameraAdded += OnCameraAdded;
			_cameraCollectionService.CameraRemoved += OnCameraRemoved;
			_cameraPropertyService = cameraPropertyService;
			_imageFileManager = imageFileManager;
			_imageFileManager.ImagesRemovedEvent += OnImagesRemovedEvent;
			_imageFileManager.ImagesClearedEvent += OnImagesClearedEvent;
			// Both brushes come from application resources; the "as" cast leaves a field null if
			// the resource is not a Brush.
			_selectedBrush = Application.Current.FindResource("SelectionBrush") as Brush;
			_unselectedBrush = Application.Current.FindResource("ColorGrayBrush") as Brush;

			Menu = new P1WindowsFoundation.Window.Menu("Review", this);
			IsInfoBarVisible = false;

			// The trigger is given the persisted interval and its limit data, and its starting
			// interval is then copied from the stored value.
			_intervalTrigger = new IntervalTrigger(captureManager, cameraEventGroup.CaptureIntervalMs, cameraEventGroup.CaptureIntervalMinMs, cameraEventGroup.CaptureIntervalMaxMs, true);
			_intervalTrigger.IntervalMs = cameraEventGroup.CaptureIntervalMs.Data;
			_intervalTrigger.TickEvent += OnIntervalTick;

			// Builds tiles for cameras already connected; later cameras arrive through the
			// CameraAdded event.
			foreach (var proxy in _cameraCollectionService.Cameras)
			{
				OnCameraAdded(proxy);
			}

			_captureManager.ImageReceived += OnCaptureImageReceived;
			_captureManager.CaptureTriggered += OnCaptureTriggered;

			// Data events reach HandleDataEvent through this dispatcher, which is built with the
			// dispatcher of the constructing thread at Normal priority.
			var dispatcher = new DataEventDispatcher(this, System.Windows.Threading.Dispatcher.CurrentDispatcher, System.Windows.Threading.DispatcherPriority.Normal);
			cameraEventGroup.CaptureIntervalMs.Subscribe(dispatcher, (int)EventId.kCaptureIntervalChanged);
			cameraEventGroup.CaptureIntervalMinMs.Subscribe(dispatcher, (int)EventId.kCaptureIntervalLimitsChanged);
			cameraEventGroup.CaptureIntervalMaxMs.Subscribe(dispatcher, (int)EventId.kCaptureIntervalLimitsChanged);
			cameraEventGroup.UiShowAdvancedSettings.Subscribe(dispatcher, (int)EventId.kUiShowAdvancedSettingsChanged);
			cameraEventGroup.LinkEnabled.Subscribe(dispatcher, (int)EventId.kLinkEnabledChanged);
			cameraEventGroup.EnableIntervalTriggering.Subscribe(dispatcher, (int)EventId.kEnableIntervalTriggeringChanged);
			cameraEventGroup.Layout.Subscribe(dispatcher, (int)EventId.kLayoutChanged);
			cameraEventGroup.EnableHwSynchronization.Subscribe(dispatcher, (int)EventId.kEnableHwSynchronizationChanged);
			cameraEventGroup.ShowFocusControls.Subscribe(dispatcher, (int)EventId.kShowFocusControlsChanged);

			// The link controller is seeded from the stored setting here; afterwards only the
			// LinkCameras setter updates it.
			_linkedPropertyController.EnableLink = cameraEventGroup.LinkEnabled.Data;

			Menu.AddOptionMenu("Show Focus Controls", "ShowFocusControls", Key.F, ModifierKeys.None, "Show focus control for cameras with focus lens");

			// Key 0 switches between the single and four-tile layouts rather than selecting a
			// camera.
			AddLocalViewKeys(Key.D0, () => SelectCameraNo(0), "Switch layout", ModifierKeys.None);
			AddLocalViewKeys(Key.D1, () => SelectCameraNo(1), "Select camera 1", ModifierKeys.None);
			AddLocalViewKeys(Key.D2, () => SelectCameraNo(2), "Select camera 2", ModifierKeys.None);
			AddLocalViewKeys(Key.D3, () => SelectCameraNo(3), "Select camera 3", ModifierKeys.None);
			AddLocalViewKeys(Key.D4, () => SelectCameraNo(4), "Select camera 4", ModifierKeys.None);
			// C starts or stops interval capture, or captures once, depending on the interval
			// mode; see OnCaptureShortcut.
			AddLocalKeys("Camera",
				[
					new KeyList(){Key = Key.C, HelpText = Strings.Lookup("Acquisition", "Capture"), Action = OnCaptureShortcut, ModifierKeys = ModifierKeys.None, IsGlobal = true},
				]);

			Termination.OnBeginTerminate += OnTermination;
		}

		/// <summary>
		/// Camera numbers are one-based, so key 2 selects CameraList[1]; numbers beyond the tile
		/// count are ignored, and 0 flips the layout between 1 and 4.
		/// </summary>
		private void SelectCameraNo(uint no)
		{
			if (no == 0)
			{
				if (Layout == 1)
				{
					OnLayout(4);
				}
				else
				{
					OnLayout(1);
				}
			}
			else
			{
				--no;
				if (no < CameraList.Count)
				{
					SelectedCamera = CameraList[(int)no];
				}
			}
		}

		private void ToggleFocusControls()
		{
			// Proxy through CameraEventGroup so it persists and triggers DataEvent
			_cameraEventGroup.ShowFocusControls.Data = !_cameraEventGroup.ShowFocusControls.Data;
		}

		/// <summary>
		/// Pushes the stored focus-controls flag to every existing tile; tiles created later read
		/// the flag in OnCameraAdded.
		/// </summary>
		private void SetupFocusControls()
		{
			bool showFocusControl = _cameraEventGroup.ShowFocusControls.Data;
			foreach (ReviewCamera camera in CameraList)
			{
				camera.ShowFocusControls = showFocusControl;
			}
		}

		/// <summary>
		/// Turns a setting change into binding refreshes; most cases only raise property
		/// notifications, because the bound properties read the event group directly.
		/// </summary>
		public void HandleDataEvent(int clientId, DataEventBase dataEvent)
		{
			EventId eventId = (EventId)clientId;

			switch (eventId)
			{
				case EventId.kCaptureIntervalChanged:
					NotifyOfPropertyChange(() => IntervalAsText);
					NotifyOfPropertyChange(() => IntervalSliderValue);
					break;

				case EventId.kCaptureIntervalLimitsChanged:
					// A limit change can leave the current interval outside the new range, so it
					// is clamped before the limit bindings refresh.
					UpdateIntervalLimits();
					break;

				case EventId.kUiShowAdvancedSettingsChanged:
					NotifyOfPropertyChange(() => IsAdvancedSettingsVisible);
					break;

				case EventId.kLinkEnabledChanged:
					NotifyOfPropertyChange(() => LinkCameras);
					break;

				case EventId.kEnableIntervalTriggeringChanged:
					NotifyOfPropertyChange(() => EnableIntervalTrigger);
					break;

				case EventId.kLayoutChanged:
					NotifyOfPropertyChange(() => Layout);
					NotifyOfPropertyChange(() => Layout1Brush);
					NotifyOfPropertyChange(() => Layout4Brush);
					break;

				case EventId.kEnableHwSynchronizationChanged:
					NotifyOfPropertyChange(() => EnableHwTriggering);
					break;

				case EventId.kShowFocusControlsChanged:
					// Tiles copy the flag rather than reading it, so they are updated before the
					// binding is notified.
					SetupFocusControls();
					NotifyOfPropertyChange(() => ShowFocusControls);
					break;
			}
		}

		/// <summary>
		/// Creates a tile for a newly reported camera, hooks its selection, double-click and
		/// history events, and selects it when nothing is selected yet.
		/// </summary>
		private void OnCameraAdded(CameraProxy cameraProxy)
		{
			if (_isTerminating)
			{
				return;
			}

			// Ids already present are skipped, which covers a camera seen both in the constructor
			// loop and in a CameraAdded event.
			if (CameraList.Any(t => t.CameraProxy.Id == cameraProxy.Id))
			{
				return;
			}

			// Every tile shares the one LinkedPropertyController, which couples exposure settings
			// across cameras while linking is on.
			var camera = new ReviewCamera(cameraProxy, _cameraEventGroup, _cameraPropertyService, _linkedPropertyController, _cameraEventGroup.KeepAutoExposureImages);
			camera.SelectedEvent += OnCameraSelected;
			camera.DoubleClickedEvent += OnOpenImage;
			camera.RecentImageIndexEvent += SetHistoryIndex;

			camera.ShowFocusControls = _cameraEventGroup.ShowFocusControls.Data;

			CameraList.Add(camera);
			if (SelectedCamera == null)
			{
				SelectedCamera = camera;
			}

			Logger.LogDebug($"ReviewViewModel: Added camera tile for {cameraProxy.Name}");
		}

		/// <summary>
		/// Paths are compared ignoring case, so "C:\Img\A.RAW" and "c:\img\a.raw" count as the same
		/// file when tiles drop removed images.
		/// </summary>
		private void OnImagesRemovedEvent(List<ImageData> imageDataList)
		{
			if (_isTerminating || imageDataList == null || imageDataList.Count == 0)
			{
				return;
			}

			HashSet<string> removedPaths = new HashSet<string>(
				imageDataList.Select(imageData => imageData.AbsoluteRawPath),
				StringComparer.OrdinalIgnoreCase);

			foreach (var camera in CameraList)
			{
				camera.RemoveImages(removedPaths);
			}
		}

		private void OnImagesClearedEvent()
		{
			if (_isTerminating)
			{
				return;
			}

			foreach (var camera in CameraList)
			{
				camera.RemoveAllImages();
			}
		}

		/// <summary>
		/// Unhooks and disposes the tile for the removed camera, then, if it was the selected one,
		/// moves the selection to the first remaining tile or to null.
		/// </summary>
		private void OnCameraRemoved(CameraProxy cameraProxy)
		{
			if (_isTerminating)
			{
				return;
			}

			var camera = CameraList.FirstOrDefault(t => t.CameraProxy.Id == cameraProxy.Id);
			if (camera != null)
			{
				CameraList.Remove(camera);
				camera.SelectedEvent -= OnCameraSelected;
				camera.DoubleClickedEvent -= OnOpenImage;
				camera.RecentImageIndexEvent -= SetHistoryIndex;
				camera.Dispose();
				Logger.LogDebug($"ReviewViewModel: Removed camera tile for {cameraProxy.Name}");
			}

			// The selection still points at the removed tile at this point, so its id is compared
			// to decide whether to reselect.
			if (SelectedCamera?.CameraProxy.Id == cameraProxy.Id)
			{
				if (CameraList.Count > 0)
				{
					SelectedCamera = CameraList[0];
				}
				else
				{
					SelectedCamera = null;
				}
			}
		}

		private void OnCameraSelected(ReviewCamera camera)
		{
			SelectedCamera = camera;
		}

		private void OnOpenImage(ReviewCamera camera)
		{
			_selectImageForViewing(camera.FullPath, true);
		}

		/// <summary>
		/// Moves every tile to the same history position; if any tile reports itself frozen
		/// afterwards, IsFrozen becomes true and its setter then freezes all tiles.
		/// </summary>
		private void SetHistoryIndex(int index)
		{
			bool isFrozen = false;
			foreach (var camera in CameraList)
			{
				camera.ShowRecentImage(index);
				isFrozen |= camera.IsFrozen;
			}
			IsFrozen = isFrozen;
		}

		/// <summary>
		/// The flag is set first so that camera and image handlers still firing during shutdown
		/// return early before the tiles are disposed and cleared.
		/// </summary>
		public void OnTermination()
		{
			_isTerminating = true;
			_cameraCollectionService.CameraAdded -= OnCameraAdded;
			_cameraCollectionService.CameraRemoved -= OnCameraRemoved;
			_imageFileManager.ImagesRemovedEvent -= OnImagesRemovedEvent;
			_imageFileManager.ImagesClearedEvent -= OnImagesClearedEvent;
			foreach (var camera in CameraList)
			{
				camera.Dispose();
			}
			CameraList.Clear();
			_linkedPropertyController.Dispose();
		}

		/// <summary>
		/// Only a non-interval request issues a manual capture; an interval-triggered call does
		/// nothing here.
		/// </summary>
		public void OnCapture(bool isIntervalTriggered = false, Guid syncGroupId = default)
		{
			if (!isIntervalTriggered)
			{
				_captureManager.ManualCapture();
			}
		}

		/// <summary>
		/// The capture count is reset after starting, so the counter shows captures of the current
		/// run only; OnCaptureTriggered increments it.
		/// </summary>
		public void OnIntervalStartTrigger()
		{
			_intervalTrigger.Start();
			IsIntervalActive = true;

			_intervalCount = 0;
			NotifyOfPropertyChange(() => IntervalCountText);
		}

		/// <summary>
		/// Logs the number of captures and the average and largest interval recorded by the
		/// trigger; nothing is logged when no intervals were recorded.
		/// </summary>
		public void OnIntervalStopTrigger()
		{
			_intervalTrigger.Stop();
			IsIntervalActive = false;

			var intervals = _intervalTrigger.Intervals;
			if (intervals.Count > 0)
			{
				var average = intervals.Average();
				var max = intervals.Max();
				Logger.LogInformation("Interval trigger stopped: {0} captures, average {1:0} ms, max {2} ms", intervals.Count, average, max);
			}
		}

		/// <summary>
		/// The progress maximum is replaced only when the trigger reports a different end tick,
		/// sparing a notification on every tick.
		/// </summary>
		private void OnIntervalTick(int tick, int endTick)
		{
			_intervalTick = tick;
			NotifyOfPropertyChange(() => IntervalTickAsText);

			if (endTick != IntervalMaxProgress)
			{
				IntervalMaxProgress = endTick;
				NotifyOfPropertyChange(() => IntervalMaxProgress);
			}

			IntervalProgress = tick;
			NotifyOfPropertyChange(() => IntervalProgress);
		}

		private void UpdateIntervalLimits()
		{
			// Assigning through the setter clamps the value and also rounds it down to whole
			// hundreds of milliseconds.
			IntervalSliderValue = Math.Clamp(IntervalSliderValue, IntervalMinValue, IntervalMaxValue);

			NotifyOfPropertyChange(() => IntervalAsText);
			NotifyOfPropertyChange(() => IntervalSliderValue);
			NotifyOfPropertyChange(() => IntervalMinValue);
			NotifyOfPropertyChange(() => IntervalMaxValue);
		}

		/// <summary>
		/// A capture counts toward the interval count only when its TriggerSource is the string
		/// "IntervalTrigger"; the counter text refresh is posted to the UI thread with
		/// BeginOnUIThread.
		/// </summary>
		private void OnCaptureTriggered(CaptureTriggeredEventArgs args)
		{
			bool isIntervalTriggered = args.TriggerSource == "IntervalTrigger";
			if (isIntervalTriggered)
			{
				++_intervalCount;
			}

			Logger.LogDebug($"ReviewViewModel: Capture triggered by {args.TriggerSource} with SyncGroupId {args.SyncGroupId}");

			if (isIntervalTriggered)
			{
				Execute.BeginOnUIThread(() =>
				{
					NotifyOfPropertyChange(() => IntervalCountText);
				});
			}
		}

		/// <summary>
		/// With interval mode on, the shortcut toggles the interval run on or off; with it off, it
		/// takes a single manual capture.
		/// </summary>
		private void OnCaptureShortcut()
		{
			if (EnableIntervalTrigger)
			{
				if (_isIntervalActive)
				{
					OnIntervalStopTrigger();
				}
				else
				{
					OnIntervalStartTrigger();
				}
			}
			else
			{
				OnCapture();
			}
		}

		/// <summary>
		/// Runs auto exposure on all tiles as one batch; it returns without starting when there are
		/// no tiles, when capture is blocked (after a popup), or when any tile's service is already
		/// running.
		/// </summary>
		public void OnAutoExposure()
		{
			if (CameraList.Count == 0)
			{
				return;
			}

			if (_captureManager.CameraManager.IsCaptureBlocked)
			{
				PopupMessage.Show(-1, "Auto Exposure", "Auto exposure is blocked due to non-unique image folder");
				return;
			}

			if (CameraList.Any(c => c.GetOrCreateAutoExposureService().IsRunning))
			{
				return;
			}

			string progressTitle = Strings.Lookup("Camera", "Auto Exposure");
			// GetOrCreateAutoExposureService is also called by the running check above, so the
			// batch receives the services that check created or found.
			var autoExposureBatch = new AutoExposureBatch(CameraList.Select(c => c.GetOrCreateAutoExposureService()), _captureManager.CameraManager, progressTitle, 5);
			autoExposureBatch.Finished += OnAutoExposureFinished;
			// A started batch unfreezes the view; when Start returns false the Finished handler is
			// detached again so it stays unattached.
			if (autoExposureBatch.Start())
			{
				IsFrozen = false;
			}
			else
			{
				autoExposureBatch.Finished -= OnAutoExposureFinished;
			}
		}

		/// <summary>
		/// Nothing is shown for a cancelled run or one with no failures; otherwise the failing
		/// camera entries are listed one per line in a popup on the UI thread.
		/// </summary>
		private void OnAutoExposureFinished(IReadOnlyList<string> failures, bool cancelled)
		{
			if (cancelled || failures.Count == 0)
			{
				return;
			}

			Execute.OnUIThread(() =>
			{
				string failedCameras = string.Join(Environment.NewLine, failures);
				PopupMessage.Show(-1, "Auto Exposure", "Auto exposure failed for:" + Environment.NewLine + failedCameras);
			});
		}

		/// <summary>
		/// Images received while frozen are counted as queued, so the queue label shows how many
		/// arrived since the view froze; while live the count is left unchanged.
		/// </summary>
		private void OnCaptureImageReceived(CaptureImageReceivedEventArgs args)
		{
			Logger.LogDebug($"ReviewViewModel received image: Camera={args.CameraId}, Sequence={args.SequenceNumber}, SequenceId={args.CaptureSequenceId}");
			Execute.OnUIThread(() =>
			{
				if (IsFrozen)
				{
					_noOfImagesInQueue++;
				}

				NotifyOfPropertyChange(() => QueueText);
				NotifyOfPropertyChange(() => IsQueueTextVisible);
			});
		}

		/// <summary>
		/// Recomputes the queued-image count as the sum of every tile's QueueSize and refreshes the
		/// queue label.
		/// </summary>
		private void UpdateImageQueue()
		{
			int queueSize = 0;
			foreach (var camera in CameraList)
			{
				queueSize += camera.QueueSize;
			}
			_noOfImagesInQueue = queueSize;
			NotifyOfPropertyChange(() => QueueText);
			NotifyOfPropertyChange(() => IsQueueTextVisible);
		}

		#region Interval

		/// <summary>
		/// On Enter a valid entry is applied and the text is refreshed to its formatted form, for
		/// example "1.50" becomes "1.5"; an invalid entry is replaced by the current interval.
		/// </summary>
		public void IntervalSecondsCommit(ActionExecutionContext context)
		{
			var eventArguments = context.EventArgs as KeyEventArgs;
			var textBox = context.Source as TextBox;
			if (textBox == null || eventArguments == null)
			{
				return;
			}

			if (eventArguments.Key == Key.Enter)
			{
				if (IsIntervalSecondsValid(textBox.Text))
				{
					NotifyOfPropertyChange(() => IntervalAsText);
				}
				else
				{
					textBox.Text = IntervalAsText;
				}
			}
		}

		/// <summary>
		/// Parses seconds with the invariant culture, so "1.25" becomes 1250 ms; the cast
		/// truncates, so "0.1239" becomes 123 ms, and the value is stored only if it lies within
		/// the trigger's limits.
		/// </summary>
		public bool IsIntervalSecondsValid(string text)
		{
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
			{
				var milliseconds = (uint)(seconds * 1000);
				if (milliseconds >= IntervalMinValue && milliseconds <= IntervalMaxValue)
				{
					// Unlike the slider setter, this path does not round to hundreds, so 1250 ms
					// is kept as typed.
					_intervalTrigger.IntervalMs = milliseconds;
					NotifyOfPropertyChange(() => IntervalSliderValue);
					NotifyOfPropertyChange(() => IncrementEnabled);
					NotifyOfPropertyChange(() => DecrementEnabled);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds the text the box would hold after the keystroke, replacing any selection or
		/// inserting at the caret, and rejects the keystroke by marking it handled when that text
		/// is not a number.
		/// </summary>
		public virtual void IntervalSecondsValidateInput(ActionExecutionContext context)
		{
			var source = context.Source as TextBox;
			if (source == null)
				return;
			var args = context.EventArgs as TextCompositionEventArgs;
			if (args == null)
				return;

			string text;
			if (source.SelectionLength > 0)
			{
				text = source.Text.Substring(0, source.SelectionStart) + args.Text + source.Text.Substring(source.SelectionStart + source.SelectionLength);
			}
			else
			{
				if (source.CaretIndex == source.Text.Length)   // insert at end
				{
					text = source.Text + args.Text;
				}
				else
				{
					text = source.Text.Substring(0, source.CaretIndex) + args.Text + source.Text.Substring(source.CaretIndex);
				}
			}

			// Validate numeric input in seconds format (e.g., "0.1", "1.5")
			var parsedSuccessfully = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
			// A lone "." does not parse as a number but is let through, so a value such as ".5"
			// can be typed.
			args.Handled = !(parsedSuccessfully || (text == "."));
		}

		/// <summary>
		/// Colours the box red while its text is not a valid in-range interval; because it calls
		/// IsIntervalSecondsValid, a valid text is also applied to the trigger.
		/// </summary>
		public virtual void IntervalSecondsHighlightErrors(ActionExecutionContext context)
		{
			var source = context.Source as TextBox;
			if (source == null)
			{
				return;
			}

			// The box's own foreground is captured the first time, so it can be restored once the
			// text becomes valid again.
			if (_textColorNormal == null)
			{
				_textColorNormal = source.Foreground;
			}

			if (IsIntervalSecondsValid(source.Text))
			{
				source.Foreground = _textColorNormal;
			}
			else
			{
				source.Foreground = _textColorError;
			}
		}
		#endregion

		protected Brush _textColorNormal;
		protected Brush _textColorError = new SolidColorBrush(Colors.Red);

		public string IntervalLabel
		{
			get
			{
				return Strings.Lookup("Camera", "ms:");
			}
		}

		public bool IsAdvancedSettingsVisible
		{
			get
			{
				return _cameraEventGroup.UiShowAdvancedSettings.Data;
			}
			set
			{
				_cameraEventGroup.UiShowAdvancedSettings.Data = value;
			}
		}

		/// <summary>
		/// Changing the active state also changes which of the start, stop and capture buttons are
		/// shown.
		/// </summary>
		public bool IsIntervalActive
		{
			get => _isIntervalActive;
			set
			{
				Set(ref _isIntervalActive, value);
				NotifyOfPropertyChange(() => IsIntervalNotActive);
				UpdateCaptureButtons();
			}
		}

		public bool IsIntervalNotActive
		{
			get => !_isIntervalActive;
		}

		/// <summary>
		/// Shows the interval in seconds with up to three decimals and no trailing zeros: 1500 ms
		/// gives "1.5", 1234 ms gives "1.234".
		/// </summary>
		public string IntervalAsText
		{
			get
			{
				// Display in seconds
				return (_intervalTrigger.IntervalMs/1000.0).ToString("0.###", CultureInfo.InvariantCulture);
			}
			set
			{
				NotifyOfPropertyChange(() => IntervalAsText);
			}
		}

		/// <summary>
		/// Both progress values are set by OnIntervalTick, which raises their notifications itself.
		/// </summary>
		public int IntervalMaxProgress { get; set; } = 100;

		public int IntervalProgress { get; set; } = 0;

		/// <summary>
		/// Writes are rounded down to a multiple of 100 ms, so 1250 becomes 1200; no clamping
		/// happens here, callers pass limited values.
		/// </summary>
		public uint IntervalSliderValue
		{
			get => _intervalTrigger.IntervalMs;

			set
			{
				value/=100;
				value*=100;
				_intervalTrigger.IntervalMs = value;

				NotifyOfPropertyChange(() => IntervalSliderValue);
				NotifyOfPropertyChange(() => IntervalAsText);
				NotifyOfPropertyChange(() => IncrementEnabled);
				NotifyOfPropertyChange(() => DecrementEnabled);
			}
		}

		public bool IncrementEnabled
		{
			get
			{
				return (_intervalTrigger.IntervalMs < IntervalMaxValue);
			}
		}

		public bool DecrementEnabled
		{
			get
			{
				return (_intervalTrigger.IntervalMs > IntervalMinValue);
			}
		}

		/// <summary>
		/// Adds one step of 100 ms and caps the result at the maximum, for example 1900 with a
		/// maximum of 2000 gives 2000.
		/// </summary>
		public void OnIncrementIntervalTime()
		{
			uint delta = IntervalSliderSmallChange;
			uint value = _intervalTrigger.IntervalMs + delta;
			IntervalSliderValue = Math.Min(value, IntervalMaxValue);
		}

		/// <summary>
		/// The value-less-than-or-equal-to-delta check keeps the unsigned subtraction from
		/// wrapping: 50 ms falls back to the minimum, while 1200 ms gives 1100 unless the minimum
		/// is higher.
		/// </summary>
		public void OnDecrementIntervalTime()
		{
			uint delta = IntervalSliderSmallChange;
			uint value = _intervalTrigger.IntervalMs;
			IntervalSliderValue = value <= delta ? IntervalMinValue : Math.Max(value - delta, IntervalMinValue);
		}

		private readonly uint _intervalSliderSmallChange = 100;
		private readonly uint _intervalSliderLargeChange = 100;

		public uint IntervalSliderSmallChange
		{
			get
			{
				return _intervalSliderSmallChange;
			}
		}

		public uint IntervalSliderLargeChange
		{
			get
			{
				return _intervalSliderLargeChange;
			}
		}

		public uint IntervalMinValue
		{
			get
			{
				return _intervalTrigger.MinimumIntervalMs;
			}
		}

		public uint IntervalMaxValue
		{
			get
			{
				return _intervalTrigger.MaximumIntervalMs;
			}
		}

		/// <summary>
		/// A negative tick means no tick has arrived yet and is shown as "-"; otherwise the text
		/// reads tick over end, such as "3/10".
		/// </summary>
		public string IntervalTickAsText
		{
			get
			{
				if (_intervalTick < 0)
				{
					return "-";
				}

				return $"{_intervalTick}/{IntervalMaxProgress}";
			}
			set
			{
				Logger.LogDebug("Should not be set");
			}
		}

		/// <summary>
		/// Zero captures show an empty string rather than "0".
		/// </summary>
		public string IntervalCountText
		{
			get
			{
				if (_intervalCount < 1)
				{
					return "";
				}

				return $"{_intervalCount}";
			}
		}

		public void OnInterval()
		{
			EnableIntervalTrigger = !EnableIntervalTrigger;
		}

		private int _intervalTick = -1;
		private int _intervalCount = 0;
		private bool _isIntervalActive = false;

		private readonly CameraEventGroup _cameraEventGroup;
		private readonly Action<string, bool> _selectImageForViewing;
		private IntervalTrigger _intervalTrigger;

		/// <summary>
		/// Writes the persisted interval mode and refreshes the capture buttons at once; the data
		/// event it raises refreshes the binding as well.
		/// </summary>
		public bool EnableIntervalTrigger
		{
			get { return _cameraEventGroup.EnableIntervalTriggering.Data; }
			set
			{
				_cameraEventGroup.EnableIntervalTriggering.Data = value;
				UpdateCaptureButtons();
			}
		}

		/// <summary>
		/// Exactly one control set applies: capture when interval mode is off, start when it is on
		/// and idle, stop while a run is active.
		/// </summary>
		public bool ShowIntervalStartButton
		{
			get
			{
				return (!_isIntervalActive && EnableIntervalTrigger);
			}
		}

		public bool ShowIntervalStopButton
		{
			get
			{
				return _isIntervalActive;
			}
		}

		public bool ShowCaptureButton
		{
			get
			{
				return !EnableIntervalTrigger;
			}
		}

		public bool IsEnabled => true;

		public bool ShowFocusControls
		{
			get => _cameraEventGroup.ShowFocusControls.Data;
			set => _cameraEventGroup.ShowFocusControls.Data = value;
		}

		private void UpdateCaptureButtons()
		{
			NotifyOfPropertyChange(() => ShowIntervalStartButton);
			NotifyOfPropertyChange(() => ShowIntervalStopButton);
			NotifyOfPropertyChange(() => ShowCaptureButton);
		}

		public ObservableCollection<SmallThumbnail> ThumbnailList
		{
			get
			{
				return _thumbnailList;
			}
			private set
			{
				Set(ref _thumbnailList, value);
			}
		}

		/// <summary>
		/// Shared empty collection bound as the thumbnail source when no camera is selected.
		/// </summary>
		private ObservableCollection<SmallThumbnail> _emptyThumbnailList = new ObservableCollection<SmallThumbnail>();
		private ObservableCollection<SmallThumbnail> _thumbnailList = new ObservableCollection<SmallThumbnail>();

		/// <summary>
		/// On an actual change the old tile is deselected, the new one selected, the thumbnails
		/// switch to its recent images, and the exposure control proxies are re-announced because
		/// they read from the selected tile.
		/// </summary>
		public ReviewCamera SelectedCamera
		{
			get
			{
				return _selectedCamera;
			}
			set
			{
				var oldSelectedCamera = _selectedCamera;
				if (Set(ref _selectedCamera, value))
				{
					if (oldSelectedCamera != null)
					{
						oldSelectedCamera.IsSelected = false;
					}
					if (_selectedCamera != null)
					{
						_selectedCamera.IsSelected = true;
					}
					ThumbnailList = _selectedCamera?.RecentImages ?? _emptyThumbnailList;
					NotifyOfPropertyChange(() => IsoPropertyModel);
					NotifyOfPropertyChange(() => ShutterTimePropertyModel);
					NotifyOfPropertyChange(() => AperturePropertyModel);
					NotifyOfPropertyChange(() => ExposureCompensationPropertyModel);
					NotifyOfPropertyChange(() => ExposureProgramPropertyModel);
					NotifyOfPropertyChange(() => IsExposureControlValid);
				}
			}
		}
		private ReviewCamera _selectedCamera;

		/// <summary>
		/// These return null when no camera is selected; IsExposureControlValid reports the same
		/// condition.
		/// </summary>
		public LinkableControlViewModel IsoPropertyModel => _selectedCamera?.IsoPropertyModel;
		public LinkableControlViewModel ShutterTimePropertyModel => _selectedCamera?.ShutterTimePropertyModel;
		public LinkableControlViewModel AperturePropertyModel => _selectedCamera?.AperturePropertyModel;
		public LinkableControlViewModel ExposureCompensationPropertyModel => _selectedCamera?.ExposureCompensationPropertyModel;
		public LinkableControlViewModel ExposureProgramPropertyModel => _selectedCamera?.ExposureProgramPropertyModel;

		public bool IsExposureControlValid => SelectedCamera != null;

		/// <summary>
		/// Keeps the stored setting and the shared link controller in step; writing the current
		/// value does nothing.
		/// </summary>
		public bool LinkCameras
		{
			get
			{
				return _cameraEventGroup.LinkEnabled.Data;
			}
			set
			{
				if (value != _cameraEventGroup.LinkEnabled.Data)
				{
					_cameraEventGroup.LinkEnabled.Data = value;
					_linkedPropertyController.EnableLink = value;
				}
			}
		}

		public bool IsLinkEnabled
		{
			get
			{
				return _isLinkEnabled;
			}
			set
			{
				Set(ref _isLinkEnabled, value);
			}
		}
		private bool _isLinkEnabled = true;

		public bool EnableHwTriggering => _cameraEventGroup.EnableHwSynchronization.Data;

		/// <summary>
		/// Pushes the frozen state to every tile; unfreezing also resets the queued-image count,
		/// since the counting in OnCaptureImageReceived only applies while frozen.
		/// </summary>
		public bool IsFrozen
		{
			get
			{
				return _isFrozen;
			}
			set
			{
				Set(ref _isFrozen, value);
				foreach (var camera in CameraList)
				{
					camera.IsFrozen = value;
				}

				// Reset queue size when unfreezing
				if (!value)
				{
					_noOfImagesInQueue = 0;
				}

				NotifyOfPropertyChange(() => QueueText);
				NotifyOfPropertyChange(() => IsQueueTextVisible);
			}
		}

		public int Layout
		{
			get
			{
				return _cameraEventGroup.Layout.Data;
			}
			set
			{
				_cameraEventGroup.Layout.Data = value;
			}
		}

		/// <summary>
		/// Layout 1 and layout 4 each highlight their own button; any other layout value leaves
		/// both unselected.
		/// </summary>
		public Brush Layout1Brush => Layout == 1 ? _selectedBrush : _unselectedBrush;
		public Brush Layout4Brush => Layout == 4 ? _selectedBrush : _unselectedBrush;

		public void OnLink()
		{
			LinkCameras = !LinkCameras;
		}

		/// <summary>
		/// Linking is switched off while the selected camera's five exposure settings are
		/// synchronized and then restored to its previous value; with no selection each model
		/// passed is null.
		/// </summary>
		public void OnSynch()
		{
			bool savedSetting = LinkCameras;
			LinkCameras = false;

			_linkedPropertyController.Synchronize(IsoPropertyModel);
			_linkedPropertyController.Synchronize(ShutterTimePropertyModel);
			_linkedPropertyController.Synchronize(AperturePropertyModel);
			_linkedPropertyController.Synchronize(ExposureCompensationPropertyModel);
			_linkedPropertyController.Synchronize(ExposureProgramPropertyModel);

			LinkCameras = savedSetting;
		}

		public void OnLayout(int layout)
		{
			Layout = layout;
		}

		public void OnLayout1() => OnLayout(1);

		public void OnLayout4() => OnLayout(4);

		public void OnStart()
		{
			IsFrozen = false;
		}

		public void OnStop()
		{
			IsFrozen = true;
		}

		private readonly CaptureManager _captureManager;
		private readonly CameraCollectionService _cameraCollectionService;
		private readonly CameraPropertyService _cameraPropertyService;
		private readonly ImageFileManager _imageFileManager;
		private bool _isTerminating;
		private readonly Brush _selectedBrush;
		private readonly Brush _unselectedBrush;
		/// <summary>
		/// Shared by all tiles and disposed in OnTermination.
		/// </summary>
		private LinkedPropertyController _linkedPropertyController = new LinkedPropertyController();
		private bool _isFrozen;

		/// <summary>
		/// The queue label is hidden until at least one image is counted.
		/// </summary>
		public bool IsQueueTextVisible => _noOfImagesInQueue > 0;

		public string QueueText => $"{_noOfImagesInQueue}";

		private int _noOfImagesInQueue = 0;
	}
}
