/*
 * Presents a ReviewCamera's focus-slider state to a view as bindable properties and passes the
 * slider's mouse press back to the camera. Each property reads from the camera or writes through
 * to it, and only the two brushes are held here. Change notifications come from the camera: its
 * PropertyChanged events are turned into notifications for the matching properties here. The
 * subscription made in the constructor lasts until Dispose is called, so the camera keeps a
 * reference to this object until then.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;
using P1.CameraSdk;
using P1WindowsFoundation;

namespace iXTrigger.UiMain.UiReview
{
    internal class FocusControlSliderViewModel : PropertyChangedBase, IDisposable
    {
        #region Constructor

        public FocusControlSliderViewModel(ReviewCamera reviewCamera)
        {
            // A null camera fails at construction, so every later member can use _reviewCamera
            // without checks.
            _reviewCamera = reviewCamera ?? throw new ArgumentNullException(nameof(reviewCamera));

            _reviewCamera.PropertyChanged += OnReviewCameraPropertyChanged;

            // Both brushes are looked up once from application resources; FindResource throws if a
            // key is missing, and the as cast leaves the field null if the resource is not a
            // Brush.
            _selectedBrush = Application.Current.FindResource("SelectionBrush") as Brush;
            _unselectedBrush = Application.Current.FindResource("ColorGrayBrush") as Brush;
        }

        private void OnReviewCameraPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Names not listed fall to default and raise nothing.
            switch (e.PropertyName)
            {
                case nameof(ReviewCamera.FocusSliderVisibility):
                    NotifyOfPropertyChange(() => FocusSliderVisibility);
                    break;
                // FocusControlBrush is computed here from IsFocusSliderExpanded, so an expand or
                // collapse must also refresh it, along with the details visibility.
                case nameof(ReviewCamera.IsFocusSliderExpanded):
                    NotifyOfPropertyChange(() => IsFocusSliderExpanded);
                    NotifyOfPropertyChange(() => FocusSliderDetailsVisibility);
                    NotifyOfPropertyChange(() => FocusControlBrush);
                    break;
                case nameof(ReviewCamera.FocusSliderDetailsVisibility):
                    NotifyOfPropertyChange(() => FocusSliderDetailsVisibility);
                    break;
                case nameof(ReviewCamera.DistanceTarget):
                    NotifyOfPropertyChange(() => DistanceTarget);
                    break;
                case nameof(ReviewCamera.MinTargetDistance):
                    NotifyOfPropertyChange(() => MinTargetDistance);
                    break;
                case nameof(ReviewCamera.MaxTargetDistance):
                    NotifyOfPropertyChange(() => MaxTargetDistance);
                    break;
                case nameof(ReviewCamera.MinEncoderTarget):
                    NotifyOfPropertyChange(() => MinEncoderTarget);
                    break;
                case nameof(ReviewCamera.MaxEncoderTarget):
                    NotifyOfPropertyChange(() => MaxEncoderTarget);
                    break;
                case nameof(ReviewCamera.EncoderTarget):
                    NotifyOfPropertyChange(() => EncoderTarget);
                    break;
                case nameof(ReviewCamera.FocusSliderBrush):
                    NotifyOfPropertyChange(() => FocusSliderBrush);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region Implementation

        public void OnFocusSliderPreviewMouseLeftButtonDown(object source, MouseButtonEventArgs e)
        {
            _reviewCamera.OnFocusSliderPreviewMouseLeftButtonDown(source, e);
        }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// Must be called to detach from the camera's PropertyChanged; a second call is harmless
        /// because removing an absent handler does nothing.
        /// </summary>
        public void Dispose()
        {
            _reviewCamera.PropertyChanged -= OnReviewCameraPropertyChanged;
        }

        #endregion

        #region Properties
        public Visibility FocusSliderVisibility => _reviewCamera.FocusSliderVisibility;

        /// <summary>
        /// The setter raises no notification itself; the view updates when the camera reports the
        /// change back through OnReviewCameraPropertyChanged.
        /// </summary>
        public bool IsFocusSliderExpanded
        {
            get => _reviewCamera.IsFocusSliderExpanded;
            set => _reviewCamera.IsFocusSliderExpanded = value;
        }

        public Visibility FocusSliderDetailsVisibility => _reviewCamera.FocusSliderDetailsVisibility;

        public double MinTargetDistance => _reviewCamera.MinTargetDistance;

        public double MaxTargetDistance => _reviewCamera.MaxTargetDistance;

        public double DistanceTarget => _reviewCamera.DistanceTarget;

        public int MinEncoderTarget => _reviewCamera.MinEncoderTarget;

        public int MaxEncoderTarget => _reviewCamera.MaxEncoderTarget;

        /// <summary>
        /// Writes go straight to the camera, and the change notification arrives only when the
        /// camera raises it for EncoderTarget.
        /// </summary>
        public int EncoderTarget
        {
            get => _reviewCamera.EncoderTarget;
            set => _reviewCamera.EncoderTarget = value;
        }

        public Brush FocusSliderBrush => _reviewCamera.FocusSliderBrush;

        public Brush FocusControlBrush
        {
            get
            {
                // Collapsed gives the gray brush, and expanded gives the selection brush.
                if (IsFocusSliderExpanded == false)
                {
                    return _unselectedBrush;
                }
                else
                {
                    return _selectedBrush;
                }
            }
        }

        #endregion

        #region Member Variables

        readonly ReviewCamera _reviewCamera;
        readonly Brush _selectedBrush;
        readonly Brush _unselectedBrush;

        #endregion
    }
}
