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
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TMDbStandIn
{
    public class TMDbServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string apiKey;
        private readonly List<Dictionary<string, object>> movies;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public TMDbServer(string prefix, string recordsFile, string apiKey)
        {
            this.prefix = prefix.TrimEnd('/') + "/";
            this.apiKey = apiKey;
            movies = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(recordsFile));
            listener.Prefixes.Add(this.prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new TMDbServer(args[0], args[1], args.Length > 2 ? args[2] : ""))
            {
                Console.WriteLine("TMDb stand-in at " + args[0]);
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
                catch (Exception ex) { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
            var query = context.Request.QueryString;
            if (path.StartsWith("t/p/"))
            {
                string[] parts = path.Split('/');
                Dictionary<string, object> poster = movies.FirstOrDefault(m => (m["poster_path"] as string) == "/" + parts[3]);
                if (poster == null) { Reply(context, 404, "text/plain", new byte[0]); return; }
                int width;
                if (!int.TryParse(parts[2].TrimStart('w'), out width)) width = 500;
                Reply(context, 200, "image/jpeg", Poster((string)poster["title"], width));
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

        private static byte[] Poster(string title, int width)
        {
            using (Bitmap bitmap = new Bitmap(width, width * 3 / 2))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(title.GetHashCode() | unchecked((int)0xFF000000)));
                graphics.DrawString(title, SystemFonts.DefaultFont, Brushes.White, 4, 4);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        private byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(json.Serialize(value));
        }

        private static void Reply(HttpListenerContext context, int status, string type, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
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
