// Stand-in for UPnPNATClass, the COM class of Windows' UPnP NAT library (hnetcfg.dll). Like the Windows one, it
// looks for a UPnP Internet gateway device on the local network (SSDP) and manages its port mappings through
// the gateway's WANIPConnection / WANPPPConnection service (SOAP). Without a gateway both properties are null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace NATUPNPLib
{
    public class UPnPNATClass : UPnPNAT, INATEventManager
    {
        private static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(3);
        private readonly object padlock = new object();
        private bool searched;
        private GatewayConnection gateway;

        public INATEventManager NATEventManager
        {
            get { return FindGateway() == null ? null : this; }
        }

        public IStaticPortMappingCollection StaticPortMappingCollection
        {
            get
            {
                GatewayConnection connection = FindGateway();
                return connection == null ? null : new StaticPortMappingCollection(connection);
            }
        }

        private GatewayConnection FindGateway()
        {
            lock (padlock)
            {
                if (!searched)
                {
                    searched = true;
                    try
                    {
                        gateway = GatewayConnection.Discover(SearchTime);
                    }
                    catch (Exception)
                    {
                        gateway = null;
                    }
                }
                return gateway;
            }
        }
    }

    /// <summary>The WAN connection service of a UPnP Internet gateway device: its SOAP control address.</summary>
    internal class GatewayConnection
    {
        private static readonly string[] ServiceTypes =
        {
            "urn:schemas-upnp-org:service:WANIPConnection:1",
            "urn:schemas-upnp-org:service:WANPPPConnection:1"
        };

        public string ControlUrl;
        public string ServiceType;

        /// <summary>Sends an SSDP search for Internet gateways and takes the first one with a WAN connection service.</summary>
        public static GatewayConnection Discover(TimeSpan timeout)
        {
            string search = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
                            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n";
            byte[] request = Encoding.ASCII.GetBytes(search);
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
                DateTime end = DateTime.UtcNow + timeout;
                var seen = new HashSet<string>();
                while (DateTime.UtcNow < end)
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                    byte[] answer;
                    IPEndPoint from = null;
                    try
                    {
                        answer = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    string location = Header(Encoding.ASCII.GetString(answer), "LOCATION");
                    if (location == null || !seen.Add(location))
                        continue;
                    GatewayConnection connection = FromDescription(location);
                    if (connection != null)
                        return connection;
                }
            }
            return null;
        }

        private static string Header(string response, string name)
        {
            foreach (string line in response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private static GatewayConnection FromDescription(string location)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            using (var web = new WebClient())
            {
                doc.LoadXml(web.DownloadString(location));
            }
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("u", "urn:schemas-upnp-org:device-1-0");
            foreach (string serviceType in ServiceTypes)
            {
                XmlNode service = doc.SelectSingleNode("//u:service[u:serviceType='" + serviceType + "']", ns);
                XmlNode control = service == null ? null : service.SelectSingleNode("u:controlURL", ns);
                if (control == null)
                    continue;
                XmlNode baseNode = doc.SelectSingleNode("/u:root/u:URLBase", ns);
                Uri baseUri = new Uri(baseNode != null && baseNode.InnerText.Trim() != "" ? baseNode.InnerText.Trim() : location);
                return new GatewayConnection { ControlUrl = new Uri(baseUri, control.InnerText.Trim()).ToString(), ServiceType = serviceType };
            }
            return null;
        }

        /// <summary>Calls a SOAP action of the connection service; returns the response's out arguments by name.</summary>
        public Dictionary<string, string> Call(string action, params KeyValuePair<string, string>[] arguments)
        {
            var body = new StringBuilder();
            body.Append("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" ")
                .Append("s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:").Append(action)
                .Append(" xmlns:u=\"").Append(ServiceType).Append("\">");
            foreach (KeyValuePair<string, string> argument in arguments)
                body.Append('<').Append(argument.Key).Append('>').Append(System.Security.SecurityElement.Escape(argument.Value))
                    .Append("</").Append(argument.Key).Append('>');
            body.Append("</u:").Append(action).Append("></s:Body></s:Envelope>");
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());

            var request = (HttpWebRequest)WebRequest.Create(ControlUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("SOAPACTION", "\"" + ServiceType + "#" + action + "\"");
            request.ContentLength = data.Length;
            request.Timeout = 5000;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            string text;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    text = reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                string fault;
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    fault = reader.ReadToEnd();
                }
                throw new UPnPException(action, fault, ex);
            }
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(text);
            var result = new Dictionary<string, string>();
            XmlNode responseNode = doc.DocumentElement.FirstChild == null ? null : doc.DocumentElement.FirstChild.FirstChild;
            if (responseNode != null)
            {
                foreach (XmlNode child in responseNode.ChildNodes)
                    result[child.LocalName] = child.InnerText;
            }
            return result;
        }
    }

    /// <summary>A SOAP fault from the gateway (e.g. 714 NoSuchEntryInArray, 718 ConflictInMappingEntry).</summary>
    public class UPnPException : Exception
    {
        public UPnPException(string action, string fault, Exception inner)
            : base("UPnP " + action + " failed: " + ErrorCode(fault), inner)
        {
            Code = ErrorCode(fault);
        }

        public string Code { get; private set; }

        private static string ErrorCode(string fault)
        {
            int start = fault.IndexOf("<errorCode>", StringComparison.Ordinal);
            int end = fault.IndexOf("</errorCode>", StringComparison.Ordinal);
            return start >= 0 && end > start ? fault.Substring(start + 11, end - start - 11) : "unknown";
        }
    }

    internal class StaticPortMapping : IStaticPortMapping
    {
        public string ExternalIPAddress { get; set; }
        public int ExternalPort { get; set; }
        public int InternalPort { get; set; }
        public string Protocol { get; set; }
        public string InternalClient { get; set; }
        public bool Enabled { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The gateway's port mappings, read on each enumeration (GetGenericPortMappingEntry by index).</summary>
    internal class StaticPortMappingCollection : IStaticPortMappingCollection
    {
        private readonly GatewayConnection connection;

        public StaticPortMappingCollection(GatewayConnection connection)
        {
            this.connection = connection;
        }

        public int Count
        {
            get { return Read().Count; }
        }

        public IStaticPortMapping Add(int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription)
        {
            connection.Call("AddPortMapping",
                Arg("NewRemoteHost", ""),
                Arg("NewExternalPort", lExternalPort.ToString()),
                Arg("NewProtocol", bstrProtocol),
                Arg("NewInternalPort", lInternalPort.ToString()),
                Arg("NewInternalClient", bstrInternalClient),
                Arg("NewEnabled", bEnabled ? "1" : "0"),
                Arg("NewPortMappingDescription", bstrDescription),
                Arg("NewLeaseDuration", "0"));
            return new StaticPortMapping
            {
                ExternalPort = lExternalPort,
                Protocol = bstrProtocol,
                InternalPort = lInternalPort,
                InternalClient = bstrInternalClient,
                Enabled = bEnabled,
                Description = bstrDescription,
                ExternalIPAddress = ""
            };
        }

        public void Remove(int lExternalPort, string bstrProtocol)
        {
            connection.Call("DeletePortMapping",
                Arg("NewRemoteHost", ""),
                Arg("NewExternalPort", lExternalPort.ToString()),
                Arg("NewProtocol", bstrProtocol));
        }

        public IEnumerator GetEnumerator()
        {
            return Read().GetEnumerator();
        }

        private List<IStaticPortMapping> Read()
        {
            var list = new List<IStaticPortMapping>();
            for (int index = 0; index < 1024; index++)
            {
                Dictionary<string, string> entry;
                try
                {
                    entry = connection.Call("GetGenericPortMappingEntry", Arg("NewPortMappingIndex", index.ToString()));
                }
                catch (UPnPException)
                {
                    break;  // 713 SpecifiedArrayIndexInvalid: past the last entry
                }
                list.Add(new StaticPortMapping
                {
                    ExternalIPAddress = Get(entry, "NewRemoteHost"),
                    ExternalPort = ToInt(Get(entry, "NewExternalPort")),
                    Protocol = Get(entry, "NewProtocol"),
                    InternalPort = ToInt(Get(entry, "NewInternalPort")),
                    InternalClient = Get(entry, "NewInternalClient"),
                    Enabled = Get(entry, "NewEnabled") == "1",
                    Description = Get(entry, "NewPortMappingDescription")
                });
            }
            return list;
        }

        private static KeyValuePair<string, string> Arg(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value ?? "");
        }

        private static string Get(Dictionary<string, string> entry, string name)
        {
            string value;
            return entry.TryGetValue(name, out value) ? value : "";
        }

        private static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }
    }
}
