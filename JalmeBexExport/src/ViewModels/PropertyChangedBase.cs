using System.ComponentModel;

namespace Jalmebex.ViewModels {
	/// <summary>
	/// Base of the view models: announces changed properties by name.
	/// </summary>
	public abstract class PropertyChangedBase : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
