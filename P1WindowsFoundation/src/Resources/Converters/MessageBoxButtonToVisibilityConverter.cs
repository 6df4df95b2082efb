/*
 * Shows an element only when the bound MessageBoxButton value equals the button set named by the
 * converter parameter. For example, value OKCancel with parameter "OKCancel" gives Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace P1WindowsFoundation.Resources.Converters
{
    public class MessageBoxButtonToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
           CultureInfo culture)
        {
            // The cast throws if value is null or not a MessageBoxButton, and a null parameter
            // throws on ToString.
            var buttons = (MessageBoxButton)value;
            var param = parameter.ToString();

            if ((buttons == MessageBoxButton.OK) && param == "OK")
                return Visibility.Visible;
            if ((buttons == MessageBoxButton.OKCancel) && param == "OKCancel")
                return Visibility.Visible;
            if ((buttons == MessageBoxButton.YesNo) && param == "YesNo")
                return Visibility.Visible;
            if ((buttons == MessageBoxButton.YesNoCancel) && param == "YesNoCancel")
                return Visibility.Visible;

            // Any mismatch collapses the element; for example, value YesNo with parameter "OK"
            // gives Collapsed.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // One-way only: converting back always throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
