using System.Windows;
using System.Windows.Controls;

namespace Jalmebex.Views.Components {
	/// <summary>
	/// Button showing an icon together with a text.
	/// </summary>
	public partial class IconTextButton : Button {
		/// <summary>
		/// If the caller never sets text or icon, these defaults are what appear.
		/// </summary>
		public static DependencyProperty ButtonTextProperty = DependencyProperty.Register("ButtonText", typeof(string), typeof(IconTextButton), new PropertyMetadata("Place button text here"));
		public static DependencyProperty ButtonIconProperty = DependencyProperty.Register("ButtonIcon", typeof(string), typeof(IconTextButton), new PropertyMetadata("FloppyOutline"));

		/// <summary>
		/// Text of the button.
		/// </summary>
		public string ButtonText {
			get {
				return (string)GetValue(ButtonTextProperty);
			}
			set {
				SetValue(ButtonTextProperty, value);
			}
		}

		/// <summary>
		/// Icon of the button.
		/// </summary>
		public string ButtonIcon {
			get {
				return (string)GetValue(ButtonIconProperty);
			}
			set {
				SetValue(ButtonIconProperty, value);
			}
		}

		public IconTextButton() {
			InitializeComponent();
			// Bindings in the XAML resolve against this button's own properties. Any DataContext
			// the button would inherit from its parent is replaced here.
			DataContext = this;
		}
	}
}
