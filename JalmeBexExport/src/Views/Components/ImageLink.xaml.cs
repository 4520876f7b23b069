using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalmebex.Views.Components {
	/// <summary>
	/// Link consisting of an image and a text.
	/// </summary>
	public partial class ImageLink : UserControl {
		/// <summary>
		/// There is no change callback, so assigning a new command only updates the stored value.
		/// </summary>
		public static readonly DependencyProperty LinkClickProperty = DependencyProperty.Register("LinkClick", typeof(ICommand), typeof(ImageLink), new UIPropertyMetadata((PropertyChangedCallback)null));
		public static DependencyProperty ReverseOrderProperty = DependencyProperty.Register("ReverseOrder", typeof(bool), typeof(ImageLink), new PropertyMetadata(false));
		public static DependencyProperty NoUnderlineProperty = DependencyProperty.Register("NoUnderline", typeof(bool), typeof(ImageLink), new PropertyMetadata(false));
		/// <summary>
		/// Image and text have no default values, so both stay null until they are set.
		/// </summary>
		public static DependencyProperty LinkImageProperty = DependencyProperty.Register("LinkImage", typeof(string), typeof(ImageLink));
		public static DependencyProperty LinkTextProperty = DependencyProperty.Register("LinkText", typeof(string), typeof(ImageLink));

		/// <summary>
		/// Command executed when the link is clicked.
		/// </summary>
		public ICommand LinkClick {
			get {
				return (ICommand)GetValue(LinkClickProperty);
			}
			set {
				SetValue(LinkClickProperty, value);
			}
		}

		/// <summary>
		/// Show the text before the image.
		/// </summary>
		public bool ReverseOrder {
			get {
				return (bool)GetValue(ReverseOrderProperty);
			}
			set {
				SetValue(ReverseOrderProperty, value);
			}
		}

		/// <summary>
		/// Do not underline the text.
		/// </summary>
		public bool NoUnderline {
			get {
				return (bool)GetValue(NoUnderlineProperty);
			}
			set {
				SetValue(NoUnderlineProperty, value);
			}
		}

		/// <summary>
		/// Image of the link.
		/// </summary>
		public string LinkImage {
			get {
				return (string)GetValue(LinkImageProperty);
			}
			set {
				SetValue(LinkImageProperty, value);
			}
		}

		/// <summary>
		/// Text of the link.
		/// </summary>
		public string LinkText {
			get {
				return (string)GetValue(LinkTextProperty);
			}
			set {
				SetValue(LinkTextProperty, value);
			}
		}

		public ImageLink() {
			InitializeComponent();
		}
	}
}
