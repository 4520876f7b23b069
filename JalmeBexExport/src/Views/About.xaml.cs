/*
 * Builds the text of the About window from the running executable. The constructor reads name,
 * version and vendor data from the entry assembly and its file version resource into private
 * properties. It then makes the window its own DataContext, so the XAML binds to the public
 * read-only properties. Those properties join the cached values with localized labels from a
 * lazily created ResourceManager, looked up in the static Culture. The click handlers copy the
 * device serial text to the clipboard, show the license agreement as a modal dialog, or open a
 * hyperlink target through the shell.
 */
using Jalmebex.AppLogic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Resources;
using System.Reflection;
using System.Windows.Navigation;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using Jalmebex.Connections;

namespace Jalmebex.Views
{
    /// <summary>
    /// Objet representant la fenêtre "À propos" de l'application.
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// The constructor fills these once and nothing here writes them again. ProductName and
        /// WindowTitle read _AssemblyName, ProductVersion reads _ProductVersion, and ProductOwner
        /// reads _CompanyName.
        /// </summary>
        private string _AssemblyVersion { get; set; }
        private string _AssemblyName { get; set; }
        private string _AssemblyFullName { get; set; }
        private string _FileVersion { get; set; }
        private string _ProductVersion { get; set; }
        private string _LegalCopyright { get; set; }
        private string _FileDescription { get; set; }
        private string _CompanyName { get; set; }
        private int _FileMajorPart { get; set; }
        public ApplicationLogic ApplicationLogic { get; internal set; }

        /// <summary>
        /// Culture utilisée
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Retourne le gestionnaire utilisé
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first access from the LocalizedResources table
                // embedded in this window's assembly, and that same instance serves every later
                // label lookup.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager("Jalmebex.Res.LocalizedResources", typeof(About).Assembly);
                }
                return resourceMan;
            }
        }

        private static ResourceManager resourceMan;

        private SLAViewer SLA;

        /// <summary>
        /// Initialise une nouvelle instance de la classe <see cref="About"/>.
        /// </summary>
        public About(ApplicationLogic applicationLogic)
        {
            ApplicationLogic = applicationLogic;
            InitializeComponent();

            // Every value comes from the entry assembly, which is the executable that started the
            // process and not necessarily the assembly defining this window. The version-resource
            // fields are read from that executable's file on disk at its Location.
            _AssemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            _AssemblyName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            _AssemblyFullName = System.Reflection.Assembly.GetEntryAssembly().GetName().FullName;
            _FileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).FileVersion;
            _ProductVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion;
            _LegalCopyright = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).LegalCopyright;
            _FileDescription = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).FileDescription;
            _CompanyName = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).CompanyName;
            _FileMajorPart = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).FileMajorPart;
            // The window is its own binding source. Its properties raise no change notifications,
            // so the fields they read must already be filled at this point.
            this.DataContext = this;
        }

        /// <summary>
        /// Obtient le nom du produit.
        /// </summary>
        public string ProductName
        {
            get
            {
                return _AssemblyName;
            }
        }

        /// <summary>
        /// Obtient la version du produit.
        /// </summary>
        public string ProductVersion
        {
            get
            {
                string[] versionParts = _ProductVersion.Split('.');
                string tmpProductVersion = string.Join(".", versionParts.Take(3));
                return ResourceManager.GetString("productVersion", Culture) + " " + tmpProductVersion;
            }
        }

        /// <summary>
        /// Obtient l'UDI du produit.
        /// </summary>
        public string ProductUdi
        {
            get
            {
                // The identifier after the localized label is a fixed literal and is not built
                // from the version fields read in the constructor.
                return ResourceManager.GetString("productUdi", Culture) + " (01)06430033850978(10)2.1.0";
            }
        }

        /// <summary>
        /// Obtient la copyright du produit.
        /// </summary>
        public string ProductCopyright
        {
            get
            {
                return ResourceManager.GetString("productCopyright", Culture);
            }
        }

        /// <summary>
        /// Obtient le propriétaire du produit.
        /// </summary>
        public string ProductOwner
        {
            get
            {
                return _CompanyName;
            }
        }

        /// <summary>
        /// Obtient le titre de la fenêtre "À propos de".
        /// </summary>
        public string WindowTitle
        {
            get
            {
                // The localized title and the assembly name are joined with one space, so a label
                // "About" and an assembly name App give "About App".
                return ResourceManager.GetString("aboutTitle", Culture) + " " + _AssemblyName;
            }
        }

        private void CopyInfo(object sender, RoutedEventArgs e)
        {
            // DeviceSerial is a named element in the XAML, and its current Text is what goes to
            // the clipboard.
            Clipboard.SetText(DeviceSerial.Text);
        }

        private void ViewSoftwareLicenseAgreement(object sender, RoutedEventArgs e)
        {
            // An existing viewer is reused only while it is still loaded. Once a closed dialog has
            // unloaded, a new SLAViewer is created, because a WPF window cannot be shown again
            // after it has closed.
            if (SLA == null || !SLA.IsLoaded)
                SLA = new SLAViewer();
            SLA.ShowDialog();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passing the absolute URI as the file to start asks the shell to open it with its
            // default handler. Marking the event handled stops further processing of the
            // navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

    }
}
