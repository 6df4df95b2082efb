/*
 * Wraps one camera property as a control that a LinkedPropertyController can group with other
 * controls for the same property id. Value changes and increment or decrement presses are not
 * handled here. They are raised as events for the controller, which decides whether one control or
 * the whole group moves. The controller in turn sets the Enable flags, and each combined flag also
 * needs the base class to allow that direction.
 */
using P1.CameraSdk;
using System;
using System.Windows;
using InSight.UiMain.UiCamera.Properties;
using Caliburn.Micro;
using P1WindowsFoundation.KeyboardManager;

namespace iXTrigger.UiMain.UiReview
{
    class LinkableControlViewModel : PropertyListViewModel
    {
        #region Constructor

        /// <summary>
        /// Only the camera, property id and name go to the base; CameraSerialNo is kept so
        /// RemoveAll can find this control by its camera.
        /// </summary>
        public LinkableControlViewModel(string cameraSerialNo, Camera camera, uint propertyId, string name = null)
            : base(null, null, camera, propertyId, name, null)
        {
            CameraSerialNo = cameraSerialNo;
        }

        #endregion

        #region Overrides

        protected override string ValueToText(PropertyValue value)
        {

            var text = base.ValueToText(value);

            // The flag stops a nested call, made while handlers run, from raising IsVisible and
            // ValueChangedEvent a second time.
            if (_isNotifying == false)
            {
                _isNotifying = true;

                NotifyOfPropertyChange(() => IsVisible);

                ValueChangedEvent?.Invoke(this);

                _isNotifying = false;
            }

            return text;
        }

        #endregion

        #region Commands

        public void OnIncrement()
        {
            // A press is dropped when the controller or the base has disabled this direction, so
            // no event reaches the controller.
            if (!EnableIncrementCombined)
            {
                return;
            }

            IncrementEvent?.Invoke(this);
        }

        public void OnDecrement()
        {
            if (!EnableDecrementCombined)
            {
                return;
            }

            DecrementEvent?.Invoke(this);
        }

        #endregion

        #region Event

        public event Action<LinkableControlViewModel> ValueChangedEvent;
        public event Action<LinkableControlViewModel> IncrementEvent;
        public event Action<LinkableControlViewModel> DecrementEvent;

        #endregion

        #region Properties

        public string CameraSerialNo { get; }

        /// <summary>
        /// True when HideIfReadonly is set and the property can't be written.
        /// </summary>
        public bool Hide => HideIfReadonly && !IsWritable;

        public bool HideIfReadonly { get; set; } = false;

        public bool HideLabelAndValue { get; set; } = false;

        /// <summary>
        /// Refreshes both combined flags, whose values depend on the base-class IncrementEnabled
        /// and DecrementEnabled.
        /// </summary>
        protected override void OnIsIncrementDecrementInvertedChange()
        {
            NotifyOfPropertyChange(() => EnableIncrementCombined);
            NotifyOfPropertyChange(() => EnableDecrementCombined);
        }

        /// <summary>
        /// The setter stores only this view model's part; the getter returns false if either it or
        /// the base's IncrementEnabled is false.
        /// </summary>
        public bool EnableIncrementCombined
        {
            get
            {
                return _enableIncrement && IncrementEnabled;
            }
            set
            {
                _enableIncrement = value;
                NotifyOfPropertyChange(() => EnableIncrementCombined);
            }
        }

        public bool EnableDecrementCombined
        {
            get
            {
                return _enableDecrement && DecrementEnabled;
            }
            set
            {
                _enableDecrement = value;
                NotifyOfPropertyChange(() => EnableDecrementCombined);
            }
        }

        public bool EnableControl
        {
            get
            {
                return _enableControl;
            }
            set
            {
                _enableControl = value;
                NotifyOfPropertyChange(() => EnableControl);
            }
        }

        #endregion


        #region Member Variables

        bool _isNotifying;

        bool _enableIncrement = true;
        bool _enableDecrement = true;
        bool _enableControl = true;

        #endregion
    }
}
