// Stand-in for TagChimp (an outside server), which elnoTo's TagServiceTagChimp reaches at the RootURL that
// TagServices.xml gives it. It answers, from the <Match> records of a records file in TagChimp's own form (each
// child element a metadata field: Title, Show, Season, Episode, Genre, ...), with a <Matches> document of:
//   moviesearch?iamkey=...&search=...                        the movies (no Show) whose title holds every word
//   tvsearch?iamkey=...&seriesname=...&season=..&episode=..  the episodes of that show (season/episode 0: any)
// The iamkey must be the one the server was given (401 otherwise).
//   mono TagChimp.exe http://127.0.0.1:8742/ape/ records.xml apikey
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using HttpStandIn;

namespace TagChimpStandIn
{
    public class TagChimpServer : HttpStandInServer
    {
        private readonly string apiKey;
        private readonly XElement records;

        public TagChimpServer(string prefix, string recordsFile, string apiKey) : base(prefix)
        {
            this.apiKey = apiKey;
            records = XElement.Load(recordsFile);
            Start();
        }

        public static void Main(string[] args)
        {
            Run(new TagChimpServer(args[0], args[1], args.Length > 2 ? args[2] : ""), "TagChimp stand-in at " + args[0]);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string method = PathOf(context);
            var query = context.Request.QueryString;
            if (query["iamkey"] != apiKey) { Reply(context, 401, "invalid key"); return; }
            if (method == "moviesearch")
            {
                string[] words = Words(query["search"]);
                Reply(context, 200, new XElement("Matches", records.Elements("Match")
                    .Where(m => string.IsNullOrEmpty((string)m.Element("Show")) && words.Length > 0 && words.All(w => Words((string)m.Element("Title")).Contains(w)))).ToString());
            }
            else if (method == "tvsearch")
            {
                string[] words = Words(query["seriesname"]);
                int season = Number(query["season"]), episode = Number(query["episode"]);
                Reply(context, 200, new XElement("Matches", records.Elements("Match")
                    .Where(m => words.Length > 0 && words.All(w => Words((string)m.Element("Show")).Contains(w))
                                && (season == 0 || Number((string)m.Element("Season")) == season) && (episode == 0 || Number((string)m.Element("Episode")) == episode))).ToString());
            }
            else Reply(context, 404, "unknown method");
        }

        private static string[] Words(string text)
        {
            return (text ?? "").ToLowerInvariant().Split(new[] { ' ', '.', ',', ':', '-' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static int Number(string text)
        {
            int number;
            return int.TryParse(text, out number) ? number : 0;
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            Reply(context, status, "text/xml", Encoding.UTF8.GetBytes(text));
        }
    }
}
