/*
 * Runs both sides of SSDP discovery on two UDP sockets that one background thread reads. One
 * socket is joined to the multicast group on port 1900 and hears other devices' NOTIFY and
 * M-SEARCH. The other sits on a system-chosen port, sends this host's M-SEARCH and gets the
 * answers. Register records the media server's UDN, port, version and GUID, starts an HttpListener
 * that serves the device description, and multicasts ssdp:alive. Renderer announcements and search
 * answers lead to an HTTP fetch of the renderer's description; new UDNs enter knownDevices and
 * raise OnDeviceAdded, and byebye removes them and raises OnDeviceRemoved. Whichever of Register
 * or StartListeningForDLNARenderers runs first opens the sockets and thread, and
 * StopListeningForDLNARenderers closes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using elnoTo.Common;
using elnoTo.Common.Transcoding;

namespace elnoToDLNAControl
{
    /// <summary>
    /// Announces this server as a DLNA media server and finds the media renderers on the network (SSDP).
    /// </summary>
    class DeviceHost
    {
        public delegate void OnDeviceAddedDelegate(UPNPRendererDevice device);

        public delegate void OnDeviceRemovedDelegate(string UDN);

        /// <summary>
        /// Raised on the SSDP thread, outside the knownDevices lock, once per new UDN. A handler
        /// that blocks holds up every later datagram.
        /// </summary>
        public event OnDeviceAddedDelegate OnDeviceAdded;

        /// <summary>
        /// Raised only for a UDN that was in knownDevices when its byebye arrived.
        /// </summary>
        public event OnDeviceRemovedDelegate OnDeviceRemoved;

        /// <summary>
        /// Also the lock object for every read and write, because the SSDP thread changes it while
        /// callers read KnownDevices.
        /// </summary>
        private readonly Dictionary<string, UPNPRendererDevice> knownDevices = new Dictionary<string, UPNPRendererDevice>();

        #region SSDP

        private const string RendererType = "urn:schemas-upnp-org:device:MediaRenderer:1";
        private const string ServerType = "urn:schemas-upnp-org:device:MediaServer:1";
        private static readonly IPEndPoint SsdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        private readonly object padlock = new object();
        private Socket multicastSocket;     // port 1900: NOTIFY and M-SEARCH of the other devices
        private Socket searchSocket;        // own port: the answers to our M-SEARCH
        private Thread listenThread;
        /// <summary>
        /// Volatile so the SSDP thread sees the change without taking padlock.
        /// </summary>
        private volatile bool stopping;

        /// <summary>
        /// Null while no server is registered; OnMessage answers M-SEARCH only while it is set.
        /// </summary>
        private string serverUDN;
        private int serverPort;
        private string serverVersion;
        private string serverGuid;
        private HttpListener descriptionListener;

        #endregion

        /// <summary>The renderers found, by UDN.</summary>
        public Dictionary<string, UPNPRendererDevice> KnownDevices
        {
            get
            {
                lock (knownDevices)
                {
                    // A copy, so callers can enumerate it while the SSDP thread adds and removes;
                    // the device objects themselves are shared.
                    return new Dictionary<string, UPNPRendererDevice>(knownDevices);
                }
            }
        }

        /// <summary>Announces the media server (HTTP port, version, server GUID); returns its device GUID (lastGuid when given).</summary>
        public string Register(string lastGuid, int httpPort, string version, string serverGuid)
        {
            // Passing back the GUID returned earlier keeps the UDN, and so every USN, unchanged.
            string guid = string.IsNullOrEmpty(lastGuid) ? Guid.NewGuid().ToString() : lastGuid;
            serverUDN = "uuid:" + guid;
            serverPort = httpPort;
            serverVersion = version;
            this.serverGuid = serverGuid;

            if (httpPort > 0)
            {
                // the device description the announcements point at
                descriptionListener = new HttpListener();
                descriptionListener.Prefixes.Add("http://*:" + httpPort + "/upnp/");
                descriptionListener.Start();
                // Takes one request; OnDescriptionRequest starts the wait for the next.
                descriptionListener.BeginGetContext(OnDescriptionRequest, descriptionListener);
            }

            OpenSockets();
            foreach (string nt in ServerTypes)
                Send(multicastSocket, Notify(nt, "ssdp:alive"), SsdpGroup);
            Logger.LogVerbose("DLNA media server " + serverUDN + " announced");
            return guid;
        }

        public void Unregister(string guid, int reason)
        {
            string udn = "uuid:" + guid;
            // The byebye goes out only for the GUID now registered and only while the multicast
            // socket is open. serverUDN is cleared either way, which stops answers to M-SEARCH.
            if (multicastSocket != null && udn == serverUDN)
            {
                foreach (string nt in ServerTypes)
                    Send(multicastSocket, Notify(nt, "ssdp:byebye"), SsdpGroup);
            }
            Logger.LogVerbose("DLNA media server " + udn + " withdrawn (" + reason + ")");
            serverUDN = null;
            if (descriptionListener != null)
            {
                // Closing ends the pending BeginGetContext; EndGetContext in its callback then
                // throws, and the callback swallows that.
                descriptionListener.Close();
                descriptionListener = null;
            }
        }

        public void StartListeningForDLNARenderers()
        {
            OpenSockets();
            // Sent from searchSocket so the answers come back to its own port, not to 1900. MX 2
            // lets renderers spread their answers over up to two seconds.
            string search = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + RendererType + "\r\n\r\n";
            Send(searchSocket, search, SsdpGroup);
        }

        public void StopListeningForDLNARenderers()
        {
            // Set before the sockets close, so the thread woken by the closing leaves its loop and
            // does not log the resulting errors.
            stopping = true;
            lock (padlock)
            {
                if (multicastSocket != null)
                    multicastSocket.Close();
                if (searchSocket != null)
                    searchSocket.Close();
                multicastSocket = null;
                searchSocket = null;
            }
            if (listenThread != null)
                listenThread.Join(5000);
            listenThread = null;
            lock (knownDevices)
            {
                // Renderers are forgotten without OnDeviceRemoved; a later search reports them as
                // new again.
                knownDevices.Clear();
            }
        }

        private IEnumerable<string> ServerTypes
        {
            get { return new[] { "upnp:rootdevice", serverUDN, ServerType }; }
        }

        /// <summary>Opens the SSDP sockets and starts the thread that reads them (once).</summary>
        private void OpenSockets()
        {
            lock (padlock)
            {
                // Opened once: a second caller reuses the sockets and thread. stopping is reset
                // below so that a thread started after a stop does not exit at once.
                if (multicastSocket != null)
                    return;
                stopping = false;
                multicastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Lets port 1900 be shared with other SSDP listeners on the same host.
                multicastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                multicastSocket.Bind(new IPEndPoint(IPAddress.Any, SsdpGroup.Port));
                multicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(SsdpGroup.Address));
                multicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                searchSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                searchSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
                searchSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                // the thread is made here so that it works in the network this host was opened in
                listenThread = new Thread(Listen) { IsBackground = true, Name = "SSDP" };
                listenThread.Start();
            }
        }

        private void Listen()
        {
            byte[] buffer = new byte[8192];
            while (!stopping)
            {
                try
                {
                    List<Socket> readable;
                    lock (padlock)
                    {
                        if (multicastSocket == null)
                            return;
                        readable = new List<Socket> { multicastSocket, searchSocket };
                    }
                    // Waits up to 500000 microseconds (half a second) and drops from the list each
                    // socket with nothing to read. As a result, only readable sockets are received
                    // from, and stopping is checked at least twice a second.
                    Socket.Select(readable, null, null, 500000);
                    foreach (Socket socket in readable)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int length = socket.ReceiveFrom(buffer, ref from);
                        // Handled on this thread, so a slow description fetch in AddDevice delays
                        // the following datagrams.
                        OnMessage(Encoding.ASCII.GetString(buffer, 0, length), (IPEndPoint)from);
                    }
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop goes on.
                    if (!stopping)
                        Logger.LogVerbose("SSDP: " + ex.Message);
                }
            }
        }

        private void OnMessage(string message, IPEndPoint from)
        {
            string firstLine = message.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].ToUpper();
            if (firstLine.StartsWith("M-SEARCH"))
            {
                string st = Header(message, "ST");
                // Answered only while registered, and only for ssdp:all or one of ServerTypes. For
                // example, ST upnp:rootdevice gets one answer with USN
                // uuid:<guid>::upnp:rootdevice, while ssdp:all gets three answers.
                if (serverUDN != null && st != null && (st == "ssdp:all" || ServerTypes.Contains(st)))
                {
                    foreach (string type in st == "ssdp:all" ? ServerTypes : new[] { st })
                    {
                        // LOCATION uses the local address of the route to this asker, so a host on
                        // several networks names the address the asker can reach.
                        Send(searchSocket, "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + Location(from) + "\r\nSERVER: " + ServerName +
                            "\r\nST: " + type + "\r\nUSN: " + Usn(type) + "\r\n\r\n", from);
                    }
                }
            }
            else if (firstLine.StartsWith("NOTIFY"))
            {
                // Only renderer announcements are used; any other type, including this server's
                // own NOTIFYs if they loop back, is dropped. Any NTS but byebye counts as alive.
                if (Header(message, "NT") != RendererType)
                    return;
                if (Header(message, "NTS") == "ssdp:byebye")
                    RemoveDevice(Udn(Header(message, "USN")));
                else
                    AddDevice(Header(message, "LOCATION"), from.Address);
            }
            else if (firstLine.StartsWith("HTTP/"))
            {
                if (Header(message, "ST") == RendererType)
                    AddDevice(Header(message, "LOCATION"), from.Address);
            }
        }

        private void AddDevice(string location, IPAddress address)
        {
            if (location == null)
                return;
            // The UDN is taken from the description, not the datagram, so the description must be
            // fetched before a duplicate can be recognised.
            UPNPRendererDevice device = ReadDescription(location, address);
            if (device == null || device.UDN == null)
                return;
            lock (knownDevices)
            {
                // The first description of a UDN is kept; a later announcement from another
                // address does not update IP.
                if (knownDevices.ContainsKey(device.UDN))
                    return;
                knownDevices.Add(device.UDN, device);
            }
            Logger.LogVerbose("DLNA renderer found: " + device.FriendlyName + " (" + device.UDN + ") at " + device.IP);
            if (OnDeviceAdded != null)
                OnDeviceAdded(device);
        }

        private void RemoveDevice(string udn)
        {
            if (udn == null)
                return;
            lock (knownDevices)
            {
                if (!knownDevices.Remove(udn))
                    return;
            }
            Logger.LogVerbose("DLNA renderer gone: " + udn);
            if (OnDeviceRemoved != null)
                OnDeviceRemoved(udn);
        }

        /// <summary>Reads the renderer's device description (HTTP GET on this thread): its UDN and friendly name.</summary>
        private UPNPRendererDevice ReadDescription(string location, IPAddress address)
        {
            try
            {
                Uri uri = new Uri(location);
                string response;
                // A bare HTTP/1.0 GET: the server closes the connection after answering, so
                // ReadToEnd returns the whole response. Each read waits at most five seconds.
                using (var client = new TcpClient(AddressFamily.InterNetwork))
                {
                    client.ReceiveTimeout = 5000;
                    client.Connect(uri.Host, uri.Port);
                    NetworkStream stream = client.GetStream();
                    byte[] request = Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        response = reader.ReadToEnd();
                }
                // Headers end at the first blank line; everything after it is parsed as the XML
                // body.
                int body = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (body < 0)
                    return null;
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(response.Substring(body + 4));
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("u", "urn:schemas-upnp-org:device-1-0");
                // Picks the first device element at any depth, whether root or embedded, whose
                // deviceType is the renderer type in the UPnP device namespace.
                XmlNode device = doc.SelectSingleNode("//u:device[u:deviceType='" + RendererType + "']", ns);
                if (device == null)
                    return null;
                // IP is the datagram sender's address, not the host in LOCATION. A missing UDN
                // gives null, and AddDevice drops that device.
                return new UPNPRendererDevice
                {
                    UDN = device.SelectSingleNode("u:UDN", ns)?.InnerText.Trim(),
                    FriendlyName = device.SelectSingleNode("u:friendlyName", ns)?.InnerText.Trim(),
                    IP = address.ToString()
                };
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the DLNA renderer description at " + location + ": " + ex.Message);
                return null;
            }
        }

        private void OnDescriptionRequest(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                // Re-armed before answering, so the next request is accepted while this one is
                // written.
                listener.BeginGetContext(OnDescriptionRequest, listener);
                // Every path under /upnp/ gets this same description, built on each request from
                // the fields Register set.
                byte[] description = Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\"?>\r\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
                    "<device><deviceType>" + ServerType + "</deviceType><friendlyName>elnoTo (" + Environment.MachineName + ")</friendlyName>" +
                    "<manufacturer>elnoTo</manufacturer><modelName>elnoTo</modelName><modelNumber>" + serverVersion + "</modelNumber>" +
                    "<serialNumber>" + serverGuid + "</serialNumber><UDN>" + serverUDN + "</UDN></device></root>");
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(description, 0, description.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // closed
            }
        }

        private string ServerName
        {
            get { return Environment.OSVersion.Platform + "/" + Environment.OSVersion.Version + " UPnP/1.0 elnoTo/" + serverVersion; }
        }

        private string Notify(string nt, string nts)
        {
            return "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + Location(SsdpGroup) +
                "\r\nNT: " + nt + "\r\nNTS: " + nts + "\r\nSERVER: " + ServerName + "\r\nUSN: " + Usn(nt) + "\r\n\r\n";
        }

        private string Usn(string type)
        {
            // The UDN entry is its own USN; any other type gets the UDN, two colons and the type.
            return type == serverUDN ? serverUDN : serverUDN + "::" + type;
        }

        /// <summary>The description's address as seen from the given peer (the local address the route to it takes).</summary>
        private string Location(IPEndPoint peer)
        {
            IPAddress local;
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a UDP socket sends nothing; it only makes the system choose the
                // route, and with it the local address.
                probe.Connect(peer);
                local = ((IPEndPoint)probe.LocalEndPoint).Address;
            }
            return "http://" + local + ":" + serverPort + "/upnp/description.xml";
        }

        private static string Udn(string usn)
        {
            if (usn == null)
                return null;
            // uuid:<id>::urn:schemas-upnp-org:device:MediaRenderer:1 gives uuid:<id>; a USN
            // without :: is returned whole.
            int types = usn.IndexOf("::", StringComparison.Ordinal);
            return types < 0 ? usn : usn.Substring(0, types);
        }

        private static string Header(string message, string name)
        {
            // Lines without a colon, such as the request line, are skipped. The first matching
            // header wins and its value is trimmed, so "EXT:" gives an empty string, not null.
            foreach (string line in message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private void Send(Socket socket, string message, IPEndPoint to)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(message);
                // Failures are logged rather than thrown, so the rest of a batch of NOTIFYs and
                // the SSDP thread carry on.
                socket.SendTo(data, to);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SSDP send to " + to + " failed: " + ex.Message);
            }
        }
    }
}
