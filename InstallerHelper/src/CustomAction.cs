using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Linq;
using System.Xml;


namespace InstallerHelper
{
    /// <summary>
    /// Provides the functionality to execute necessary scripts before and after installer.
    /// </summary>
    [RunInstaller(true)]
    public class CustomAction : Installer
    {
        private System.ComponentModel.IContainer components;

        public CustomAction()
        {
            // This call is required by the Designer.
            InitializeComponent();
            // Both hooks stop the background process before the installer changes any files.
            BeforeInstall += Installer_Before;
            BeforeUninstall += Uninstaller_Before;
        }

        private void Installer_Before(object sender, InstallEventArgs e)
        {
            StopBackgroundProcess();
        }

        private void Uninstaller_Before(object sender, InstallEventArgs e)
        {
            StopBackgroundProcess();
        }

        public override void Install(IDictionary savedState)
        {
            //Call the Installer.Install method.
            base.Install(savedState);

            // Any failure here, such as a missing config file or malformed XML, is written to the
            // install log, and the installation continues without these changes.
            try
            {
                //Read the 'LocalMode' custom parameter from the Setup command line.
                //For example, use /LocalMode=2 online installation, no use for not specifying this param.
                if (Context.Parameters["LocalMode"] == "2")
                {
                    // TargetPath is joined with no separator, so it must end with one: "C:\App\"
                    // gives "C:\App\jalmeBex EXPORT.exe.config".
                    string path = String.Format("{0}jalmeBex EXPORT.exe.config", Context.Parameters["TargetPath"]);
                    var xDoc = new XmlDocument();
                    xDoc.Load(path);
                    var navigator = xDoc.CreateNavigator();
                    // Every matching LocalMode value is set. If none match, the file is saved
                    // unchanged.
                    var nodes = navigator.Select("/configuration/userSettings/Jalmebex.Properties.jalmeBexLink/setting[@name='LocalMode']/value");

                    foreach (System.Xml.XPath.XPathNavigator node in nodes)
                    {
                        node.SetValue("True");
                    }
                    xDoc.Save(path);
                }

                string[] files = new string[] { "icareusb14.cat" };
                // The same separator rule applies: "C:\App\" gives "C:\App\driver".
                string dirPath = String.Format("{0}driver", Context.Parameters["TargetPath"]);
                if (System.IO.Directory.Exists(dirPath))
                {
                    string[] allFiles = System.IO.Directory.GetFiles(dirPath);
                    foreach (var item in allFiles)
                    {
                        // This is a substring test on the full path from GetFiles, so any file in
                        // the folder whose path contains the name is deleted. Subfolders are not
                        // searched.
                        if (files.Any(item.Contains))
                        {
                            System.IO.File.Delete(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Context.LogMessage(e.Message);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            CleanRegistry();
        }

        private void StopBackgroundProcess()
        {
            // The name is given without ".exe". When nothing is running, the array is empty.
            var processes = System.Diagnostics.Process.GetProcessesByName("jalmeBex Export Background");
            if (processes.Length != 0)
            {
                foreach (var item in processes)
                {
                    try
                    {
                        item.Kill();
                    }
                    catch (Exception) { }
                }
            }
        }

        private void CleanRegistry()
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key != null)
                {
                    try
                    {
                        key.DeleteValue("JalmebexExportBackground", false);
                        key.DeleteValue("JalmebexEXPORT", true);
                    }
                    catch (Exception) { }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
