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
using System.Xml.Linq;
using HttpStandIn;

namespace DVDIDInfoStandIn
{
    public class DVDIDInfoServer : HttpStandInServer
    {
        private readonly string apiKey;
        private readonly XElement records;

        public DVDIDInfoServer(string prefix, string recordsFile, string apiKey) : base(prefix)
        {
            this.apiKey = apiKey;
            records = XElement.Load(recordsFile);
            Start();
        }

        public static void Main(string[] args)
        {
            Run(new DVDIDInfoServer(args[0], args[1], args.Length > 2 ? args[2] : ""), "DVDID.info stand-in at " + args[0]);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(PathOf(context));
            if (context.Request.QueryString["key"] != apiKey) { Reply(context, 401, "invalid key"); return; }
            XElement disc = path.StartsWith("dvdid/") ? records.Elements("Disc").FirstOrDefault(d => string.Equals((string)d.Attribute("DvdId"), path.Substring(6), StringComparison.OrdinalIgnoreCase)) : null;
            if (disc == null) { Reply(context, 404, "unknown disc"); return; }
            Reply(context, 200, disc.ToString());
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            Reply(context, status, "text/xml", Encoding.UTF8.GetBytes(text));
        }
    }
}
