using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using elnoTo.Common;
using elnoTo.Exceptions;
using elnoTo.Tagging.TheMovieDB;

namespace elnoTo.Tagging
{
    /// <summary>
    /// The Movie Database, API version 3 (JSON): search/movie, then movie/{id} with its casts and releases, and the
    /// image configuration for the cover art. Address (RootURL) and api_key (Token) come from TagServices.xml.
    /// </summary>
    [DataContract(Name = "TagService")]
    class TagServiceTMDb3 : TagService
    {
        /// <summary>
        /// Fetched once per instance. A failed fetch leaves it null, so the next poster tries
        /// again.
        /// </summary>
        private ImagesConfiguration images;

        public TagServiceTMDb3()
            : base()
        {
            base.ServiceName = "TMDb3";
        }

        public override List<TrackMetadata> SearchMovie(string query, string language, int maxResults, int page)
        {
            List<TrackMetadata> list = new List<TrackMetadata>();
            // A null language is sent as "en", and a page below 1 is sent as 1.
            string json = Query(ServiceUrl("search/movie") + "?api_key=" + Uri.EscapeDataString(Token) + "&language=" + Uri.EscapeDataString(language ?? "en") +
                                "&page=" + Math.Max(page, 1) + "&query=" + Uri.EscapeDataString(query));
            MovieSearchResults results = json == null ? null : Read<MovieSearchResults>(json);
            if (results == null || results.results == null)
                return list;
            foreach (MovieSearchResult result in results.results)
            {
                // Every result costs one more request (movie/{id}), so maxResults also limits
                // network calls. A value of 0 or less returns an empty list.
                if (list.Count >= maxResults)
                    break;
                MovieMetadata movie = GetMovie(result.id, language);
                // A result whose details cannot be fetched is skipped and does not count toward
                // maxResults.
                if (movie != null)
                    list.Add(movie);
            }
            Logger.LogVerbose("TMDb found " + list.Count + " movies for '" + query + "'");
            return list;
        }

        private MovieMetadata GetMovie(long id, string language)
        {
            string json = Query(ServiceUrl("movie/" + id) + "?api_key=" + Uri.EscapeDataString(Token) + "&language=" + Uri.EscapeDataString(language ?? "en") +
                                "&append_to_response=casts,releases");
            MovieDetails details = json == null ? null : Read<MovieDetails>(json);
            if (details == null)
                return null;

            MovieMetadata movie = new MovieMetadata();
            movie.Source = ServiceName;
            movie.Title = details.title ?? "";
            movie.ShortDescription = details.overview ?? "";
            // The API gives one overview, so both descriptions get the same text.
            movie.LongDescription = details.overview ?? "";
            movie.ReleaseDate = ParseDate(details.release_date);
            if (details.genres != null && details.genres.Count > 0)
                movie.Genre = details.genres[0].name ?? "";
            if (details.production_companies != null && details.production_companies.Count > 0)
                movie.Studio = details.production_companies[0].name ?? "";
            if (details.casts != null)
            {
                if (details.casts.cast != null)
                    movie.Cast = Join(details.casts.cast.OrderBy(c => c.order).Take(10).Select(c => c.name));
                if (details.casts.crew != null)
                {
                    movie.Directors = Join(details.casts.crew.Where(c => c.job == "Director").Select(c => c.name));
                    movie.Producers = Join(details.casts.crew.Where(c => c.job == "Producer").Select(c => c.name));
                    // Writers are chosen by department rather than job, so every writing credit is
                    // included.
                    movie.ScreenWriters = Join(details.casts.crew.Where(c => c.department == "Writing").Select(c => c.name));
                }
            }
            if (details.releases != null && details.releases.countries != null)
            {
                // Prefers the US certification. Otherwise the first country that has a
                // certification is used, and the rating stays "" if none has one.
                ReleaseInfo release = details.releases.countries.FirstOrDefault(r => r.iso_3166_1 == "US" && !string.IsNullOrEmpty(r.certification))
                                      ?? details.releases.countries.FirstOrDefault(r => !string.IsNullOrEmpty(r.certification));
                if (release != null)
                    movie.Rating = release.certification;
            }
            if (!string.IsNullOrEmpty(details.poster_path))
            {
                ImagesConfiguration config = GetImages();
                // Cover URLs are only set when both the poster path and the image base URL are
                // known. Otherwise they stay "".
                if (config != null && !string.IsNullOrEmpty(config.base_url))
                {
                    movie.CoverArtSmallURL = config.base_url + PosterSize(config, false) + details.poster_path;
                    movie.CoverArtLargeURL = config.base_url + PosterSize(config, true) + details.poster_path;
                }
            }
            return movie;
        }

        private ImagesConfiguration GetImages()
        {
            if (images == null)
            {
                string json = Query(ServiceUrl("configuration") + "?api_key=" + Uri.EscapeDataString(Token));
                Configuration config = json == null ? null : Read<Configuration>(json);
                if (config != null)
                    images = config.images;
            }
            return images;
        }

        // small: w185 (or the second size), large: original (or the last size)
        private static string PosterSize(ImagesConfiguration config, bool large)
        {
            // Sizes [w92, w154, w185, original] give w185 and original. [w92, w154] give w154 for
            // both sizes. [w500] gives w500 for both.
            List<string> sizes = config.poster_sizes ?? new List<string>();
            if (sizes.Count == 0)
                return large ? "original" : "w185";
            if (large)
                return sizes.Contains("original") ? "original" : sizes[sizes.Count - 1];
            return sizes.Contains("w185") ? "w185" : sizes[Math.Min(1, sizes.Count - 1)];
        }

        private T Read<T>(string json) where T : class
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // Any failure to deserialize, including a malformed answer, becomes a
                    // TaggingServerException.
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new TaggingServerException(ServiceName + " sent an answer that cannot be read: " + ex.Message, ex);
            }
        }

        private static DateTime ParseDate(string text)
        {
            DateTime date;
            // "2010-07-16" parses, but "2010" or null gives MinValue, which means unknown.
            return DateTime.TryParseExact(text ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
        }

        private static string Join(IEnumerable<string> names)
        {
            // Empty names and repeated names are dropped before joining.
            return string.Join(", ", names.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray());
        }

        /// <summary>movie/{id} with append_to_response=casts,releases.</summary>
        [DataContract]
        class MovieDetails : Movie
        {
            [DataMember]
            public Cast casts { get; set; }
            [DataMember]
            public Releases releases { get; set; }
        }
    }
}
