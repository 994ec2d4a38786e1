using System;
using System.ServiceProcess;

namespace elnoTo.Common.Install
{
    /// <summary>
    /// Installs, removes, starts and queries the elnoTo service (and other services of the machine) the way an
    /// installer does, through MyServiceInstaller. The service manager part comes with issue #13.
    /// </summary>
    internal static class ServiceController
    {
        public enum StartupState
        {
            NotInstalled,
            Auto,
            Manual,
            Disabled
        }

        /// <summary>The state of the elnoTo service.</summary>
        public static ServiceControllerStatus ServiceStatus
        {
            get { return GetServiceStatus(ConfigurationStatic.ServiceName); }
        }

        public static void Install(bool quiet)
        {
            throw new NotImplementedException("issue #13");
        }

        public static void Uninstall()
        {
            Uninstall(false);
        }

        public static void Uninstall(bool quiet)
        {
            throw new NotImplementedException("issue #13");
        }

        public static void StartService()
        {
            throw new NotImplementedException("issue #13");
        }

        public static bool RestartService(string serviceName)
        {
            throw new NotImplementedException("issue #13");
        }

        public static StartupState GetStartupState(string serviceName)
        {
            throw new NotImplementedException("issue #13");
        }

        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            throw new NotImplementedException("issue #13");
        }
    }
}
