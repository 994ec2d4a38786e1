// Stand-in for the StreamMyiTunes web service, the outside SOAP service (document/literal, http://tempuri.org/) behind
// ConfigurationStatic.StreamMyiTunesURL that elnoTo's StreamingAgent reports the server's status to. It serves only the
// operation elnoTo calls, UpdateStatus, over plain HTTP (BasicHttpBinding). It keeps the pairings it is given (server
// guid -> pairing key, as Pair would hand them out) and the last status each paired server reported: an unknown guid is
// WrongGUID, a pairing key other than the kept one is WrongPairingKey, else the report is kept and answered Success.
//   mono StreamMyiTunesServer.exe http://127.0.0.1:8734/StreamMyiTunes <guid>=<pairingKey> ...
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;

namespace StreamMyiTunesStandIn
{
    [DataContract(Name = "FailureCode", Namespace = "http://tempuri.org/")]
    public enum FailureCode
    {
        [EnumMember] Success = 0,
        [EnumMember] WrongPairingKey = 1,
        [EnumMember] WrongGUID = 2,
        [EnumMember] Unknown = 3,
    }

    [DataContract(Name = "Status", Namespace = "http://tempuri.org/")]
    public enum Status
    {
        [EnumMember] Running = 0,
        [EnumMember] ShuttingDown = 1,
    }

    [MessageContract(IsWrapped = false)]
    public class UpdateStatusRequest
    {
        [MessageBodyMember(Name = "UpdateStatus", Namespace = "http://tempuri.org/", Order = 0)]
        public UpdateStatusRequestBody Body;
    }

    [DataContract(Namespace = "http://tempuri.org/")]
    public class UpdateStatusRequestBody
    {
        [DataMember(EmitDefaultValue = false, Order = 0)] public string guid;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string name;
        [DataMember(EmitDefaultValue = false, Order = 2)] public string pairingKey;
        [DataMember(EmitDefaultValue = false, Order = 3)] public string serial;
        [DataMember(Order = 4)] public Status status;
        [DataMember(EmitDefaultValue = false, Order = 5)] public string publicIP;
        [DataMember(Order = 6)] public int publicPort;
        [DataMember(EmitDefaultValue = false, Order = 7)] public string privateIP;
        [DataMember(Order = 8)] public int privatePort;
        [DataMember(EmitDefaultValue = false, Order = 9)] public string protocol;
        [DataMember(EmitDefaultValue = false, Order = 10)] public string version;
        [DataMember(Order = 11)] public bool connectionTest;
    }

    [MessageContract(IsWrapped = false)]
    public class UpdateStatusResponse
    {
        [MessageBodyMember(Name = "UpdateStatusResponse", Namespace = "http://tempuri.org/", Order = 0)]
        public UpdateStatusResponseBody Body;
    }

    [DataContract(Namespace = "http://tempuri.org/")]
    public class UpdateStatusResponseBody
    {
        [DataMember(Order = 0)] public FailureCode UpdateStatusResult;
    }

    [ServiceContract(Namespace = "http://tempuri.org/")]
    public interface elnoToInterfaceSoap
    {
        [OperationContract(Action = "http://tempuri.org/UpdateStatus", ReplyAction = "http://tempuri.org/UpdateStatusResponse")]
        UpdateStatusResponse UpdateStatus(UpdateStatusRequest request);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StreamMyiTunesService : elnoToInterfaceSoap
    {
        private readonly Dictionary<string, string> pairings = new Dictionary<string, string>();
        private readonly Dictionary<string, UpdateStatusRequestBody> reports = new Dictionary<string, UpdateStatusRequestBody>();

        /// <summary>Pairs the server guid with the pairing key (a later pairing replaces it).</summary>
        public void Pair(string guid, string pairingKey)
        {
            lock (pairings) pairings[guid] = pairingKey;
        }

        /// <summary>The last status report the paired server made, or null.</summary>
        public UpdateStatusRequestBody LastReport(string guid)
        {
            lock (pairings) return reports.ContainsKey(guid) ? reports[guid] : null;
        }

        public UpdateStatusResponse UpdateStatus(UpdateStatusRequest request)
        {
            UpdateStatusRequestBody report = request.Body;
            FailureCode result;
            lock (pairings)
            {
                if (report.guid == null || !pairings.ContainsKey(report.guid))
                    result = FailureCode.WrongGUID;
                else if (pairings[report.guid] != report.pairingKey)
                    result = FailureCode.WrongPairingKey;
                else
                {
                    reports[report.guid] = report;
                    result = FailureCode.Success;
                }
            }
            Console.WriteLine("UpdateStatus " + report.status + " from " + report.name + " (" + report.guid + ", version " + report.version + "): " + result);
            return new UpdateStatusResponse { Body = new UpdateStatusResponseBody { UpdateStatusResult = result } };
        }
    }

    public static class StreamMyiTunesServer
    {
        /// <summary>Opens the service at the address (e.g. http://127.0.0.1:8734/StreamMyiTunes).</summary>
        public static ServiceHost Open(string address, StreamMyiTunesService service)
        {
            var host = new ServiceHost(service, new Uri(address));
            host.AddServiceEndpoint(typeof(elnoToInterfaceSoap), new BasicHttpBinding(BasicHttpSecurityMode.None), "");
            host.Open();
            return host;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: StreamMyiTunesServer.exe <address> [<guid>=<pairingKey> ...]");
                return 2;
            }
            var service = new StreamMyiTunesService();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pairing = args[i].Split(new[] { '=' }, 2);
                service.Pair(pairing[0], pairing.Length > 1 ? pairing[1] : "");
            }
            ServiceHost host = Open(args[0], service);
            Console.WriteLine("StreamMyiTunes stand-in at " + args[0] + "; Ctrl-C stops it");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Close();
            return 0;
        }
    }
}
