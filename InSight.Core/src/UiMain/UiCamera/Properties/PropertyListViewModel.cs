using System;
using System.Globalization;
using Caliburn.Micro;
using P1.CameraSdk;
using P1Infrastructure.Logging;
using P1WindowsFoundation.KeyboardManager;
using SdkCamera = P1.CameraSdk.Camera;

namespace InSight.UiMain.UiCamera.Properties
{
    /// <summary>
    /// One property of an open camera: its value and allowed range are read from the camera, the
    /// value is shown as text and stepped up or down (the other way round when inverted) within
    /// the range, and written back to the camera.
    /// </summary>
    public class PropertyListViewModel : PropertyChangedBase
    {
        private readonly SdkCamera _camera;
        private readonly Action<string> _onWriteFailed;
        private PropertyRange _range;
        private bool _isIncrementDecrementInverted;

        public PropertyListViewModel(IPreviewKeyboardHandler keyboardHandler, IWindowManager windowManager, SdkCamera camera,
            uint propertyId, string name, Action<string> onWriteFailed)
        {
            _camera = camera;
            _onWriteFailed = onWriteFailed;
            PropertyId = propertyId;
            Name = name;
            Notify(null);
        }

        public uint PropertyId { get; }

        public string Name { get; }

        /// <summary>
        /// The last value read from or written to the camera; null when it can't be read.
        /// </summary>
        public PropertyValue PropertyValue { get; private set; }

        public string PropertyValueAsText { get; private set; } = "-";

        public bool IsVisible => PropertyValue != null;

        /// <summary>
        /// A property with a readable range of more than one value can be written.
        /// </summary>
        public bool IsWritable => PropertyValue != null && _range != null && _range.Step > 0 && _range.Maximum > _range.Minimum;

        public bool IncrementEnabled => IsWritable && CanStep(!IsIncrementDecrementInverted);

        public bool DecrementEnabled => IsWritable && CanStep(IsIncrementDecrementInverted);

        public bool IsIncrementDecrementInverted
        {
            get => _isIncrementDecrementInverted;
            set
            {
                if (Set(ref _isIncrementDecrementInverted, value))
                {
                    OnIsIncrementDecrementInvertedChange();
                }
            }
        }

        /// <summary>
        /// Takes value as the property's new value, or with null reads it and its range from the
        /// camera, then refreshes everything shown.
        /// </summary>
        public void Notify(PropertyValue value)
        {
            if (value == null)
            {
                try
                {
                    value = _camera?.GetProperty(PropertyId);
                    _range = _camera?.GetPropertyRange(PropertyId);
                }
                catch (CameraSdkException ex)
                {
                    Logger.LogDebug("Property {0} not read: {1}", PropertyId, ex.Message);
                    value = null;
                    _range = null;
                }
            }

            PropertyValue = value;
            PropertyValueAsText = value == null ? "-" : ValueToText(value);
            NotifyOfPropertyChange(nameof(PropertyValue));
            NotifyOfPropertyChange(nameof(PropertyValueAsText));
            NotifyOfPropertyChange(nameof(IsVisible));
            NotifyOfPropertyChange(nameof(IsWritable));
            NotifyOfPropertyChange(nameof(IncrementEnabled));
            NotifyOfPropertyChange(nameof(DecrementEnabled));
        }

        /// <summary>
        /// Writes value to the camera; with refresh the value is read back afterwards, since the
        /// camera may round it.
        /// </summary>
        public void WriteProperty(PropertyValue value, bool refresh)
        {
            if (_camera == null || value == null)
            {
                return;
            }

            try
            {
                _camera.SetProperty(PropertyId, value);
            }
            catch (CameraSdkException ex)
            {
                Logger.LogWarning("Property {0} not written: {1}", PropertyId, ex.Message);
                _onWriteFailed?.Invoke(ex.Message);
            }

            if (refresh)
            {
                Notify(null);
            }
            else
            {
                Notify(value);
            }
        }

        public void Increment()
        {
            Step(!IsIncrementDecrementInverted);
        }

        public void Decrement()
        {
            Step(IsIncrementDecrementInverted);
        }

        protected virtual string ValueToText(PropertyValue value)
        {
            return value.Number.ToString("0.##", CultureInfo.InvariantCulture);
        }

        protected virtual void OnIsIncrementDecrementInvertedChange()
        {
            NotifyOfPropertyChange(nameof(IncrementEnabled));
            NotifyOfPropertyChange(nameof(DecrementEnabled));
        }

        private bool CanStep(bool up)
        {
            return up ? PropertyValue.Number < _range.Maximum : PropertyValue.Number > _range.Minimum;
        }

        /// <summary>
        /// One step of the range up or down, kept within the range. Example: range 100..6400 step
        /// 100 at 6400 does not step up.
        /// </summary>
        private void Step(bool up)
        {
            if (!IsWritable || !CanStep(up))
            {
                return;
            }

            var number = PropertyValue.Number + (up ? _range.Step : -_range.Step);
            WriteProperty(new PropertyValue(Math.Clamp(number, _range.Minimum, _range.Maximum)), true);
        }
    }
}
