using System.ComponentModel;
using System.Windows;

namespace Jalmebex.Views
{
    public partial class MeasurementsTable
    {
        public static readonly DependencyProperty MeasurementsProperty = DependencyProperty.Register("Measurements", typeof(System.Collections.ObjectModel.ObservableCollection<Measurement>), typeof(MeasurementsTable));
        public System.Collections.ObjectModel.ObservableCollection<Measurement> Measurements
        {
            get => (System.Collections.ObjectModel.ObservableCollection<Measurement>)GetValue(MeasurementsProperty);
            set => SetValue(MeasurementsProperty, value);
        }
        /// <summary>
        /// Both row templates bind this control-level value rather than a per-item one, so every
        /// row shows the same device label. The converter receives None until this is set.
        /// </summary>
        public static readonly DependencyProperty DeviceTypeProperty = DependencyProperty.Register("DeviceType", typeof(Jalmebex.Domain.DeviceType), typeof(MeasurementsTable), new PropertyMetadata(Jalmebex.Domain.DeviceType.None));
        public Jalmebex.Domain.DeviceType DeviceType
        {
            get => (Jalmebex.Domain.DeviceType)GetValue(DeviceTypeProperty);
            set => SetValue(DeviceTypeProperty, value);
        }

        public MeasurementsTable()
        {
            InitializeComponent();
            // In the designer the constructor stops here, before DataContext is set.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            DataContext = this;
        }

    }
}
