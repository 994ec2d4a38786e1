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
            base.ServiceName = "TagChimp";
        }

        /// <summary>
        /// Searches the movie.
        /// </summary>
        /// <param name="strSearch">The STR search.</param>
        /// <param name="strLanguageAbbreviation">The STR language abbreviation.</param>
        /// <param name="maxresults">The maxresults.</param>
        /// <param name="year">The year.</param>
        /// <returns></returns>
        public override List<TrackMetadata> SearchMovie(string strSearch, string strLanguageAbbreviation, int maxresults, int year)
        {
            try
            {
                XmlDocument xml = QueryTagChimp("moviesearch", "?iamkey=" + Uri.EscapeDataString(Token) + "&search=" + Uri.EscapeDataString(strSearch));
                return ParseXml(xml);
            }
            catch (Exception)
            {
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
                        string xmlString = r.ReadOuterXml();
                        tempDef.XMLTagDef.XmlResolver = null;
                        tempDef.XMLTagDef.LoadXml(xmlString);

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
        /// <param name="strShow">The STR show.</param>
        /// <param name="episodeID">The episode ID.</param>
        /// <param name="episodeNumber">The episode number.</param>
        /// <param name="seasonNumber">The season number.</param>
        /// <param name="strLanguageAbbreviation">The STR language abbreviation.</param>
        /// <param name="seriesId">The series id.</param>
        /// <param name="maxresults">The maxresults.</param>
        /// <returns></returns>
        public override List<TrackMetadata> SearchTV(string strShow, string episodeID, int episodeNumber, int seasonNumber, string strLanguageAbbreviation, int seriesId, int maxresults)
        {
            try
            {
                var strThreadQuery = "?iamkey=" + Uri.EscapeDataString(Token) + "&seriesname=" + Uri.EscapeDataString(strShow) + "&season=" + Math.Max(seasonNumber, 0) + "&episode=" + Math.Max(episodeNumber, 0);
                XmlDocument xml = QueryTagChimp("tvsearch", strThreadQuery);
                return ParseXml(xml);
            }
            catch (Exception)
            {
                return new List<TrackMetadata>();
            }
        }
    }
}
