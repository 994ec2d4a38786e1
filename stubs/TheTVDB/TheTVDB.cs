// Stand-in for TheTVDB's XML API (an outside server, thetvdb.com), which elnoTo's TagServiceTTVDb reaches at the
// RootURL that TagServices.xml gives it. It serves, from the series and episodes of a records file in TheTVDB's own
// form (<Data><Series>...</Series><Episode><seriesid>...</seriesid>...</Episode></Data>):
//   api/GetSeries.php?seriesname=...        the series whose name holds every word given
//   api/{key}/series/{id}/all/{lang}.xml    the series with its episodes (404 when unknown)
//   api/{key}/series/{id}/{lang}.xml        the series alone
//   banners/{path}                          an image drawn for the series or episode that names it
// The key in the path must be the one the server was given (401 otherwise).
//   mono TheTVDB.exe http://127.0.0.1:8741/ records.xml apikey
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using HttpStandIn;

namespace TheTVDBStandIn
{
    public class TheTVDBServer : HttpStandInServer
    {
        private readonly string apiKey;
        private readonly XElement records;

        public TheTVDBServer(string prefix, string recordsFile, string apiKey) : base(prefix)
        {
            this.apiKey = apiKey;
            records = XElement.Load(recordsFile);
            Start();
        }

        public static void Main(string[] args)
        {
            Run(new TheTVDBServer(args[0], args[1], args.Length > 2 ? args[2] : ""), "TheTVDB stand-in at " + args[0]);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string path = PathOf(context);
            string[] parts = path.Split('/');
            if (path == "api/GetSeries.php")
            {
                string[] words = (context.Request.QueryString["seriesname"] ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var found = records.Elements("Series").Where(s => words.Length > 0 && words.All(w => ((string)s.Element("SeriesName")).ToLowerInvariant().Contains(w)))
                    .Select(s => new XElement("Series", new XElement("seriesid", (string)s.Element("id")), s.Element("language"), s.Element("SeriesName"), s.Element("banner"), s.Element("Overview"), s.Element("FirstAired")));
                Reply(context, 200, "text/xml", Xml(new XElement("Data", found)));
            }
            else if (parts.Length >= 5 && parts[0] == "api" && parts[2] == "series")
            {
                if (parts[1] != apiKey) { Reply(context, 401, "text/plain", new byte[0]); return; }
                XElement series = records.Elements("Series").FirstOrDefault(s => (string)s.Element("id") == parts[3]);
                if (series == null) { Reply(context, 404, "text/plain", new byte[0]); return; }
                XElement data = new XElement("Data", series);
                if (parts[4] == "all")
                    data.Add(records.Elements("Episode").Where(e => (string)e.Element("seriesid") == parts[3]));
                Reply(context, 200, "text/xml", Xml(data));
            }
            else if (parts[0] == "banners")
            {
                string name = path.Substring(8);
                XElement owner = records.Elements().FirstOrDefault(e => e.Elements().Any(f => (f.Name == "banner" || f.Name == "poster" || f.Name == "filename") && (string)f == name));
                if (owner == null) { Reply(context, 404, "text/plain", new byte[0]); return; }
                Reply(context, 200, "image/jpeg", Picture((string)owner.Element("SeriesName") ?? (string)owner.Element("EpisodeName"), 680, 1000));
            }
            else Reply(context, 404, "text/plain", new byte[0]);
        }

        private static byte[] Xml(XElement data)
        {
            return Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "UTF-8", null), data).Declaration + data.ToString());
        }
    }
}
