/*
 * WPF value converter that shows an element when the bound boolean is false and collapses it when
 * the value is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Updater.UtilsClasses
{
    public class InverseBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a Visibility target is accepted; any other target type throws.
            if (targetType != typeof(Visibility))
                throw new InvalidOperationException("The target must be a boolean");

            // A null or non-boolean value makes this cast throw. ConvertBack is unsupported, so
            // the converter fits only one-way bindings.
            return !(bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

}
