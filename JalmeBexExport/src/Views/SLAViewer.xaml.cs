/*
 * When the window is created, it reads a license agreement RTF packed into the application and
 * fills the window's rich text box with it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Jalmebex.Views
{
    /// <summary>
    /// Interaction logic for SLAViewer.xaml
    /// </summary>
    public partial class SLAViewer : Window
    {
        public SLAViewer()
        {
            InitializeComponent();
            // The range covers the whole document, so loading into it replaces any existing
            // content.
            var tr = new TextRange(SLAViewBox.Document.ContentStart, SLAViewBox.Document.ContentEnd);

            Stream fileStream = Application.GetResourceStream(new Uri(@"pack://application:,,,/Jalmebex_EXPORT_Software_License_Agreement.rtf")).Stream;
            tr.Load(fileStream, System.Windows.DataFormats.Rtf);
            // The resource stream is closed once the text has been loaded.
            fileStream.Close();
        }
    }
}
