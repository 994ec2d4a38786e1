using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization;
using elnoTo.Exceptions;
using System.Xml.XPath;

namespace elnoTo.Tagging
{
    [DataContract(Name = "TagService")]
    partial class TagServiceTagChimp : TagService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TagServiceTagChimp"/> class.
        /// </summary>
        public TagServiceTagChimp()
            : base()
        {
            // ServiceName is the name that Query puts in the TaggingServerException message.
            base.ServiceName = "TagChimp";
        }

        /// <summary>
        /// Searches the movie.
        /// </summary>
        /// <param name="query">The search.</param>
        /// <param name="language">The language abbreviation.</param>
        /// <param name="maxResults">The maximum number of results.</param>
        /// <param name="page">The page of results.</param>
        /// <returns></returns>
        public override List<TrackMetadata> SearchMovie(string query, string language, int maxResults, int page)
        {
            try
            {
                // Token and the search text are escaped so that a space, '&' or '=' in them cannot
                // split or end a query-string parameter.
                XmlDocument xml = QueryTagChimp("moviesearch", "?iamkey=" + Uri.EscapeDataString(Token) + "&search=" + Uri.EscapeDataString(query));
                return ParseXml(xml);
            }
            catch (Exception)
            {
                // Any failure here gives no results instead of an exception. This includes a
                // missing answer, bad XML, or a field value that Set cannot convert.
                return new List<TrackMetadata>();
            }
        }

        /// <summary>
        /// Parses the XML.
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns></returns>
        private List<TrackMetadata> ParseXml(XmlDocument t)
        {
            // Every element of the answer is visited, so a Match is found at any depth.
            XmlReader r = new XmlNodeReader(t);
            var matches = new List<TrackMetadata>();

            // ReadOuterXml leaves the reader on the node after the match (the next match, when they are adjacent)
            while (!r.EOF)
            {
                if (r.IsStartElement())
                {
                    if (r.Name == "Match")
                    {
                        TagChimpDef tempDef = new TagChimpDef(new XmlDocument());
                        // ReadOuterXml has already moved the reader on, so the continue below
                        // skips r.Read(), which would otherwise step over an adjacent Match.
                        string xmlString = r.ReadOuterXml();
                        // No resolver is set, so loading the fragment never fetches DTDs or
                        // external entities.
                        tempDef.XMLTagDef.XmlResolver = null;
                        tempDef.XMLTagDef.LoadXml(xmlString);

                        // Get returns null when the metadata has no Genre property; the type check
                        // skips that case before decoding HTML entities.
                        if (tempDef.Meta.Get("Genre") is string)
                        {
                            tempDef.Meta.Set("Genre", System.Web.HttpUtility.HtmlDecode(tempDef.Meta.Get("Genre") as string));
                        }

                        matches.Add(tempDef.Meta);
                        continue;
                    }
                }
                r.Read();
            }
            r.Close();

            return matches;
        }

        /// <summary>
        /// Searches the TV.
        /// </summary>
        /// <param name="show">The show.</param>
        /// <param name="episodeID">The episode ID.</param>
        /// <param name="episodeNumber">The episode number.</param>
        /// <param name="seasonNumber">The season number.</param>
        /// <param name="language">The language abbreviation.</param>
        /// <param name="seriesId">The series id.</param>
        /// <param name="maxResults">The maximum number of results.</param>
        /// <returns></returns>
        public override List<TrackMetadata> SearchTV(string show, string episodeID, int episodeNumber, int seasonNumber, string language, int seriesId, int maxResults)
        {
            try
            {
                // A negative season or episode number is sent as 0; for example, -1 becomes
                // "season=0".
                var query = "?iamkey=" + Uri.EscapeDataString(Token) + "&seriesname=" + Uri.EscapeDataString(show) + "&season=" + Math.Max(seasonNumber, 0) + "&episode=" + Math.Max(episodeNumber, 0);
                XmlDocument xml = QueryTagChimp("tvsearch", query);
                return ParseXml(xml);
            }
            catch (Exception)
            {
                return new List<TrackMetadata>();
            }
        }
    }
}
