/*
 * Wraps the Win32 service control manager API through P/Invoke to create, describe and delete a
 * Windows service, and uses ServiceController to start and stop it. Each operation opens the local
 * service control manager with only the access it needs, then acts on a service found by its
 * internal name. InstallService creates the service under the given account with an empty password
 * and then sets its description. UninstallService stops the service before opening it for
 * deletion. The helpers signal failure by returning false or by doing nothing, and their own code
 * raises no exception.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Renveren {
    public static class ServiceControlManager {
        #region Service win32 API calls
        /// <summary>
        /// SetLastError = true keeps the Win32 error code available to Marshal.GetLastWin32Error
        /// after a call returns a zero handle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateService", SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr hManagerHandle, string lpServiceName, string lpDisplayName, int dwDesiredAccess,
                                        int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName, string lpLoadOrderGroup,
                                        IntPtr lpdwTagId, string lpDependencies, string lpStartupUsername, string lpStartupPassword);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hManagerHandle, string lpServiceName, int dwDesiredAccess);

        /// <summary>
        /// This binds ChangeServiceConfig2 under a narrower name. At the description info level the
        /// data is a struct holding one string pointer, passed by ref from ServiceDescription.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        private static extern Int32 ChangeServiceDescription(IntPtr hServiceHandle, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref ServiceDescription lpInfoData);

        [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
        private static extern Int32 DeleteService(IntPtr hServiceHandle);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
        private static extern Int32 CloseServiceHandle(IntPtr hServiceHandle);

        /// <summary>
        /// Its layout mirrors the native struct's single string field, so the runtime marshals the
        /// text into the pointer the API reads.
        /// </summary>
        private struct ServiceDescription {
            public string lpDescription;

            public ServiceDescription(string serviceDescription) {
                lpDescription = serviceDescription;
            }
        }
        #endregion

        #region Helper methods
        public static void InstallService(string serviceExecutable, string serviceDisplayName
            , string serviceDescription, string serviceInternalName, string username) {

            IntPtr hManagerHandle;
            IntPtr hServiceHandle;
            ServiceDescription objServiceDescription;

            // Only the create-service right is requested from the manager, which is all
            // CreateService needs.
            hManagerHandle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
            if (hManagerHandle != System.IntPtr.Zero) {
                // A null load-order group and a zero tag pointer request neither. An empty
                // dependency list and an empty password are passed, so the service runs as the
                // given account, LocalSystem when called from the installer.
                hServiceHandle = CreateService(hManagerHandle, serviceInternalName, serviceDisplayName,
                                                SERVICE_ALL_ACCESS, SERVICE_TYPE, SERVICE_START_MODE,
                                                SERVICE_START_ERROR, serviceExecutable, null, System.IntPtr.Zero,
                                                string.Empty, username, string.Empty);

                // A zero handle means creation failed, for instance when a service with this
                // internal name already exists.
                if (hServiceHandle != System.IntPtr.Zero) {
                    objServiceDescription = new ServiceDescription(serviceDescription);
                    // The description needs a second call because CreateService takes no
                    // description; its return value is not checked, so a failure here does not
                    // undo the creation.
                    ChangeServiceDescription(hServiceHandle, SERVICE_MANAGE_DESCRIPTION, ref objServiceDescription);
                    return;
                } else{
                    if (hManagerHandle != System.IntPtr.Zero){
                        CloseServiceHandle(hManagerHandle);
                    }
                }
            }
        }

        /// <summary>
        /// ServiceController throws if the service is missing or already running, and the catch
        /// turns any such failure into false. Start only sends the request and does not wait for
        /// the Running state.
        /// </summary>
        public static bool StartService(string serviceInternalName) {
            try {
                var serviceController = new System.ServiceProcess.ServiceController(serviceInternalName);
                serviceController.Start();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// This mirrors StartService: Stop only sends the request, and any exception, such as for a
        /// missing or already stopped service, becomes false.
        /// </summary>
        public static bool StopService(string serviceInternalName) {
            try {
                var serviceController = new System.ServiceProcess.ServiceController(serviceInternalName);
                serviceController.Stop();
                return true;
            } catch {
                return false;
            }
        }

        public static bool UninstallService(string serviceInternalName) {
            IntPtr hManagerHandle;
            IntPtr hServiceHandle;

            // The service is stopped first because deleting a running service only marks it for
            // removal. The result is ignored so that a service already stopped still goes on to
            // deletion.
            StopService(serviceInternalName);
            // Connect access is enough to open an existing service; the delete right is asked for
            // on the service handle instead.
            hManagerHandle = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (hManagerHandle != System.IntPtr.Zero) {
                hServiceHandle = OpenService(hManagerHandle, serviceInternalName, SERVICE_OPEN_FOR_DELETE);
                if (hServiceHandle != System.IntPtr.Zero) {
                    // DeleteService returns nonzero on success; zero falls through to the false
                    // result below.
                    if (DeleteService(hServiceHandle) != 0)
                        return true;
                } else {
                    if (hManagerHandle != System.IntPtr.Zero) {
                        CloseServiceHandle(hManagerHandle);
                    }
                }
            }

            return false;
        }

        #endregion

        #region API Constants
        const int SERVICE_ALL_ACCESS = 0xF01FF;
        const int SC_MANAGER_CREATE_SERVICE = 0x0002;
        /// <summary>
        /// These three are passed to CreateService as service type, start type and error control.
        /// </summary>
        const int SERVICE_TYPE = 0x00000010;
        const int SERVICE_START_MODE = 0x00000002;
        const int SERVICE_START_ERROR = 0x00000001;
        const int SERVICE_CONFIG_BUFFER_SIZE = 4096;
        const int SC_MANAGER_CONNECT = 0x00000001;
        const int SERVICE_DOES_NOT_EXIST = 1060;

        /// <summary>
        /// This delete access right is requested on the service handle in UninstallService.
        /// </summary>
        const int SERVICE_OPEN_FOR_DELETE = 0x00010000;
        const int SERVICE_OPEN_FOR_QUERY = 0x00000001;

        const int SERVICE_MANAGE_DESCRIPTION = 0x00000001;
        const int SERVICE_OPEN_FOR_MODIFY = 0x00000002;
        #endregion
    }
}
