/*
 * Backs the review panel for one camera: it keeps a live readout of the camera's exposure
 * settings, a strip of recent thumbnails with a large preview of one image, a connection indicator
 * and a focus slider. Images come from the camera's image receiver thread into OnImageReceived.
 * They are either shown at once by AddImage or held in a queue while the view is frozen on a
 * chosen thumbnail, and unfreezing drains that queue. Connect and disconnect rebuild or drop the
 * five exposure control models and re-register them with the shared linked-property controller
 * under the camera's serial number. The camera, image thread and inversion-setting subscriptions
 * made in the constructor are released in Dispose.
 */
using System;
using System.Windows.Media.Imaging;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.Camera.Threads;
using InSight.Camera.UiViewModels;
using InSight.EventGroups;
using InSight.UiMain.UiCamera.Properties;
using Caliburn.Micro;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Logging;
using System.Windows;
using System.Windows.Media;

namespace iXTrigger.UiMain.UiReview
{
    /// <summary>
    /// View model for one camera tile. PropertyChangedBase supplies Set and NotifyOfPropertyChange,
    /// IDataEventHandler receives the inversion-setting changes, and IDisposable releases the
    /// subscriptions taken on the camera proxy and event group.
    /// </summary>
    class ReviewCamera : PropertyChangedBase, IDataEventHandler, IDisposable
    {
        // IDataEventHandler
        private enum EventId
        {
            /// <summary>
            /// The values are passed as client ids when subscribing, and HandleDataEvent casts the
            /// id back to this enum to tell which setting changed.
            /// </summary>
            kIsoInvertedChanged,
            kAvInvertedChanged,
            kTvInvertedChanged,
            kExposureCompensationChanged
        }

        /// <summary>
        /// The order here matters. The event group and the brushes must be set before the final
        /// OnCameraConnectionChange call, which reads the inversion settings and assigns one of the
        /// brushes to IndicatorBrush.
        /// </summary>
        public ReviewCamera(
            CameraProxy cameraProxy,
            CameraEventGroup cameraEventGroup,
            CameraPropertyService cameraPropertyService,
            LinkedPropertyController linkedPropertyController,
            DataEvent<bool> keepTemporaryImages)
        {
            CameraProxy = cameraProxy;
            // The slider model is handed this instance and is disposed with it.
            FocusControlSlider = new FocusControlSliderViewModel(this);

            _cameraEventGroup = cameraEventGroup;
            _imageReceiverThread = cameraProxy.ImageReceiverThread;
            // From here on, every image the receiver thread reports for this camera reaches
            // OnImageReceived.
            _imageReceiverThread.Subscribe(OnImageReceived);
            _linkedPropertyController = linkedPropertyController;
            _keepTemporaryImages = keepTemporaryImages;
            _cameraPropertyService = cameraPropertyService;

            cameraProxy.ConnectedEvent += OnCameraConnected;
            cameraProxy.DisconnectedEvent += OnCameraDisconnected;
            cameraProxy.ChangedEvent += OnCameraChanged;
            cameraProxy.ReadyForCaptureChanged += OnReadyForCaptureChanged;
            // These five ids are the same ones given to the ISO, Tv, Av, exposure compensation and
            // exposure program models in OnCameraConnectionChange, so OnExposurePropertyChanged
            // can match a change to its model.
            cameraProxy.SubscribeToProperty(120u, OnExposurePropertyChanged);
            cameraProxy.SubscribeToProperty(1002u, OnExposurePropertyChanged);
            cameraProxy.SubscribeToProperty(1003u, OnExposurePropertyChanged);
            cameraProxy.SubscribeToProperty(1004u, OnExposurePropertyChanged);
            cameraProxy.SubscribeToProperty(1000u, OnExposurePropertyChanged);

            // The "as Color?" cast yields null when the resource is not a Color, and the fallback
            // RGB value is used instead.
            var green = Application.Current.FindResource("Green") as Color?;
            _greenBrush = new SolidColorBrush(green ?? Color.FromRgb(0, 174, 0));
            // A frozen brush is immutable in WPF and can be used from any thread. The instance is
            // reused for every indicator update.
            _greenBrush.Freeze();

            var red = Application.Current.FindResource("Red") as Color?;
            _redBrush = new SolidColorBrush(red ?? Color.FromRgb(255, 0, 0));
            _redBrush.Freeze();

            var yellow = Application.Current.FindResource("Yellow") as Color?;
            _yellowBrush = new SolidColorBrush(yellow ?? Color.FromRgb(255, 238, 0));
            _yellowBrush.Freeze();

            // The dispatcher is bound to the thread running the constructor, so inversion-setting
            // changes reach HandleDataEvent on that thread at normal priority.
            _cameraEventDispatcher = new DataEventDispatcher(this, System.Windows.Threading.Dispatcher.CurrentDispatcher, System.Windows.Threading.DispatcherPriority.Normal);
            // The enum value passed here is the client id HandleDataEvent later switches on.
            _cameraEventGroup.InvertIsoControl.Subscribe(_cameraEventDispatcher, (int)EventId.kIsoInvertedChanged);
            _cameraEventGroup.InvertTvControl.Subscribe(_cameraEventDispatcher, (int)EventId.kTvInvertedChanged);
            _cameraEventGroup.InvertAvControl.Subscribe(_cameraEventDispatcher, (int)EventId.kAvInvertedChanged);
            _cameraEventGroup.InvertExposureCompensationControl.Subscribe(_cameraEventDispatcher, (int)EventId.kExposureCompensationChanged);

            // Brings the models and indicator in line with the proxy's current state, because the
            // Connected and ReadyForCapture events only report later changes.
            OnCameraConnectionChange(CameraProxy, CameraProxy.Connected);
            OnReadyForCaptureChanged(CameraProxy.IsReadyForCapture);
        }

        /// <summary>
        /// Copies the current inversion flag of the changed setting into the matching control
        /// model. It runs on the dispatcher thread chosen in the constructor.
        /// </summary>
        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            switch ((EventId)clientId)
            {
                case EventId.kIsoInvertedChanged:
                    // The models are null while disconnected, so a toggle then is skipped. The
                    // current values are applied again on connect.
                    IsoPropertyModel?.IsIncrementDecrementInverted = _cameraEventGroup.InvertIsoControl.Data;
                    break;
                case EventId.kTvInvertedChanged:
                    ShutterTimePropertyModel?.IsIncrementDecrementInverted = _cameraEventGroup.InvertTvControl.Data;
                    break;
                case EventId.kAvInvertedChanged:
                    AperturePropertyModel?.IsIncrementDecrementInverted = _cameraEventGroup.InvertAvControl.Data;
                    break;
                case EventId.kExposureCompensationChanged:
                    ExposureCompensationPropertyModel?.IsIncrementDecrementInverted = _cameraEventGroup.InvertExposureCompensationControl.Data;
                    break;
            }
        }

        /// <summary>
        /// Colours the indicator green when connected and ready, yellow when connected but not
        /// ready, and red when disconnected. The update is moved to the UI thread because the proxy
        /// may raise this event from elsewhere.
        /// </summary>
        private void OnReadyForCaptureChanged(bool isReady)
        {
            Execute.OnUIThread(() =>
            {
                if (IsConnected)
                {
                    IndicatorBrush = isReady ? _greenBrush : _yellowBrush;
                }
                else
                {
                    IndicatorBrush = _redBrush;
                }
            });
        }

        /// <summary>
        /// One handler serves all five subscribed property ids. It compares the id with each
        /// model's PropertyId and refreshes only the matching model and the text property built
        /// from it. While disconnected every model is null, so no branch matches.
        /// </summary>
        private void OnExposurePropertyChanged(uint propertyId)
        {
            if (IsoPropertyModel?.PropertyId == propertyId)
            {
                IsoPropertyModel?.Notify(null);
                NotifyOfPropertyChange(() => Iso);
            }

            if (ShutterTimePropertyModel?.PropertyId == propertyId)
            {
                ShutterTimePropertyModel?.Notify(null);
                NotifyOfPropertyChange(() => ShutterTime);
            }

            if (AperturePropertyModel?.PropertyId == propertyId)
            {
                AperturePropertyModel?.Notify(null);
                NotifyOfPropertyChange(() => Aperture);
            }

            if (ExposureCompensationPropertyModel?.PropertyId == propertyId)
            {
                ExposureCompensationPropertyModel?.Notify(null);
                NotifyOfPropertyChange(() => ExposureCompensation);
            }

            if (ExposureProgramPropertyModel?.PropertyId == propertyId)
            {
                ExposureProgramPropertyModel?.Notify(null);
                NotifyOfPropertyChange(() => ExposureProgram);
            }
        }

        /// <summary>
        /// the method called by CameraImageReceiverThread
        /// </summary>
        /// <param name="fileName"></param>
        private void OnImageReceived(string folder, string fileName, CaptureContext captureContext)
        {
            //- skip images during autoexpose test shootings
            if (captureContext.IsAutoExposure && captureContext.AutoExposureRemainingImages > 0)
            {
                return;
            }

            var fullPath = Path.Combine(folder, fileName);
            if (!File.Exists(fullPath))
            {
                return;
            }

            // While frozen, the large preview stays on the image the user picked. New paths wait
            // in the queue until IsFrozen is cleared.
            if (_isFrozen)
            {
                _imageQueue.Enqueue(fullPath);
                NotifyOfPropertyChange(() => QueueSize);
                NotifyOfPropertyChange(() => QueueSizeText);
            }
            else
            {
                AddImage(fullPath, false, captureContext.IsAutoExposure);
            }
        }

        /// <summary>
        /// Shows the image in the large preview, then puts a thumbnail at the front of
        /// RecentImages. suppressEvent stops ImageReceivedEvent for images drained from the queue,
        /// except the last one. Any exception is logged and the image is skipped, so a bad file
        /// does not stop later images.
        /// </summary>
        private void AddImage(string fullPath, bool suppressEvent = false, bool temporaryImage = false)
        {
            try
            {
                // SetThumbnail may leave _preview unchanged. If preview extraction fails, _preview
                // still holds the last good image or null, so both cases are skipped below.
                var previousPreview = _preview;
                // SetThumbnail replaces _preview only when extraction succeeds, so comparing
                // references afterwards shows whether this file produced a new preview.
                SetThumbnail(fullPath, temporaryImage);

                //- sometimes _preview is not filled because file in not locked and has been deleted
                if (_preview == null || _preview == previousPreview)
                {
                    Logger.LogWarning("AddImage: no preview for image " + fullPath);
                    return;
                }

                // ImageCount counts every image added, including ones later trimmed from the strip
                // or replaced as temporary.
                ImageCount++;
                var smallThumbnail = new SmallThumbnail(fullPath, _preview.Thumbnail, _preview.ExposureDeviation, _preview.ExposureDeviationValid, temporaryImage);
                // Clicks on the thumbnail are routed to OnThumbnailClick. Every place that removes
                // a thumbnail detaches this handler again.
                smallThumbnail.OnClickedEvent += OnThumbnailClick;

                //- remove temporary image before adding new image
                if (!_keepTemporaryImages.Data && RecentImages.Count > 0 && RecentImages[0].IsTemporaryImage)
                {
                    RecentImages[0].OnClickedEvent -= OnThumbnailClick;
                    RecentImages.RemoveAt(0);
                }

                RecentImages.Insert(0, smallThumbnail);

                // Trims from the oldest end. With the default WindowSize of 10, inserting an
                // eleventh thumbnail removes the last one. If WindowSize was lowered, the loop
                // removes several.
                while (RecentImages.Count > WindowSize)
                {
                    RecentImages[RecentImages.Count - 1].OnClickedEvent -= OnThumbnailClick;
                    RecentImages.RemoveAt(RecentImages.Count - 1);
                }

                if (!suppressEvent)
                {
                    ImageReceivedEvent?.Invoke(this, fullPath);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Unable to add image " + fullPath + ". Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the preview for a path and raises change notifications for every image metadata
        /// property that reads _preview. IsTemporaryImage is set even when the file is missing or
        /// extraction fails, while the preview, Thumbnail and FullPath then keep their earlier
        /// values.
        /// </summary>
        private void SetThumbnail(string fullPath, bool isTemporaryImage)
        {
            IsTemporaryImage = isTemporaryImage;

            if (!File.Exists(fullPath))
            {
                return;
            }

            // A null result leaves the last good preview on screen. AddImage detects this by
            // reference comparison.
            var preview = ImagePreviewService.ExtractPreview(fullPath);
            if (preview == null)
            {
                return;
            }
            // _preview must be assigned before the notifications below, because each notified
            // getter reads it.
            _preview = preview;
            Thumbnail = preview.Thumbnail;
            FullPath = fullPath;
            NotifyOfPropertyChange(() => ImageNo);
            NotifyOfPropertyChange(() => ImageIso);
            NotifyOfPropertyChange(() => ImageAv);
            NotifyOfPropertyChange(() => ImageTv);
            NotifyOfPropertyChange(() => ImageCustomInformation);
            NotifyOfPropertyChange(() => ImageTime);
            NotifyOfPropertyChange(() => ImageGpsInfo);
            NotifyOfPropertyChange(() => ImageExposureDeviation);
            NotifyOfPropertyChange(() => ImageExposureOutOfRange);
            NotifyOfPropertyChange(() => ImageExposureBrush);
            NotifyOfPropertyChange(() => IsImageCustomInformationVisible);
            NotifyOfPropertyChange(() => IsImageDataAvailable);
        }

        /// <summary>
        /// Toggles selection of a strip thumbnail. An index outside the strip returns false and
        /// changes nothing. Picking an unselected thumbnail selects it alone and freezes the view.
        /// Picking the selected one clears every selection and unfreezes the view, which drains any
        /// queued images before the picked image is shown again.
        /// </summary>
        public bool ShowRecentImage(int index)
        {
            if (index < 0 || index >= RecentImages.Count)
            {
                return false;
            }

            var smallThumbnail = RecentImages[index];
            // Read before the loop below clears every selection, which would otherwise lose it.
            var wasSelected = smallThumbnail.IsSelected;

            foreach (var otherThumbnail in RecentImages)
            {
                otherThumbnail.IsSelected = false;
            }

            if (wasSelected)
            {
                // Unfreezing adds any queued images through the IsFrozen setter. The SetThumbnail
                // call below still ends on the picked image.
                IsFrozen = false;
            }
            else
            {
                smallThumbnail.IsSelected = true;
                IsFrozen = true;
            }

            SetThumbnail(smallThumbnail.FullPath, smallThumbnail.IsTemporaryImage);
            return true;
        }

        /// <summary>
        /// Drops thumbnails whose file path is in the given set, and clears the large preview if it
        /// showed one of them. Paths must match FullPath exactly, as HashSet uses its own comparer.
        /// </summary>
        public void RemoveImages(HashSet<string> removedPaths)
        {
            //- remove recent image thumbnails of removed image files
            for (var i = RecentImages.Count - 1; i >= 0; i--)
            {
                var thumbnail = RecentImages[i];
                if (removedPaths.Contains(thumbnail.FullPath))
                {
                    thumbnail.OnClickedEvent -= OnThumbnailClick;
                    RecentImages.RemoveAt(i);
                }
            }

            //- clear thumbnail display if currently shown image was removed
            if (!string.IsNullOrEmpty(FullPath) && removedPaths.Contains(FullPath))
            {
                ClearDisplayedImage();
            }
        }

        /// <summary>
        /// Empties the strip, detaching click handlers first so the removed thumbnails no longer
        /// reach OnThumbnailClick.
        /// </summary>
        public void RemoveAllImages()
        {
            foreach (var thumbnail in RecentImages)
            {
                thumbnail.OnClickedEvent -= OnThumbnailClick;
            }

            RecentImages.Clear();
            // The strip is empty at this point, but unfreezing inside ClearDisplayedImage can add
            // queued images back before it chooses what to show.
            ClearDisplayedImage();
        }

        /// <summary>
        /// Unfreezes the view, then shows the newest strip image. If the strip is empty, it clears
        /// the preview, thumbnail and path so the metadata getters fall back to their placeholder
        /// values.
        /// </summary>
        private void ClearDisplayedImage()
        {
            // Setting this to false drains the image queue, so the strip can gain images before
            // FirstOrDefault is read.
            IsFrozen = false;

            //- show next image if available
            var firstImage = RecentImages.FirstOrDefault();
            if (firstImage != null)
            {
                SetThumbnail(firstImage.FullPath, firstImage.IsTemporaryImage);
            }
            else
            {
                _preview = null;
                Thumbnail = null;
                FullPath = null;
                NotifyOfPropertyChange(() => IsImageDataAvailable);
            }
        }

        /// <summary>
        /// Reports the index of the clicked thumbnail through RecentImageIndexEvent and does not
        /// change selection itself. A thumbnail no longer in the strip (index -1) is ignored.
        /// </summary>
        private void OnThumbnailClick(SmallThumbnail smallThumbnail)
        {
            Logger.LogDebug("Show " + smallThumbnail.FullPath);
            var thumbnailIndex = RecentImages.IndexOf(smallThumbnail);
            if (thumbnailIndex < 0)
            {
                return;
            }

            RecentImageIndexEvent?.Invoke(thumbnailIndex);
        }

        /// <summary>
        /// Called when the camera is reconnected
        /// </summary>
        private void OnCameraConnected()
        {
            Logger.LogDebug($"{CameraProxy.GetId()} Camera connected - reconnection detected");
            OnCameraConnectionChange(CameraProxy, true);
        }

        /// <summary>
        /// Called when the camera loses connection
        /// </summary>
        private void OnCameraDisconnected()
        {
            Logger.LogDebug($"{CameraProxy.GetId()} Camera disconnected");
            OnCameraConnectionChange(CameraProxy, false);
        }

        /// <summary>
        /// Called when the camera fires off the "changed" event
        /// </summary>
        private void OnCameraChanged()
        {
            NotifyOfPropertyChange(() => CameraName);
            NotifyOfPropertyChange(() => IsFocusControlAvailable);
            NotifyOfPropertyChange(() => FocusSliderVisibility);
            NotifyOfPropertyChange(() => MinTargetDistance);
            NotifyOfPropertyChange(() => MaxTargetDistance);
            NotifyOfPropertyChange(() => DistanceTarget);
            NotifyOfPropertyChange(() => MinEncoderTarget);
            NotifyOfPropertyChange(() => MaxEncoderTarget);
            NotifyOfPropertyChange(() => EncoderTarget);
            NotifyOfPropertyChange(() => TargetDifference);
            NotifyOfPropertyChange(() => FocusSliderBrush);
        }

        /// <summary>
        /// Rebuilds the state that depends on the connection. On connect, new control models are
        /// created for the five exposure properties, change forwarding and the current inversion
        /// settings are applied, and the models are registered with the linked-property controller.
        /// On disconnect, the models are set to null and unregistered. The model properties are
        /// plain auto-properties, so every change is announced by hand at the end.
        /// </summary>
        private void OnCameraConnectionChange(CameraProxy cameraProxy, bool isConnected)
        {
            if (isConnected)
            {
                IndicatorBrush = cameraProxy.IsReadyForCapture ? _greenBrush : _yellowBrush;
                // The models are created anew on each connect, with the proxy's current Camera and
                // serial number.
                IsoPropertyModel = new LinkableControlViewModel(cameraProxy.SerialNo, cameraProxy.Camera, 120u, "ISO:");
                ShutterTimePropertyModel = new LinkableControlViewModel(cameraProxy.SerialNo, cameraProxy.Camera, 1002u, "Tv:");
                AperturePropertyModel = new LinkableControlViewModel(cameraProxy.SerialNo, cameraProxy.Camera, 1003u, "Av:");
                // Exposure compensation has no label, and HideIfReadonly is set on it.
                ExposureCompensationPropertyModel = new LinkableControlViewModel(cameraProxy.SerialNo, cameraProxy.Camera, 1004u, "");
                ExposureProgramPropertyModel = new LinkableBinaryControlViewModel(cameraProxy.SerialNo, cameraProxy.Camera, 1000u, "Auto");
                ExposureCompensationPropertyModel.HideIfReadonly = true;

                // Each model's value change re-announces the text property that formats it, such
                // as Iso or Aperture.
                IsoPropertyModel.ValueChangedEvent += c => NotifyOfPropertyChange(() => Iso);
                ShutterTimePropertyModel.ValueChangedEvent += c => NotifyOfPropertyChange(() => ShutterTime);
                AperturePropertyModel.ValueChangedEvent += c => NotifyOfPropertyChange(() => Aperture);
                ExposureCompensationPropertyModel.ValueChangedEvent += c => NotifyOfPropertyChange(() => ExposureCompensation);
                ExposureProgramPropertyModel.ValueChangedEvent += c => NotifyOfPropertyChange(() => ExposureProgram);

                IsoPropertyModel.IsIncrementDecrementInverted = _cameraEventGroup.InvertIsoControl.Data;
                ShutterTimePropertyModel.IsIncrementDecrementInverted = _cameraEventGroup.InvertTvControl.Data;
                AperturePropertyModel.IsIncrementDecrementInverted = _cameraEventGroup.InvertAvControl.Data;
                ExposureCompensationPropertyModel.IsIncrementDecrementInverted = _cameraEventGroup.InvertExposureCompensationControl.Data;

                // Removing this camera's entries first means a reconnect does not leave the old
                // models registered next to the new ones.
                UnLinkProperties(cameraProxy.SerialNo);
                LinkProperties();
            }
            else
            {
                IndicatorBrush = _redBrush;
                IsoPropertyModel = null;
                ShutterTimePropertyModel = null;
                AperturePropertyModel = null;
                ExposureCompensationPropertyModel = null;
                ExposureProgramPropertyModel = null;
                UnLinkProperties(cameraProxy.SerialNo);
            }

            NotifyOfPropertyChange(() => IsoPropertyModel);
            NotifyOfPropertyChange(() => ShutterTimePropertyModel);
            NotifyOfPropertyChange(() => AperturePropertyModel);
            NotifyOfPropertyChange(() => ExposureCompensationPropertyModel);
            NotifyOfPropertyChange(() => ExposureProgramPropertyModel);

            NotifyOfPropertyChange(() => Iso);
            NotifyOfPropertyChange(() => ShutterTime);
            NotifyOfPropertyChange(() => Aperture);
            NotifyOfPropertyChange(() => ExposureCompensation);
            NotifyOfPropertyChange(() => ExposureProgram);

            NotifyOfPropertyChange(() => IsConnected);
            NotifyOfPropertyChange(() => FocusSliderVisibility);

            Logger.LogDebug($"OnCameraConnectionChange {cameraProxy.SerialNo} Connected={isConnected}");
        }

        /// <summary>
        /// Registers all five current models with the shared controller and then refreshes every
        /// linked control. The models must not be null, so this is only called on the connect path.
        /// </summary>
        private void LinkProperties()
        {
            _linkedPropertyController.Add(IsoPropertyModel);
            _linkedPropertyController.Add(ShutterTimePropertyModel);
            _linkedPropertyController.Add(AperturePropertyModel);
            _linkedPropertyController.Add(ExposureCompensationPropertyModel);
            _linkedPropertyController.Add(ExposureProgramPropertyModel);
            _linkedPropertyController.UpdateAllControls();
        }

        /// <summary>
        /// Drops every entry the controller holds for this serial number and refreshes the
        /// remaining linked controls.
        /// </summary>
        private void UnLinkProperties(string cameraSerialNo)
        {
            _linkedPropertyController.RemoveAll(cameraSerialNo);
            _linkedPropertyController.UpdateAllControls();
        }

        public void OnClick()
        {
            SelectedEvent?.Invoke(this);
        }

        /// <summary>
        /// Temporary auto-exposure images do not raise DoubleClickedEvent.
        /// </summary>
        public void OnDoubleClick()
        {
            if (IsTemporaryImage)
            {
                Logger.LogDebug("Double-click ignored (temporary): " + FullPath);
                return;
            }

            DoubleClickedEvent?.Invoke(this);
        }

        /// <summary>
        /// Created on first request and then reused, so one camera tile has at most one
        /// auto-exposure service. Dispose cancels it if it exists.
        /// </summary>
        public AutoExposureService GetOrCreateAutoExposureService()
        {
            if (_autoExposureService == null)
            {
                _autoExposureService = new AutoExposureService(CameraProxy);
            }

            return _autoExposureService;
        }

        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing branch reverses the constructor's subscriptions and unregisters the linked
        /// models. _disposed makes a repeated call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    FocusControlSlider.Dispose();

                    // Unsubscribe from camera proxy events to prevent memory leaks
                    CameraProxy.ConnectedEvent -= OnCameraConnected;
                    CameraProxy.DisconnectedEvent -= OnCameraDisconnected;
                    CameraProxy.ChangedEvent -= OnCameraChanged;
                    CameraProxy.ReadyForCaptureChanged -= OnReadyForCaptureChanged;

                    // Unsubscribe from property change callbacks
                    CameraProxy.UnsubscribeFromProperty(120u, OnExposurePropertyChanged);
                    CameraProxy.UnsubscribeFromProperty(1002u, OnExposurePropertyChanged);
                    CameraProxy.UnsubscribeFromProperty(1003u, OnExposurePropertyChanged);
                    CameraProxy.UnsubscribeFromProperty(1004u, OnExposurePropertyChanged);
                    CameraProxy.UnsubscribeFromProperty(1000u, OnExposurePropertyChanged);

                    _imageReceiverThread?.Unsubscribe(OnImageReceived);
                    _cameraEventGroup.InvertIsoControl.Unsubscribe(_cameraEventDispatcher);
                    _cameraEventGroup.InvertTvControl.Unsubscribe(_cameraEventDispatcher);
                    _cameraEventGroup.InvertAvControl.Unsubscribe(_cameraEventDispatcher);
                    _cameraEventGroup.InvertExposureCompensationControl.Unsubscribe(_cameraEventDispatcher);
                    _autoExposureService?.Cancel();
                    // Removes this camera's control models from the shared controller so other
                    // linked controls stop including them.
                    UnLinkProperties(CameraProxy.SerialNo);
                }
                _disposed = true;
            }
        }

        ~ReviewCamera()
        {
            Dispose(false);
        }
        #endregion IDispose

        #region Events
        public event Action<ReviewCamera, string> ImageReceivedEvent;
        public event Action<ReviewCamera> SelectedEvent;
        public event Action<ReviewCamera> DoubleClickedEvent;
        public event Action<int> RecentImageIndexEvent;

        #endregion Events

        #region Properties

        public CameraProxy CameraProxy { get; }

        public bool IsConnected
        {
            get
            {
                return CameraProxy.Connected;
            }
        }

        public string CameraName
        {
            get
            {
                return CameraProxy.NiceName;
            }
        }

        public ObservableCollection<SmallThumbnail> RecentImages { get; } = new ObservableCollection<SmallThumbnail>();

        public BitmapImage Thumbnail
        {
            get { return _thumbnail; }
            private set { Set(ref _thumbnail, value); }
        }

        public string FullPath
        {
            get { return _fullPath; }
            private set { Set(ref _fullPath, value); }
        }

        /// <summary>
        /// True once a thumbnail is shown. It is false again after ClearDisplayedImage empties the
        /// display.
        /// </summary>
        public bool IsImageDataAvailable => _thumbnail != null;

        public string ImageNo
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                // The placeholder "-" is used throughout when no image is shown or a metadata
                // value is missing.
                return _preview.MetaData.CaptureNumber.ToString();
            }
        }

        public string ImageIso
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                // An ISO of 0 is treated as missing.
                if (_preview.MetaData.Iso == 0)
                {
                    return "-";
                }

                return _preview.MetaData.Iso.ToString();
            }
        }

        public string ImageAv
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                if (double.IsNaN(_preview.MetaData.Aperture))
                {
                    return "-";
                }

                // Formats with one decimal, so an aperture of 8 is shown as "f/8.0" and 2.8 as
                // "f/2.8".
                return $"f/{_preview.MetaData.Aperture:0.0}";
            }
        }

        public string ImageTv
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                var tv = "N/A";
                if (!double.IsNaN(_preview.MetaData.ShutterSpeed))
                {
                    // Raises 2 to the stored shutter value and rounds up to the next multiple of
                    // ten. For example, 7.0 gives 2^7 = 128; 128 % 10 = 8, so 128 + 2 = 130, and
                    // the text is "1/130".
                    var value = (int)Math.Pow(2, _preview.MetaData.ShutterSpeed);
                    value = value % 10 == 0 ? value : value + (10 - value % 10);
                    tv = $"1/{value:F0}";
                }

                return tv;
            }
        }

        /// <summary>
        /// Returns the custom text, or an empty string when there is no preview or no text.
        /// IsImageCustomInformationVisible relies on that empty string.
        /// </summary>
        public string ImageCustomInformation
        {
            get
            {
                if (_preview == null)
                {
                    return "";
                }

                if (!string.IsNullOrEmpty(_preview.MetaData.CustomInformation))
                {
                    return _preview.MetaData.CustomInformation;
                }

                return "";
            }
        }

        public bool IsImageCustomInformationVisible => !string.IsNullOrEmpty(ImageCustomInformation);

        public string ImageTime
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                try
                {
                    var ImageDateTime = _preview.MetaData.DateTimeOriginal; //- 2023:01:02 10:04:05
                    var ImageDateTimeSplit = ImageDateTime.Split(" ");
                    // The text has the form "YYYY:MM:DD hh:mm:ss". The colons in the date part
                    // become slashes so DateTime.Parse accepts it, the value is taken as UTC, and
                    // only the time is returned. A value with no space makes index [1] throw, and
                    // the catch shows "-".
                    var dateTime = DateTime.Parse(ImageDateTimeSplit[0].Replace(":", "/") + " " + ImageDateTimeSplit[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                    return dateTime.ToString("HH:mm:ss");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Exception: " + ex.Message);
                    return "-";
                }
            }
        }

        public string ImageGpsInfo
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                //- in cameraimageexifworker readimderv will assigme 0 if no data available
                var latitudeStr = $"Lat: {_preview.MetaData.Latitude:F3}°"; //- ex.: 52.332°
                var longitudeStr = $"Lon: {_preview.MetaData.Longitude:F3}°"; //- ex.: 6.832°
                var altitudeStr = $"Alt: {_preview.MetaData.Altitude:F2}m"; //- ex.: 36.57m
                var utcStr = $"UTC: {_preview.MetaData.GpsTimeStampUTC:HH:mm:ss}"; //- ex.: 13:25:38
                double CoordinateZeroLimit = 0.0001;
                // Latitude, longitude and altitude all within 0.0001 of zero count as no GPS fix.
                // Then only the capture time is shown, prefixed with "No GPS data " when the alarm
                // setting is on.
                if (Math.Abs(_preview.MetaData.Longitude) < CoordinateZeroLimit && Math.Abs(_preview.MetaData.Latitude) < CoordinateZeroLimit &&
                    Math.Abs(_preview.MetaData.Altitude) < CoordinateZeroLimit)
                {
                    if (_cameraEventGroup.EnableNoGpsAlarm.Data)
                    {
                        return "No GPS data " + ImageTime;
                    }
                    return ImageTime;
                }
                return $"{latitudeStr} {longitudeStr} {altitudeStr} {utcStr}";
            }
        }

        public string ImageExposureDeviation
        {
            get
            {
                if (_preview == null)
                {
                    return "-";
                }

                if (!_preview.ExposureDeviationValid)
                {
                    return "-";
                }

                // Only positive values get an explicit plus sign, so 1.5 gives "+1.5" and -0.7
                // gives "-0.7".
                return _preview.ExposureDeviation > 0f
                    ? $"+{_preview.ExposureDeviation:F1}"
                    : $"{_preview.ExposureDeviation:F1}";
            }
        }

        public bool ImageExposureOutOfRange
        {
            get
            {
                if (_preview == null || !_preview.ExposureDeviationValid)
                    return false;

                // Deviations of two or more either way count as out of range. For example, -2.0
                // turns ImageExposureBrush red, while 1.9 leaves it white.
                return Math.Abs(_preview.ExposureDeviation) >= 2;
            }
        }

        public Brush ImageExposureBrush
        {
            get
            {
                return ImageExposureOutOfRange ? Brushes.Red : Brushes.White;
            }
        }

        public bool IsTemporaryImage
        {
            get
            {
                return _isTemporaryImage;
            }

            set
            {
                Set(ref _isTemporaryImage, value);
            }
        }

        public int ImageCount
        {
            get
            {
                return _imageCount;
            }

            private set
            {
                Set(ref _imageCount, value);
            }
        }

        /// <summary>
        /// Maximum number of thumbnails kept in RecentImages. A smaller value takes effect on the
        /// next AddImage, which trims the strip.
        /// </summary>
        public int WindowSize
        {
            get
            {
                return _windowSize;
            }

            set
            {
                Set(ref _windowSize, value);
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                Set(ref _isSelected, value);
            }
        }

        public Brush IndicatorBrush
        {
            get
            {
                return _indicatorBrush;
            }
            set
            {
                Set(ref _indicatorBrush, value);
            }
        }

        public LinkableControlViewModel IsoPropertyModel { get; set; }
        public LinkableControlViewModel ShutterTimePropertyModel { get; set; }
        public LinkableControlViewModel AperturePropertyModel { get; set; }
        public LinkableControlViewModel ExposureCompensationPropertyModel { get; set; }
        public LinkableBinaryControlViewModel ExposureProgramPropertyModel { get; set; }
        /// <summary>
        /// While disconnected the models are null, so these texts fall back to "-".
        /// </summary>
        public string Iso => IsoPropertyModel?.PropertyValueAsText ?? "-";
        public string ShutterTime
        {
            get
            {
                var value = ShutterTimePropertyModel?.PropertyValueAsText ?? "-";
                return value.Trim();
            }
        }
        public string Aperture
        {
            get
            {
                var value = AperturePropertyModel?.PropertyValueAsText ?? "-";
                // The "f/" prefix is skipped for the placeholder, so a value "5.6" becomes "f/5.6"
                // while "-" stays "-".
                if (value != "-")
                {
                    value = "f/" + value;
                }
                return value.Trim();
            }
        }
        public string ExposureCompensation
        {
            get
            {
                var value = ExposureCompensationPropertyModel?.PropertyValueAsText ?? "-";
                return value.Trim();
            }
        }
        public string ExposureProgram
        {
            get
            {
                var value = ExposureProgramPropertyModel?.PropertyValueAsText ?? "-";
                return value.Trim();
            }
        }
        /// <summary>
        /// Freezing only changes the flag. Unfreezing clears every thumbnail selection and drains
        /// the queue in arrival order. Only the last queued image raises ImageReceivedEvent: with
        /// three queued, the first two are added with suppressEvent true. Setting the current value
        /// again does nothing, because Set returns false.
        /// </summary>
        public bool IsFrozen
        {
            get => _isFrozen;
            set
            {
                if (Set(ref _isFrozen, value) && _isFrozen == false)
                {
                    foreach (var smallThumbnail in RecentImages)
                    {
                        // value is false on this path, so this clears every selection.
                        smallThumbnail.IsSelected &= value;
                    }

                    while (_imageQueue.Count > 0)
                    {
                        var item = _imageQueue.Dequeue();
                        // The remaining count is read after Dequeue, so it is zero only for the
                        // last item. Drained images are never marked temporary.
                        AddImage(item, _imageQueue.Count > 0, false);
                    }

                    NotifyOfPropertyChange(() => QueueSizeText);
                    NotifyOfPropertyChange(() => QueueSize);
                }
            }
        }

        public string QueueSizeText
        {
            get
            {
                if (_imageQueue.Count <= 0)
                {
                    return "";
                }

                return $"Queue: {_imageQueue.Count}";
            }
        }

        public int QueueSize => _imageQueue.Count;

        //- Focus Slider properties
        public bool IsFocusControlAvailable => CameraProxy.IsFocusControlSupported;
        public FocusControlSliderViewModel FocusControlSlider { get; }

        /// <summary>
        /// Visibility is announced even when the value does not change.
        /// </summary>
        public bool ShowFocusControls
        {
            get => _showFocusControls;
            set
            {
                Set(ref _showFocusControls, value);
                NotifyOfPropertyChange(() => FocusSliderVisibility);
            }
        }

        /// <summary>
        /// The slider is shown only when the camera is connected, supports focus control and the
        /// user has not hidden the controls.
        /// </summary>
        public Visibility FocusSliderVisibility
        {
            get
            {
                if (!IsConnected || !IsFocusControlAvailable || !ShowFocusControls)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public bool IsFocusSliderExpanded
        {
            get => _isFocusSliderExpanded;
            set
            {
                if (Set(ref _isFocusSliderExpanded, value))
                {
                    NotifyOfPropertyChange(() => FocusSliderDetailsVisibility);
                }
            }
        }

        public Visibility FocusSliderDetailsVisibility
        {
            get
            {
                if (!IsFocusSliderExpanded)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public double MinTargetDistance => CameraProxy.MinTargetDistance;
        public double MaxTargetDistance => CameraProxy.MaxTargetDistance;
        public double DistanceTarget => CameraProxy.DistanceTarget;
        public int MinEncoderTarget => CameraProxy.MinEncoderTarget;
        public int MaxEncoderTarget => CameraProxy.MaxEncoderTarget;

        /// <summary>
        /// Writes through to the proxy. Equal values return early without notifying.
        /// TargetDifference and FocusSliderBrush are derived from the proxy, so they are announced
        /// with it.
        /// </summary>
        public int EncoderTarget
        {
            get => CameraProxy.EncoderTarget;
            set
            {
                if (CameraProxy.EncoderTarget == value)
                    return;

                CameraProxy.EncoderTarget = value;
                NotifyOfPropertyChange(() => EncoderTarget);
                NotifyOfPropertyChange(() => TargetDifference);
                NotifyOfPropertyChange(() => FocusSliderBrush);
            }
        }

        public int TargetDifference => CameraProxy.TargetDifference;

        public Brush FocusSliderBrush
        {
            get
            {
                // Any non-zero difference between target and actual focus shows the slider red.
                return TargetDifference != 0
                    ? Brushes.Red
                    : Brushes.White;
            }
        }

        /// <summary>
        /// Shift+left-click on the focus slider track: decrement/increment the encoder target
        /// by ±10 encoder units based on which side of the handle was clicked.
        /// </summary>
        public void OnFocusSliderPreviewMouseLeftButtonDown(object source, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Without Shift, the event is left unhandled so the slider's normal click behaviour
            // runs.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != System.Windows.Input.ModifierKeys.Shift)
                return;

            var slider = source as System.Windows.Controls.Slider;
            if (slider == null)
                return;

            if (!IsConnected || !IsFocusControlAvailable || slider.ActualWidth <= 0)
                return;

            var position = e.GetPosition(slider);
            // Converts the click to a fraction of the track width. For example, a click at x = 50
            // on a 200-wide track gives t = 0.25, which becomes 0.75 when the slider's direction
            // is reversed.
            double t = Math.Clamp(position.X / slider.ActualWidth, 0.0, 1.0);
            if (slider.IsDirectionReversed)
                t = 1.0 - t;

            // Maps the fraction to a slider value. With Minimum 0, Maximum 1000 and t = 0.25 this
            // is 250. If the handle sits at 400, the click falls below it and the step is -10.
            double newValue = slider.Minimum + (slider.Maximum - slider.Minimum) * t;
            int delta = newValue < slider.Value ? -10 : 10;

            // The step is clamped to the encoder range, so a target already at the limit stays
            // there. Marking the event handled stops the slider from also moving by its own
            // amount.
            EncoderTarget = Math.Clamp(EncoderTarget + delta, MinEncoderTarget, MaxEncoderTarget);
            e.Handled = true;
        }
        #endregion Properties

        #region Member Fields
        private readonly CameraImageReceiverThread _imageReceiverThread;
        private readonly CameraEventGroup _cameraEventGroup;
        private readonly DataEventDispatcher _cameraEventDispatcher;
        private CameraPropertyService _cameraPropertyService;
        private LinkedPropertyController _linkedPropertyController;
        private DataEvent<bool> _keepTemporaryImages;
        /// <summary>
        /// Result of the last successful preview extraction. Every Image* getter reads it, and
        /// AddImage compares it by reference to detect a failed extraction.
        /// </summary>
        private ImagePreviewResult _preview;
        private BitmapImage _thumbnail;
        /// <summary>
        /// Starts empty until the first image is shown, and becomes null after ClearDisplayedImage
        /// clears the display.
        /// </summary>
        private string _fullPath = "";
        /// <summary>
        /// Full paths of images that arrived while frozen, drained in arrival order by the IsFrozen
        /// setter.
        /// </summary>
        private Queue<string> _imageQueue = new Queue<string>();
        private int _imageCount = 0;
        private int _windowSize = 10;
        private bool _disposed = false;
        private AutoExposureService _autoExposureService;
        private bool _isSelected;
        private bool _isTemporaryImage;
        private bool _isFrozen;
        private Brush _indicatorBrush;
        private Brush _greenBrush;
        private Brush _redBrush;
        private Brush _yellowBrush;
        private bool _showFocusControls = true;
        private bool _isFocusSliderExpanded = true;

        #endregion Member Fields
    }
}
