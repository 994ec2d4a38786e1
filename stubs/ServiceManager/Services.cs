// Stand-in for the Windows Service Control Manager (services.exe and its API), which Mono has no counterpart of.
// An installed service is a file <name>.service in the services folder (the environment variable ELNOTO_SERVICES,
// else /var/lib/elnoTo/services) with its name, account, start type and program. A started service runs under
// mono-service, whose lock file <name>.lock holds its process id; stopping it sends SIGTERM, as mono-service expects.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ServiceManager
{
    public class InstalledService
    {
        public string Name;
        public string Account;
        public string StartType;
        public string Program;
    }

    public static class Services
    {
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("ELNOTO_SERVICES");
                return string.IsNullOrEmpty(folder) ? "/var/lib/elnoTo/services" : folder;
            }
        }

        private static string ServiceFile(string name) { return Path.Combine(Folder, name + ".service"); }
        private static string LockFile(string name) { return Path.Combine(Folder, name + ".lock"); }

        public static void Install(InstalledService service)
        {
            if (Find(service.Name) != null)
                throw new InvalidOperationException("The service " + service.Name + " is already installed");
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(ServiceFile(service.Name), new[]
            {
                "Name=" + service.Name, "Account=" + service.Account, "StartType=" + service.StartType, "Program=" + service.Program
            });
        }

        /// <summary>
        /// Here a running service is stopped before its file is deleted, unlike Windows, where
        /// deleting a running service only marks it for deletion and it keeps running until it
        /// stops.
        /// </summary>
        public static void Uninstall(string name)
        {
            if (Find(name) == null)
                throw new InvalidOperationException("The service " + name + " is not installed");
            if (IsRunning(name))
                Stop(name);
            File.Delete(ServiceFile(name));
        }

        /// <summary>The installed service, or null.</summary>
        public static InstalledService Find(string name)
        {
            if (!File.Exists(ServiceFile(name)))
                return null;
            var values = File.ReadAllLines(ServiceFile(name)).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            return new InstalledService { Name = values["Name"], Account = values["Account"], StartType = values["StartType"], Program = values["Program"] };
        }

        public static bool IsRunning(string name)
        {
            int pid = ProcessId(name);
            if (pid == 0)
                return false;
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>The process id in the service's lock file, 0 when there is none.</summary>
        public static int ProcessId(string name)
        {
            int pid;
            try
            {
                return int.TryParse(File.ReadAllText(LockFile(name)).Trim(), out pid) ? pid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>Starts the service under mono-service and waits until it runs.</summary>
        public static void Start(string name)
        {
            InstalledService service = Find(name);
            if (service == null)
                throw new InvalidOperationException("The service " + name + " is not installed");
            if (IsRunning(name))
                throw new InvalidOperationException("The service " + name + " is already running");
            File.Delete(LockFile(name));
            var start = new ProcessStartInfo("mono-service", "-l:\"" + LockFile(name) + "\" -d:\"" + Path.GetDirectoryName(service.Program) + "\" \"" + service.Program + "\"")
            {
                UseShellExecute = false
            };
            using (Process monoService = Process.Start(start))
            {
                monoService.WaitForExit();
                if (monoService.ExitCode != 0)
                    throw new InvalidOperationException("mono-service could not start " + name + " (exit code " + monoService.ExitCode + ")");
            }
            DateTime giveUp = DateTime.Now.AddSeconds(30);
            while (!IsRunning(name))
            {
                if (DateTime.Now > giveUp)
                    throw new InvalidOperationException("The service " + name + " did not start");
                Thread.Sleep(200);
            }
        }

        /// <summary>Stops the service and waits until its process has ended.</summary>
        public static void Stop(string name)
        {
            int pid = ProcessId(name);
            if (!IsRunning(name))
                throw new InvalidOperationException("The service " + name + " is not running");
            using (Process kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }))
            {
                kill.WaitForExit();
            }
            try
            {
                Process.GetProcessById(pid).WaitForExit(60000);
            }
            catch (ArgumentException)
            {
            }
            File.Delete(LockFile(name));
        }
    }
}
