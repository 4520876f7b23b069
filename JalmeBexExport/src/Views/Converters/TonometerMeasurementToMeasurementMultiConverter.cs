using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using Jalmebex.Domain;

namespace Jalmebex.Views.Converters
{
    /// <summary>
    /// The measurements (values[0], a list of TonometerMeasurement) and the device model (values[1])
    /// to the table's rows, one per measurement in the list's order.
    /// </summary>
    public class TonometerMeasurementToMeasurementMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var rows = new ObservableCollection<Measurement>();
            var measurements = values[0] as IEnumerable<TonometerMeasurement>;
            if (measurements == null)
                return rows;
            string device = (string)new DeviceConverter().Convert(values[1], typeof(string), parameter, culture);
            foreach (TonometerMeasurement measurement in measurements)
                rows.Add(new Measurement(measurement, device));
            return rows;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
