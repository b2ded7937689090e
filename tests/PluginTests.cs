using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renveren.Tests
{
    public class PluginTests
    {
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        static readonly string Plugin = typeof(ProjectInstaller).Assembly.Location;
        static readonly string Folder = Path.GetDirectoryName(Plugin);
        readonly string serviceDatabase = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static PluginTests()
        {
            // Mono's registry is kept in files: keep HKLM of the tests out of the system's.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public PluginTests()
        {
            Directory.CreateDirectory(serviceDatabase);
            // xUnit builds a new instance per test, so each test gets an empty service database.
            // The variable is process-wide, which is why parallel runs are disabled.
            Environment.SetEnvironmentVariable("SCM_STUB_DIR", serviceDatabase);
        }

        static string WatchDogStartup()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunKey))
                return key?.GetValue("KPIMatrix Agent") as string;
        }

        string ServiceRecord(string name)
        {
            string path = Path.Combine(serviceDatabase, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        // Runs the install job as the installer host does; answers whether the "Reboot required" box was shown (and closes it).
        static bool Install()
        {
            bool shown = false;
            // Started before Main because the box appears while Main is still running. It polls
            // every 50 ms, 200 times, so it gives up after about 10 s.
            var closer = new Thread(() =>
            {
                for (int i = 0; i < 200 && !shown; i++)
                {
                    Thread.Sleep(50);
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Reboot required");
                    if (box != null)
                    {
                        shown = true;
                        // The form belongs to the thread that showed it, so it is closed through
                        // Invoke.
                        box.Invoke(new Action(box.Close));
                    }
                }
            });
            closer.Start();
            Assert.Equal(0, InstallHost.Main(new[] { "install", Plugin }));
            // Joining makes shown final and keeps the thread from outliving this test.
            closer.Join();
            return shown;
        }

        [Fact]
        public void InstallStartsWatchDogAtLogonAndInstallsTheService()
        {
            Assert.True(Install());
            // The Run value is the quoted path, so a folder with spaces still starts.
            Assert.Equal("\"" + Path.Combine(Folder, "agent.exe") + "\"", WatchDogStartup());
            Assert.Equal("DisplayName=KPIMatrix Agent Service\nBinaryPath=" + Path.Combine(Folder, "agentservice.exe")
                + "\nServiceType=16\nStartType=2\nAccount=LocalSystem\nDescription=This service helps to update the KPIMatrix Agent regularly\n",
                ServiceRecord("KPIMatrix_Agent_Service"));
        }

        [Fact]
        public void UninstallRemovesWatchDogStartupAndService_AndPassesWhenNeitherIsThere()
        {
            Install();
            Assert.Equal(0, InstallHost.Main(new[] { "uninstall", Plugin }));
            Assert.Null(WatchDogStartup());
            Assert.Null(ServiceRecord("KPIMatrix_Agent_Service"));

            // Removing the whole key checks that uninstall also succeeds when the key itself is
            // missing, not only the value.
            Registry.LocalMachine.DeleteSubKeyTree(RunKey);
            Assert.Equal(0, InstallHost.Main(new[] { "uninstall", Plugin }));
        }

        [Fact]
        public void InstallServiceLeavesAnExistingServiceAsItIs()
        {
            ServiceControlManager.InstallService("first.exe", "First", "first service", "svc", "LocalSystem");
            // Installing under an existing name must keep the first record.
            ServiceControlManager.InstallService("second.exe", "Second", "second service", "svc", "LocalSystem");
            Assert.Equal("DisplayName=First\nBinaryPath=first.exe\nServiceType=16\nStartType=2\nAccount=LocalSystem\nDescription=first service\n",
                ServiceRecord("svc"));
        }

        [Fact]
        public void ServiceCallsAnswerWhetherTheyDidIt()
        {
            ServiceControlManager.InstallService("svc.exe", "Service", "service", "svc", "LocalSystem");
            Assert.True(ServiceControlManager.UninstallService("svc"));
            Assert.Null(ServiceRecord("svc"));
            // Calls on a service that is not there answer false instead of throwing.
            Assert.False(ServiceControlManager.UninstallService("svc"));
            Assert.False(ServiceControlManager.StartService("svc"));
            Assert.False(ServiceControlManager.StopService("svc"));
        }
    }
}
