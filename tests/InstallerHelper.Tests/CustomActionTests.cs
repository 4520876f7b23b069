/*
 * Tests an installer custom action against a fresh temporary folder passed as TargetPath. The
 * folder has a driver subfolder. Each test builds an InstallContext from name=value parameters,
 * runs Install or Uninstall and then checks files or registry values. xUnit makes a new instance
 * for each test, so the constructor and Dispose give every test its own folder and delete it
 * afterwards. The registry test works on the real Run key of the current user.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace InstallerHelper.Tests
{
    public class CustomActionTests : IDisposable
    {
        private const string Config = "jalmeBex EXPORT.exe.config";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Two LocalMode settings sit inside the jalmeBexLink section and one under Other, so the
        /// test can show that only the section's values change: the expected result is True, en-US,
        /// True, False.
        /// </summary>
        private const string Xml = "<configuration><userSettings><Jalmebex.Properties.jalmeBexLink>"
            + "<setting name=\"LocalMode\"><value>False</value></setting><setting name=\"Culture\"><value>en-US</value></setting>"
            + "<setting name=\"LocalMode\"><value>False</value></setting></Jalmebex.Properties.jalmeBexLink>"
            + "<Other><setting name=\"LocalMode\"><value>False</value></setting></Other></userSettings></configuration>";
        /// <summary>
        /// The trailing separator lets every path below be built by plain concatenation, such as
        /// _dir + "driver/".
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;

        public CustomActionTests() { Directory.CreateDirectory(_dir + "driver"); }

        public void Dispose() { Directory.Delete(_dir, true); }

        // As the example and the installer do: parameters without '/', TargetPath ending with a separator.
        private CustomAction Action(params string[] parameters)
        {
            return new CustomAction { Context = new InstallContext(null, parameters.Concat(new[] { "TargetPath=" + _dir }).ToArray()) };
        }

        [Theory]
        [InlineData("LocalMode=2", true)]
        [InlineData("LocalMode=1", false)]
        [InlineData("Other=2", false)]
        public void LocalModeTwoSetsEveryLocalModeValueAndKeepsTheRest(string parameter, bool set)
        {
            File.WriteAllText(_dir + Config, Xml);
            Action(parameter).Install(new Hashtable());
            // For LocalMode=1 and for an unrelated parameter, the action must leave the file text
            // exactly as written.
            if (!set)
            {
                Assert.Equal(Xml, File.ReadAllText(_dir + Config));
                return;
            }
            var doc = new XmlDocument();
            doc.Load(_dir + Config);
            Assert.Equal(new[] { "True", "en-US", "True", "False" }, doc.SelectNodes("//value").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void InstallDeletesOnlyTheOldCatalogFromTheDriverFolder()
        {
            Directory.CreateDirectory(_dir + "driver/sub");
            // Only the top-level icareusb14.cat is expected to go; the .inf, the newer catalog and
            // the copy in sub are kept.
            foreach (var name in new[] { "icareusb14.cat", "icareusb14.inf", "icareusb15.cat", "sub/icareusb14.cat" })
                File.WriteAllText(_dir + "driver/" + name, "");
            Action().Install(new Hashtable());
            Assert.Equal(new[] { "icareusb14.inf", "icareusb15.cat" }, Directory.GetFiles(_dir + "driver").Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(_dir + "driver/sub/icareusb14.cat"));
        }

        [Fact]
        public void MissingConfigLeavesTheInstallGoingOn()
        {
            // With no config file, Install must neither throw nor create one.
            Assert.Null(Record.Exception(() => Action("LocalMode=2").Install(new Hashtable())));
            Assert.False(File.Exists(_dir + Config));
        }

        [Fact]
        public void UninstallRemovesTheRunEntries()
        {
            // CreateSubKey opens the key, or creates it if absent, so the test can seed both
            // values before uninstalling.
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("JalmebexExportBackground", "background");
                run.SetValue("JalmebexEXPORT", "export");
            }
            Action().Uninstall(new Hashtable());
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Empty(run.GetValueNames().Intersect(new[] { "JalmebexExportBackground", "JalmebexEXPORT" }));
        }
    }
}
