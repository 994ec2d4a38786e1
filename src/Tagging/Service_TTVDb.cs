using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using elnoTo.Common;
using elnoTo.Exceptions;

namespace elnoTo.Tagging
{
    /// <summary>
    /// TheTVDB (its XML API): api/GetSeries.php finds series by name, api/{key}/series/{id}/all/{lang}.xml gives a
    /// series with its episodes, banners/ the artwork. Address (RootURL) and key (Token) come from TagServices.xml.
    /// </summary>
    [DataContract(Name = "TagService")]
    class TagServiceTTVDb : TagService
    {
        public TagServiceTTVDb()
            : base()
        {
            base.ServiceName = "TTVDb";
        }

        public override List<TrackMetadata> SearchTVSeries(string query, string language, int maxResults)
        {
            List<TrackMetadata> list = new List<TrackMetadata>();
            // The search URL carries no key. A null language is sent as "en".
            XmlDocument doc = QueryXml(ServiceUrl("api/GetSeries.php") + "?seriesname=" + Uri.EscapeDataString(query) + "&language=" + Uri.EscapeDataString(language ?? "en"));
            if (doc == null)
                return list;
            foreach (XmlNode node in doc.SelectNodes("/Data/Series"))
            {
                if (list.Count >= maxResults)
                    break;
                list.Add(ReadSeries(node));
            }
            return list;
        }

        public override List<TrackMetadata> SearchTV(string show, string episodeID, int episodeNumber, int seasonNumber, string language, int seriesId, int maxResults)
        {
            List<TrackMetadata> list = new List<TrackMetadata>();
            // A seriesId of 0 or less means the series is looked up by name first.
            if (seriesId <= 0)
            {
                // the series whose name is the show's, else the first one found
                List<TVSeriesMetadata> found = SearchTVSeries(show, language, 10).Cast<TVSeriesMetadata>().ToList();
                // Compares trimmed titles, ignoring case, among the first 10 found. If none
                // matches, the first result is used.
                TVSeriesMetadata series = found.FirstOrDefault(s => string.Equals(s.Title.Trim(), show.Trim(), StringComparison.OrdinalIgnoreCase)) ?? found.FirstOrDefault();
                if (series == null)
                    return list;
                seriesId = series.SeriesID;
            }
            XmlDocument doc = QueryXml(ServiceUrl("api/" + Uri.EscapeDataString(Token) + "/series/" + seriesId + "/all/" + Uri.EscapeDataString(language ?? "en") + ".xml"));
            if (doc == null)
                return list;
            XmlNode seriesNode = doc.SelectSingleNode("/Data/Series");
            if (seriesNode == null)
                return list;
            foreach (XmlNode node in doc.SelectNodes("/Data/Episode"))
            {
                if (list.Count >= maxResults)
                    break;
                // A season or episode number of 0 or less matches all. Number gives -1 for missing
                // text, so such episodes never pass a positive filter.
                if (seasonNumber > 0 && Number(Text(node, "SeasonNumber")) != seasonNumber)
                    continue;
                if (episodeNumber > 0 && Number(Text(node, "EpisodeNumber")) != episodeNumber)
                    continue;
                // The episodeID may be either the production code or TheTVDB's own episode id.
                if (!string.IsNullOrEmpty(episodeID) && Text(node, "ProductionCode") != episodeID && Text(node, "id") != episodeID)
                    continue;
                list.Add(ReadEpisode(seriesNode, node));
            }
            return list;
        }

        public override TVSeriesMetadata GetTVSeries(int seriesId, string language)
        {
            // This is the base record without "/all/", so it has no episodes.
            XmlDocument doc = QueryXml(ServiceUrl("api/" + Uri.EscapeDataString(Token) + "/series/" + seriesId + "/" + Uri.EscapeDataString(language ?? "en") + ".xml"));
            XmlNode node = doc == null ? null : doc.SelectSingleNode("/Data/Series");
            return node == null ? null : ReadSeries(node);
        }

        public override string GetTVSeriesArtwork(int seriesId, string language)
        {
            TVSeriesMetadata series = GetTVSeries(seriesId, language);
            // An empty artwork URL is reported as null.
            return series == null || series.ArtworkURL == "" ? null : series.ArtworkURL;
        }

        private TVSeriesMetadata ReadSeries(XmlNode node)
        {
            TVSeriesMetadata series = new TVSeriesMetadata();
            series.Source = ServiceName;
            // Uses seriesid when present, otherwise id. This gives -1 when neither parses.
            series.SeriesID = Number(Text(node, "seriesid") != "" ? Text(node, "seriesid") : Text(node, "id"));
            series.Title = Text(node, "SeriesName");
            series.Overview = Text(node, "Overview");
            // The poster is preferred over the banner.
            string art = Text(node, "poster") != "" ? Text(node, "poster") : Text(node, "banner");
            series.ArtworkURL = Banner(art);
            return series;
        }

        private MovieMetadata ReadEpisode(XmlNode series, XmlNode episode)
        {
            MovieMetadata movie = new MovieMetadata();
            movie.Source = ServiceName;
            movie.Title = Text(episode, "EpisodeName");
            movie.Show = Text(series, "SeriesName");
            movie.Season = Text(episode, "SeasonNumber");
            movie.Episode = Text(episode, "EpisodeNumber");
            movie.EpisodeID = Text(episode, "ProductionCode");
            // The "|" joins the two lists so List can split them together. A guest star who is
            // also in the regular cast appears once.
            movie.Cast = List(Text(series, "Actors") + "|" + Text(episode, "GuestStars"));
            movie.Directors = List(Text(episode, "Director"));
            movie.ScreenWriters = List(Text(episode, "Writer"));
            movie.Studio = Text(series, "Network");
            // Only the first of the "|"-separated genres is kept.
            string[] genres = Text(series, "Genre").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            movie.Genre = genres.Length > 0 ? genres[0].Trim() : "";
            movie.Rating = Text(series, "ContentRating");
            movie.ShortDescription = Text(episode, "Overview");
            movie.LongDescription = Text(episode, "Overview");
            DateTime aired;
            movie.ReleaseDate = DateTime.TryParseExact(Text(episode, "FirstAired"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out aired) ? aired : DateTime.MinValue;
            movie.CoverArtSmallURL = Banner(Text(episode, "filename"));
            movie.CoverArtLargeURL = Banner(Text(series, "poster"));
            // Without a series poster, the episode image is used for both sizes.
            if (movie.CoverArtLargeURL == "")
                movie.CoverArtLargeURL = movie.CoverArtSmallURL;
            return movie;
        }

        private XmlDocument QueryXml(string url)
        {
            string text = Query(url);
            if (text == null)
                return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(text);
                return doc;
            }
            catch (XmlException ex)
            {
                // Malformed XML becomes a TaggingServerException. A null answer gives null.
                throw new TaggingServerException(ServiceName + " sent an answer that cannot be read: " + ex.Message, ex);
            }
        }

        private string Banner(string path)
        {
            // Returns "" rather than null, so callers can test with == "".
            return string.IsNullOrEmpty(path) ? "" : ServiceUrl("banners/" + path);
        }

        private static string Text(XmlNode node, string name)
        {
            // The name is an XPath relative to the node. The result is trimmed, and "" when the
            // child is missing.
            XmlNode child = node.SelectSingleNode(name);
            return child == null ? "" : child.InnerText.Trim();
        }

        private static int Number(string text)
        {
            int number;
            // Returns -1 when the text is not a whole number, including "".
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : -1;
        }

        // TheTVDB's "|a|b|" lists as "a, b"
        private static string List(string text)
        {
            // "|a| b |a|" gives "a, b".
            return string.Join(", ", text.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != "").Distinct().ToArray());
        }
    }
}
