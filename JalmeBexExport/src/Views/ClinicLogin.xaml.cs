/*
 * Re-raises its OpenCloudLoginPage handler as a bubbling LoginClick routed event, so any ancestor
 * element can react to the login request.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalmebex.Views
{
    /// <summary>
    /// ClinicLogin.xaml 的交互逻辑
    /// </summary>
    public partial class ClinicLogin : UserControl
    {
        public static readonly RoutedEvent LoginClickEvent =
    EventManager.RegisterRoutedEvent("LoginClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ClinicLogin));

        public event RoutedEventHandler LoginClick
        {
            add { AddHandler(LoginClickEvent, value); }
            remove { RemoveHandler(LoginClickEvent, value); }
        }

        public ClinicLogin()
        {
            // Setting DataContext to itself before InitializeComponent lets XAML bindings resolve
            // against this control's own members.
            this.DataContext = this;
            InitializeComponent();
        }

        private void OpenCloudLoginPage(object sender, RoutedEventArgs e)
        {
            // The event source is set to this control as it is raised.
            RaiseEvent(new RoutedEventArgs(LoginClickEvent));
        }
    }
}
