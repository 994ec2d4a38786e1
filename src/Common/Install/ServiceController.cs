using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using ServiceManager;

namespace elnoTo.Common.Install
{
    /// <summary>
    /// Installs, removes, starts and queries the elnoTo service (and other services of the machine) the way an
    /// installer does, through MyServiceInstaller. Mono has no service manager: the services are kept by the
    /// stand-in stubs/ServiceManager, which runs them with mono-service.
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
            // Mono's Installer.Install does not raise its events: the installer's steps are run here, and an error in
            // BeforeInstall comes out wrapped twice, as from Installer.Install inside ManagedInstallerClass.InstallHelper
            MyServiceInstaller installer = new MyServiceInstaller();
            try
            {
                // OnBeforeInstall is protected on Installer, so it is invoked by reflection with
                // an empty saved state. Invoke wraps what the method throws in
                // TargetInvocationException.
                typeof(Installer).GetMethod("OnBeforeInstall", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { new Hashtable() });
            }
            catch (TargetInvocationException ex)
            {
                // ex.InnerException is the exception BeforeInstall threw.
                throw new InvalidOperationException("Installation failed", new InvalidOperationException("Exception occurred in BeforeInstall of " + installer.GetType().FullName, ex.InnerException));
            }
            // First() throws when MyServiceInstaller holds no ServiceInstaller or no
            // ServiceProcessInstaller.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().First();
            ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().First();
            // For a User account the user name is stored; otherwise the account's enum name, e.g.
            // "LocalSystem". StartType is stored as the enum name that GetStartupState compares
            // with.
            Services.Install(new InstalledService
            {
                Name = service.ServiceName,
                Account = process.Account == ServiceAccount.User ? process.Username : process.Account.ToString(),
                StartType = service.StartType.ToString(),
                Program = Checks.elnoToServiceInstallLocation
            });
            Logger.LogVerbose("Service " + service.ServiceName + " installed");
        }

        public static void Uninstall()
        {
            Uninstall(false);
        }

        /// <summary>
        /// When quiet, a failure is only logged. Otherwise it is rethrown with its stack kept.
        /// </summary>
        public static void Uninstall(bool quiet)
        {
            try
            {
                Services.Uninstall(ConfigurationStatic.ServiceName);
                Logger.LogVerbose("Service " + ConfigurationStatic.ServiceName + " removed");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Exception while removing the service: " + ex.Message);
                if (!quiet) throw;
            }
        }

        public static void StartService()
        {
            Services.Start(ConfigurationStatic.ServiceName);
        }

        public static bool RestartService(string serviceName)
        {
            try
            {
                // Stops only a running service, so a stopped one is simply started. Any failure
                // gives false instead of throwing.
                if (Services.IsRunning(serviceName)) Services.Stop(serviceName);
                Services.Start(serviceName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Exception while restarting " + serviceName + ": " + ex.Message);
                return false;
            }
        }

        public static StartupState GetStartupState(string serviceName)
        {
            InstalledService service = Services.Find(serviceName);
            if (service == null) return StartupState.NotInstalled;
            // Any StartType other than Automatic or Disabled counts as Manual.
            if (service.StartType == ServiceStartMode.Automatic.ToString()) return StartupState.Auto;
            if (service.StartType == ServiceStartMode.Disabled.ToString()) return StartupState.Disabled;
            return StartupState.Manual;
        }

        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Only Running or Stopped is ever returned, never a pending state.
            return Services.IsRunning(serviceName) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// The processes running the program name.exe: Mono names every program it runs after itself (mono-sgen), so
        /// the program is looked for in the command lines.
        /// </summary>
        public static Process[] GetProcessesByName(string name)
        {
            return Process.GetProcesses().Where(process =>
            {
                try
                {
                    // cmdline holds the arguments separated by NUL. Each argument's file name is
                    // compared exactly and case-sensitively, so "mono /opt/x/name.exe" matches.
                    // Processes that exit or cannot be read count as no match.
                    return File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0').Any(argument => Path.GetFileName(argument) == name + ".exe");
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToArray();
        }

        /// <summary>
        /// Whether the process is the elnoTo service. Under Mono every process reports session 0, the service's session
        /// on Windows: the service is the process the service manager started.
        /// </summary>
        public static bool IsService(Process process)
        {
            // IsRunning is checked first, so ProcessId is asked only for a running service.
            return Services.IsRunning(ConfigurationStatic.ServiceName) && process.Id == Services.ProcessId(ConfigurationStatic.ServiceName);
        }
    }
}
