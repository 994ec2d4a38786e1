// Stand-in for elnoTo's licence server, the outside SOAP service behind ConfigurationStatic.LicenseActivationURL.
// It serves the contract of stubs/LicenseActivation over plain HTTP (BasicHttpBinding) and refuses every
// activation, renewal and auto-renewal, always: it grants nothing and hands out no activation data.
//   mono LicenseServer.exe http://localhost:8731/LicenseActivation
using System;
using System.ServiceModel;
using System.Threading;
using elnoTo.Weldelin.LicenseActivation;

namespace LicenseServerStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RefusingLicenseService : LicenseActivationSoap
    {
        private int requests;

        /// <summary>How many requests this server has answered.</summary>
        public int Requests
        {
            get { return requests; }
        }

        public ActivationResult Activate(string licenseCode, string machineName, string machineMAC)
        {
            return Refuse("Activate", machineName);
        }

        public ActivationResult Refresh(string licenseCode, string machineName, string machineMAC)
        {
            return Refuse("Refresh", machineName);
        }

        public ActivationResult Deactivate(string licenseCode, string machineName, string machineMAC)
        {
            Interlocked.Increment(ref requests);
            Console.WriteLine("Deactivate from " + machineName + ": nothing was activated");
            return new ActivationResult { Granted = false, ActivationData = "", Message = "No activation to give back." };
        }

        public ActivationResult SetAutoRenew(string licenseCode, string machineName, string machineMAC, bool autoRenew)
        {
            return Refuse("SetAutoRenew", machineName);
        }

        public DateTime GetServerTime()
        {
            Interlocked.Increment(ref requests);
            return DateTime.UtcNow;
        }

        private ActivationResult Refuse(string operation, string machineName)
        {
            Interlocked.Increment(ref requests);
            Console.WriteLine(operation + " from " + machineName + ": refused");
            return new ActivationResult { Granted = false, ActivationData = "", Message = "This licence server grants no activation." };
        }
    }

    public static class LicenseServer
    {
        /// <summary>Opens the refusing licence service at the address (e.g. http://localhost:8731/LicenseActivation).</summary>
        public static ServiceHost Open(string address, RefusingLicenseService service)
        {
            var host = new ServiceHost(service, new Uri(address));
            host.AddServiceEndpoint(typeof(LicenseActivationSoap), new BasicHttpBinding(BasicHttpSecurityMode.None), "");
            host.Open();
            return host;
        }

        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ELNOTO_LICENSE_URL");
            if (string.IsNullOrEmpty(address))
            {
                Console.Error.WriteLine("usage: LicenseServer.exe <address>, e.g. http://localhost:8731/LicenseActivation");
                return 2;
            }
            ServiceHost host = Open(address, new RefusingLicenseService());
            Console.WriteLine("Licence server stand-in refusing every activation at " + address + "; Ctrl-C stops it");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Close();
            return 0;
        }
    }
}
