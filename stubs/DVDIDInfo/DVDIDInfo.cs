// Stand-in for DVDID.info (an outside server), which elnoTo's TagServiceDVDIDInfo reaches at the RootURL that
// TagServices.xml gives it: it finds a movie by the Windows DVD ID of a disc. From the <Disc DvdId="..."> records of a
// records file (each child element a metadata field: Title, Genre, Studio, ReleaseDate, ...) it answers
//   dvdid/{dvdid}?key=...   that disc (404 when unknown)
// The key must be the one the server was given (401 otherwise).
//   mono DVDIDInfo.exe http://127.0.0.1:8743/ records.xml apikey
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace DVDIDInfoStandIn
{
    public class DVDIDInfoServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string apiKey;
        private readonly XElement records;

        public DVDIDInfoServer(string prefix, string recordsFile, string apiKey)
        {
            this.prefix = prefix.TrimEnd('/') + "/";
            this.apiKey = apiKey;
            records = XElement.Load(recordsFile);
            listener.Prefixes.Add(this.prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new DVDIDInfoServer(args[0], args[1], args.Length > 2 ? args[2] : ""))
            {
                Console.WriteLine("DVDID.info stand-in at " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception ex) { Reply(context, 500, ex.Message); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length));
            if (context.Request.QueryString["key"] != apiKey) { Reply(context, 401, "invalid key"); return; }
            XElement disc = path.StartsWith("dvdid/") ? records.Elements("Disc").FirstOrDefault(d => string.Equals((string)d.Attribute("DvdId"), path.Substring(6), StringComparison.OrdinalIgnoreCase)) : null;
            if (disc == null) { Reply(context, 404, "unknown disc"); return; }
            Reply(context, 200, disc.ToString());
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
