using System;
using System.Globalization;
using System.Windows.Data;

namespace Jalmebex.Domain
{
    /// <summary>
    /// A device model to the label the program shows: TA031 is IC200, TA023 is HOME2, None is
    /// empty and the other models keep their names.
    /// </summary>
    public class DeviceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DeviceType))
                return "";
            switch ((DeviceType)value)
            {
                case DeviceType.None:
                    return "";
                case DeviceType.TA031:
                    return "IC200";
                case DeviceType.TA023:
                    return "HOME2";
                default:
                    return value.ToString();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
