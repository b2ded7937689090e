// Stand-in for Windows Installer, the host that loads the plug-in: it creates each public Installer
// marked [RunInstaller(true)] in the given assembly, with "assemblypath" in its install context, and
// runs Install and Commit, or Uninstall, raising Committed or AfterUninstall as the .NET Framework
// base does (Mono's Installer raises no events).
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace Renveren
{
    public static class InstallHost
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("usage: InstallHost install|uninstall <path to msiplugin.dll>");
                return 1;
            }
            string assemblyPath = Path.GetFullPath(args[1]);
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
            {
                var runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller)
                    continue;

                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                installer.Context.Parameters["assemblypath"] = assemblyPath;
                var state = new Hashtable();
                if (args[0] == "install")
                {
                    // A throwing Install ends the run with no Rollback, unlike Windows Installer,
                    // which rolls back a failed install.
                    installer.Install(state);
                    installer.Commit(state);
                    Raise(installer, "OnCommitted", state);
                }
                else
                {
                    installer.Uninstall(state);
                    Raise(installer, "OnAfterUninstall", state);
                }
            }
            return 0;
        }

        private static void Raise(Installer installer, string method, IDictionary state)
        {
            typeof(Installer).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
        }
    }
}
