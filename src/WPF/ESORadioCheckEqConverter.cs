using System;
using System.Globalization;
using System.Windows.Data;

namespace ESOTradeDesktop.WPF
{
    /// <summary>
    /// Checked when the bound value equals ConverterParameter; checking gives back the parameter,
    /// unchecking the default of the bound type (AutoStartMethod.None).
    /// </summary>
    public class ESORadioCheckEqConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true.Equals(value) ? parameter : Activator.CreateInstance(targetType);
        }
    }
}
