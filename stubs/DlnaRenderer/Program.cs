// Stand-in for a DLNA media renderer (UPnP MediaRenderer:1 device: a TV, a games console). Run it only inside a network
// namespace of its own (e.g. `unshare -rn`, loopback up with a multicast route), never on the machine's network:
//     DlnaRenderer.exe "<friendly name>" [<uuid>]
// It serves its device description over HTTP, announces itself over SSDP (NOTIFY ssdp:alive), answers the
// M-SEARCH of control points with the description's address, prints "ready <UDN>", and when its standard input
// ends or gets a line it says goodbye (NOTIFY ssdp:byebye) and exits.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DlnaRenderer
{
    internal static class Program
    {
        private const string RendererType = "urn:schemas-upnp-org:device:MediaRenderer:1";
        private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        private static string udn;
        private static string location;
        private static Socket ssdp;

        private static int Main(string[] args)
        {
            string friendlyName = args.Length > 0 ? args[0] : "Renderer";
            udn = "uuid:" + (args.Length > 1 ? args[1] : Guid.NewGuid().ToString());

            var http = new TcpListener(IPAddress.Any, 0);
            http.Start();
            string description = "<?xml version=\"1.0\"?>\r\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
                "<device><deviceType>" + RendererType + "</deviceType><friendlyName>" + friendlyName + "</friendlyName>" +
                "<manufacturer>stand-in</manufacturer><modelName>DlnaRenderer</modelName><UDN>" + udn + "</UDN></device></root>";
            new Thread(() => Serve(http, description)) { IsBackground = true }.Start();

            IPAddress local;
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(Group);
                local = ((IPEndPoint)probe.LocalEndPoint).Address;
            }
            location = "http://" + local + ":" + ((IPEndPoint)http.LocalEndpoint).Port + "/description.xml";

            ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdp.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
            ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group.Address));
            new Thread(Answer) { IsBackground = true }.Start();

            // Announced just once. Real devices repeat ssdp:alive before the 1800-second max-age
            // ends, so a control point that starts later finds this one only by M-SEARCH.
            Notify("ssdp:alive");
            Console.WriteLine("ready " + udn);
            Console.Out.Flush();

            Console.In.ReadLine();
            Notify("ssdp:byebye");
            return 0;
        }

        private static string[] Types
        {
            get { return new[] { "upnp:rootdevice", udn, RendererType }; }
        }

        private static string Usn(string type)
        {
            return type == udn ? udn : udn + "::" + type;
        }

        private static void Notify(string nts)
        {
            foreach (string type in Types)
            {
                Send("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + location +
                    "\r\nNT: " + type + "\r\nNTS: " + nts + "\r\nSERVER: Linux UPnP/1.0 DlnaRenderer/1.0\r\nUSN: " + Usn(type) + "\r\n\r\n", Group);
            }
        }

        private static void Send(string message, IPEndPoint to)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            ssdp.SendTo(data, to);
        }

        /// <summary>Answers M-SEARCH for this device's types (after a wait within MX, as devices do).</summary>
        private static void Answer()
        {
            byte[] buffer = new byte[8192];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = ssdp.ReceiveFrom(buffer, ref from);
                string message = Encoding.ASCII.GetString(buffer, 0, length);
                if (!message.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
                    continue;
                string st = Header(message, "ST");
                foreach (string type in Types)
                {
                    if (st == "ssdp:all" || st == type)
                    {
                        // Answered at once, whatever the MX; real devices wait a random time up to
                        // MX seconds before answering.
                        Send("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + location + "\r\nSERVER: Linux UPnP/1.0 DlnaRenderer/1.0\r\nST: " + type +
                            "\r\nUSN: " + Usn(type) + "\r\n\r\n", (IPEndPoint)from);
                    }
                }
            }
        }

        private static string Header(string message, string name)
        {
            foreach (string line in message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        /// <summary>Any GET gets the device description (HTTP/1.0, closed after the answer).</summary>
        private static void Serve(TcpListener http, string description)
        {
            while (true)
            {
                using (TcpClient client = http.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    var request = new StringBuilder();
                    byte[] buffer = new byte[4096];
                    while (!request.ToString().Contains("\r\n\r\n"))
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                            break;
                        request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    }
                    byte[] body = Encoding.UTF8.GetBytes(description);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
