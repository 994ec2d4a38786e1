// Stand-in for The Movie Database's API version 3 (an outside server, api.themoviedb.org/3), which elnoTo's
// TagServiceTMDb3 reaches at the RootURL that TagServices.xml gives it. It serves, from the movies of a records file
// (a JSON array of movies in TMDb's movie/{id}?append_to_response=casts,releases form):
//   search/movie?query=...   the movies whose title holds every word of the query
//   movie/{id}               the movie (404 when unknown)
//   configuration            the image sizes and the address of the posters
//   t/p/{size}/{name}.jpg    a poster drawn with the movie's title, as wide as the size says
// Every call needs the api_key the server was given (401 otherwise).
//   mono TMDb.exe http://127.0.0.1:8740/3/ records.json apikey
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using HttpStandIn;

namespace TMDbStandIn
{
    public class TMDbServer : HttpStandInServer
    {
        private readonly string apiKey;
        private readonly List<Dictionary<string, object>> movies;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public TMDbServer(string prefix, string recordsFile, string apiKey) : base(prefix)
        {
            this.apiKey = apiKey;
            movies = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(recordsFile));
            Start();
        }

        public static void Main(string[] args)
        {
            Run(new TMDbServer(args[0], args[1], args.Length > 2 ? args[2] : ""), "TMDb stand-in at " + args[0]);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string path = PathOf(context);
            var query = context.Request.QueryString;
            if (path.StartsWith("t/p/"))
            {
                string[] parts = path.Split('/');
                Dictionary<string, object> poster = movies.FirstOrDefault(m => (m["poster_path"] as string) == "/" + parts[3]);
                if (poster == null) { Reply(context, 404, "text/plain", new byte[0]); return; }
                int width;
                if (!int.TryParse(parts[2].TrimStart('w'), out width)) width = 500;
                Reply(context, 200, "image/jpeg", Picture((string)poster["title"], width, width * 3 / 2));
                return;
            }
            if (query["api_key"] != apiKey)
            {
                Reply(context, 401, "application/json", Json(new Dictionary<string, object> { { "status_code", 7 }, { "status_message", "Invalid API key: You must be granted a valid key." } }));
                return;
            }
            if (path == "configuration")
            {
                var images = new Dictionary<string, object> { { "base_url", prefix + "t/p/" }, { "poster_sizes", new[] { "w92", "w185", "w500", "original" } } };
                Reply(context, 200, "application/json", Json(new Dictionary<string, object> { { "images", images } }));
            }
            else if (path == "search/movie")
            {
                string[] words = (query["query"] ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var found = movies.Where(m => words.Length > 0 && words.All(w => ((string)m["title"]).ToLowerInvariant().Contains(w)))
                    .Select(m => new Dictionary<string, object> { { "id", m["id"] }, { "title", m["title"] }, { "original_title", m["title"] }, { "release_date", m["release_date"] }, { "poster_path", m["poster_path"] } }).ToList();
                Reply(context, 200, "application/json", Json(new Dictionary<string, object> { { "page", 1 }, { "results", found }, { "total_pages", 1 }, { "total_results", found.Count } }));
            }
            else if (path.StartsWith("movie/"))
            {
                Dictionary<string, object> movie = movies.FirstOrDefault(m => Convert.ToString(m["id"]) == path.Substring(6));
                if (movie == null)
                    Reply(context, 404, "application/json", Json(new Dictionary<string, object> { { "status_code", 34 }, { "status_message", "The resource you requested could not be found." } }));
                else
                    Reply(context, 200, "application/json", Json(movie));
            }
            else Reply(context, 404, "text/plain", new byte[0]);
        }

        private byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(json.Serialize(value));
        }
    }
}
