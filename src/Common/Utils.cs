/*
 * Collects small host helpers: detecting administrator rights per platform, an admin check that
 * only logs, the current user and machine names, a free loopback port, the first non-loopback IPv4
 * address, directory creation, and DataContract serialisation to a UTF-8 string. The two
 * single-argument CheckAdmin overloads wrap the argument in an array and call the array form. The
 * enums after the class list run modes and exit codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace elnoTo.Common
{
    internal static class Utils
    {
        public struct CheckAdminResult
        {
            public bool AlreadyAdmin;
            public int RanAsAdminExitCode;

            public override string ToString()
            {
                return "AlreadyAdmin=" + AlreadyAdmin + ", RanAsAdminExitCode=" + RanAsAdminExitCode;
            }
        }

        /// <summary>True for root on Unix, for a member of Administrators on Windows.</summary>
        public static bool IsAdmin
        {
            get
            {
                // On Unix only the user name is compared with "root"; on other platforms the
                // Windows Administrators role decides.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return Environment.UserName == "root";
                }
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static CheckAdminResult CheckAdmin(string argument)
        {
            return CheckAdmin(new[] { argument }, false);
        }

        public static CheckAdminResult CheckAdmin(string argument, bool quiet)
        {
            return CheckAdmin(new[] { argument }, quiet);
        }

        /// <summary>A switch that changes the machine needs administrator rights: without them it ends with exit code 1.</summary>
        public static CheckAdminResult CheckAdmin(string[] arguments, bool quiet)
        {
            // RanAsAdminExitCode is 1 in both branches and nothing is relaunched, so a caller
            // should branch on AlreadyAdmin.
            var result = new CheckAdminResult { AlreadyAdmin = IsAdmin, RanAsAdminExitCode = 1 };
            if (!result.AlreadyAdmin)
            {
                Logger.LogVerbose("Administrator rights are needed for " + string.Join(" ", arguments) + ": run it again as root.");
            }
            return result;
        }

        public static string CurrentUser
        {
            get { return Environment.UserName; }
        }

        public static string CurrentMachineName
        {
            get { return Environment.MachineName; }
        }

        public static int GetRandomUnusedPort()
        {
            // Port 0 asks the OS for any free port on loopback. The listener stops at once, so the
            // port was free only at that moment, and another process can take it before the caller
            // binds.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>This machine's first IPv4 address other than loopback, else loopback.</summary>
        public static IPAddress GetLocalhostIP4Address()
        {
            // With several adapters, the order in which Dns returns addresses decides which one is
            // picked; with none suitable, the result is 127.0.0.1.
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) ?? IPAddress.Loopback;
        }

        public static DirectoryInfo CreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }

        public static string TestSerialise<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, value);
                // WriteObject to a stream writes UTF-8 XML by default, so decoding as UTF-8 yields
                // the XML text.
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }

    public enum elnoToRunMode
    {
        Normal,
        Service,
        Console,
        Foreground,
        WindowsApp,
        PopulateMediaDatabase
    }

    public enum ServiceRunMode
    {
        Normal,
        Console
    }

    public enum ExitCode
    {
        OK = 0
    }
}
