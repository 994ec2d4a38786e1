using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;
using elnoTo.Common;

namespace elnoTo.Tagging
{
    /// <summary>
    /// An online metadata service (TMDb, TagChimp, TheTVDB, DVDID.info). Its address, key and what it offers come
    /// from the TagServices.xml list (MetadataTagger.RefreshServices); a search it does not offer finds nothing.
    /// </summary>
    [DataContract(Name = "TagService")]
    class TagService : IComparable
    {
        #region Settings from TagServices.xml

        /// <summary>
        /// RootURL and Token carry no DataMember, so they are never serialized with the service.
        /// </summary>
        [DataMember]
        public string ServiceName { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public bool Hidden { get; set; }
        [DataMember]
        public bool Faulted { get; set; }
        [DataMember]
        public string Comment { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public string Disclaimer { get; set; }
        [DataMember]
        public string ImageLink { get; set; }
        [DataMember]
        public string ImageURL { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public bool SupportsMovies { get; set; }
        [DataMember]
        public bool SupportsTV { get; set; }
        [DataMember]
        public bool SupportsMusic { get; set; }
        [DataMember]
        public bool SupportsDVDID { get; set; }

        /// <summary>The service's address, e.g. http://api.example.org/3/ (kept on the server).</summary>
        public string RootURL { get; set; }

        /// <summary>The service's API key (kept on the server).</summary>
        public string Token { get; set; }

        #endregion

        /// <summary>
        /// DataContractSerializer does not run constructors, so a deserialized service has null
        /// strings until they are set. ServiceUrl allows for a null RootURL.
        /// </summary>
        protected TagService()
        {
            ServiceName = "";
            Name = "";
            Comment = "";
            Label = "";
            Disclaimer = "";
            ImageLink = "";
            ImageURL = "";
            RootURL = "";
            Token = "";
        }

        /// <summary>Services sort by their Priority in the list.</summary>
        public int CompareTo(object obj)
        {
            TagService other = obj as TagService;
            // Null, or anything that is not a TagService, compares as smaller, so this service
            // sorts after it. Equal priorities give 0, and List.Sort does not keep the order of
            // equal items.
            return other == null ? 1 : Priority.CompareTo(other.Priority);
        }

        #region Searches (a service overrides those it offers)

        /// <summary>
        /// Searches a service does not override return an empty list; the single-result lookups
        /// below return null.
        /// </summary>
        public virtual List<TrackMetadata> SearchMovie(string query, string language, int maxResults, int page)
        {
            return new List<TrackMetadata>();
        }

        public virtual List<TrackMetadata> SearchTV(string show, string episodeID, int episodeNumber, int seasonNumber, string language, int seriesId, int maxResults)
        {
            return new List<TrackMetadata>();
        }

        public virtual List<TrackMetadata> SearchTVSeries(string query, string language, int maxResults)
        {
            return new List<TrackMetadata>();
        }

        public virtual TrackMetadata SearchDVDID(string dvdId)
        {
            return null;
        }

        public virtual TVSeriesMetadata GetTVSeries(int seriesId, string language)
        {
            return null;
        }

        public virtual string GetTVSeriesArtwork(int seriesId, string language)
        {
            return null;
        }

        #endregion

        #region HTTP

        /// <summary>The service's address joined with a path (RootURL ends with or without '/').</summary>
        protected string ServiceUrl(string path)
        {
            return (RootURL ?? "").TrimEnd('/') + "/" + path.TrimStart('/');
        }

        /// <summary>The document at the URL, or null when it cannot be fetched or read.</summary>
        public static XmlDocument FetchHTTPAsXml(string url)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Without a resolver, a DTD or external entity in the answer is never fetched.
                doc.XmlResolver = null;
                // An empty or non-XML body throws here and is logged below; the caller gets null.
                doc.LoadXml(FetchHTTP(url));
                return doc;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not fetch " + url + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>The text at the URL; a failure throws (WebException, ...).</summary>
        public static string FetchHTTP(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Both values are in milliseconds: 15 s for the response, and 15 s for each read of
            // the body.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "elnoTo/" + ConfigurationStatic.Version;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The bytes at the URL (artwork); a failure throws.</summary>
        public static byte[] FetchHTTPAsBytes(string url)
        {
            // No timeout is set here, unlike FetchHTTP.
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }

        /// <summary>Fetches from the service; a service that does not answer throws TaggingServerException.</summary>
        protected string Query(string url)
        {
            try
            {
                return FetchHTTP(url);
            }
            catch (WebException ex)
            {
                // A 404 counts as "nothing found" and returns null without faulting the service.
                // Any other WebException, including a timeout with no response, sets Faulted.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                // Faulted stays set; nothing in this class clears it.
                Faulted = true;
                throw new elnoTo.Exceptions.TaggingServerException(ServiceName + " did not answer: " + ex.Message, ex);
            }
        }

        #endregion
    }
}
