using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>Another elnoTo server found on the network (mDNS), kept in ServerState.Servers.</summary>
    [DataContract]
    public class Server
    {
        [DataMember] public string GUID { get; set; }
        [DataMember] public string ServiceName { get; set; }
        [DataMember] public string Host { get; set; }
        [DataMember] public string IP { get; set; }
        /// <summary>The net.tcp port of its WCF service.</summary>
        [DataMember] public int Port { get; set; }
        [DataMember] public int WebPort { get; set; }
        [DataMember] public string Version { get; set; }

        /// <summary>The address of its WCF service (the endpoint the WCF host agent opens).</summary>
        public string WCFAddress
        {
            get { return "net.tcp://" + IP + ":" + Port + "/elnoToSecure"; }
        }

        /// <summary>The address of its web server.</summary>
        public string WebAddress
        {
            // Always http, whatever the server's secure port.
            get { return "http://" + IP + ":" + WebPort; }
        }
    }
}
