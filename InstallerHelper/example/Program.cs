using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;

namespace InstallerHelper.Example
{
    /// <summary>
    /// Does the installer's part: runs <see cref="CustomAction"/> on a folder as installutil would.
    /// Usage: InstallerExample.exe FOLDER [LocalMode=2]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // CustomAction joins TargetPath and the file names with no separator, so it must end with one.
            string target = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var parameters = args.Skip(1).Concat(new[] { "TargetPath=" + target }).ToArray();
            using (var action = new CustomAction { Context = new InstallContext(null, parameters) })
            {
                var state = new Hashtable();
                action.Install(state);
                Console.WriteLine("Installed in {0}", target);
                action.Uninstall(state);
                Console.WriteLine("Uninstalled");
            }
        }
    }
}
