/*
 * Binding converter that maps a bool to one of two GridLengths. The lengths are set in XAML as
 * strings and parsed once, when each property is assigned.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace P1WindowsFoundation.Resources.Converters
{
    [ValueConversion(typeof(bool), typeof(GridLength))]
    public class BoolToHeightConverter : IValueConverter
    {
        /// <summary>
        /// Both lengths start at zero, so a converter whose properties are never set always yields
        /// a height of 0.
        /// </summary>
        GridLength _offGridLength = new GridLength(0.0);
        GridLength _onGridLength = new GridLength(0.0);

        private static GridLengthConverter _converter = new GridLengthConverter();

        string _offLength = "0";
        public string OffValueString
        {
            get { return _offLength; }
            set
            {
                _offLength = value;
                // Parsing goes through GridLengthConverter, so values such as "Auto", "2*" or "40"
                // are accepted, and an invalid string throws at assignment.
                _offGridLength = (GridLength)_converter.ConvertFromString(_offLength);
            }
        }

        string _onLength = "0";
        public string OnValueString
        {
            get { return _onLength; }
            set
            {
                _onLength = value;
                _onGridLength = (GridLength)_converter.ConvertFromString(_onLength);
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true selects the on length; false, null or any non-bool value gives the
            // off length.
            if (value is true)
            {
                return _onGridLength;
            }

            return _offGridLength;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: converting back always throws.
            throw new NotSupportedException();
        }
    }
}
