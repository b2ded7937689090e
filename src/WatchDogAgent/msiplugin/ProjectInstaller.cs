/*
 * Once an install is committed, registers the watchdog executable under the machine-wide Run key,
 * then creates and starts the agent service from the install directory. After uninstall it removes
 * both again. The constructor attaches the two event handlers, and the overridden Install,
 * Rollback, Commit and Uninstall only call the base class, which raises those events. Both
 * handlers find the install folder through the "assemblypath" context parameter, so they rely on
 * the installer host supplying it.
 */
using System;
using System.Configuration.Install;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;


namespace Renveren
{
    /// <summary>
    /// Lets the installer host find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            // The work runs in Committed rather than Install, so registry and service changes
            // happen only after the whole transaction has succeeded and a rollback never has to
            // undo them.
            Committed += new InstallEventHandler(Installer_Committed);
            AfterUninstall += new InstallEventHandler(Installer_AfterUninstall);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }
        public override void Rollback(System.Collections.IDictionary savedState) { base.Rollback(savedState); }
        public override void Commit(System.Collections.IDictionary savedState) { base.Commit(savedState); }
        public override void Uninstall(System.Collections.IDictionary savedState) { base.Uninstall(savedState); }

        /// <summary>
        /// Create a registry key for starting the watchdog monitoring application on startup
        /// </summary>
        private void CreateWatchDogStartupKey()
        {
            // The key is opened writable (second argument true) because SetValue below needs write
            // access; OpenSubKey returns null when the key is absent, which the next step handles.
            RegistryKey pathKey = Registry.LocalMachine.OpenSubKey(WIN_STARTUP_REG_PATH, true);
            // The path is quoted so that a folder with spaces, such as C:\Program
            // Files\X\agent.exe, is read as one path when Windows runs it at logon.
            string watchDogPath = "\"" + Path.Combine(GetAssemblyDirectoryName(), KPI_MATRIX_AGENT_WATCHDOG_EXECUTABLE) + "\"";

            if (pathKey == null)
                pathKey = Registry.LocalMachine.CreateSubKey(WIN_STARTUP_REG_PATH);

            // This overwrites any existing value of the same name, so a reinstall still leaves a
            // single entry.
            pathKey.SetValue(KPI_MATRIX_AGENT_REGISTRY_ENTRY_NAME, watchDogPath, RegistryValueKind.String);
        }

        /// <summary>
        /// Get the base path of the installed package
        /// </summary>
        private string GetAssemblyDirectoryName(){
            // The installer host sets this to the full path of the installing assembly, and the
            // executables are expected in that folder.
            string path = Context.Parameters["assemblypath"];
            if (!string.IsNullOrEmpty(path)){
                return Path.GetDirectoryName(path.Trim());
            }

            // When the parameter is missing, Path.Combine then yields only the bare file name.
            return string.Empty;
        }

        /// <summary>
        /// After uninstall, cleanup service and registry entries
        /// </summary>
        private void Installer_AfterUninstall(object sender, InstallEventArgs e)
        {
            RegistryKey pathKey = Registry.LocalMachine.OpenSubKey(WIN_STARTUP_REG_PATH, true);

            if (pathKey != null)
                pathKey.DeleteValue(KPI_MATRIX_AGENT_REGISTRY_ENTRY_NAME, false);

            // UninstallService stops the service before deleting it; its bool result is ignored
            // here.
            ServiceControlManager.UninstallService(KPI_MATRIX_AGENT_SERVICE_INTERNAL_NAME);
        }

        /// <summary>
        /// After installation, create registry entry to start watchdog process on startup, create watchdog service and start it
        /// </summary>
        private void Installer_Committed(object sender, InstallEventArgs e)
        {
            CreateWatchDogStartupKey();
            ServiceControlManager.InstallService(Path.Combine(GetAssemblyDirectoryName(),
                KPI_MATRIX_AGENT_SERVICE_EXECUTABLE), KPI_MATRIX_AGENT_SERVICE_DISPLAY_NAME,
                KPI_MATRIX_AGENT_SERVICE_DESCRIPTION, KPI_MATRIX_AGENT_SERVICE_INTERNAL_NAME, KPI_MATRIX_AGENT_SERVICE_RUNAS_USERNAME);
            // The result is ignored, so a failed start leaves the installation in place.
            ServiceControlManager.StartService(KPI_MATRIX_AGENT_SERVICE_INTERNAL_NAME);

            MessageBox.Show("Please restart Windows to complete the installation", "Reboot required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private const string KPI_MATRIX_AGENT_SERVICE_EXECUTABLE = "agentservice.exe";
        private const string KPI_MATRIX_AGENT_WATCHDOG_EXECUTABLE = "agent.exe";
        /// <summary>
        /// The same name is used to write the Run value and to delete it, so the two handlers stay
        /// in step.
        /// </summary>
        private const string KPI_MATRIX_AGENT_REGISTRY_ENTRY_NAME = "KPIMatrix Agent";
        private const string KPI_MATRIX_AGENT_SERVICE_DESCRIPTION = "This service helps to update the KPIMatrix Agent regularly";
        private const string KPI_MATRIX_AGENT_SERVICE_RUNAS_USERNAME = "LocalSystem";
        private const string KPI_MATRIX_AGENT_SERVICE_DISPLAY_NAME = "KPIMatrix Agent Service";
        /// <summary>
        /// This internal name identifies the service for installing, starting, stopping and
        /// uninstalling.
        /// </summary>
        private const string KPI_MATRIX_AGENT_SERVICE_INTERNAL_NAME = "KPIMatrix_Agent_Service";
        private const string WIN_STARTUP_REG_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    }
}
