using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// Visible for a non-empty string, Collapsed otherwise (App.xaml resource, used by the
    /// template TextBoxNoUndo builds).
    /// </summary>
    public class StringNotEmptyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
