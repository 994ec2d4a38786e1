using System;
using System.Runtime.Serialization;
using System.Xml;
using elnoTo.Exceptions;

namespace elnoTo.Tagging
{
    /// <summary>DVDID.info: finds a movie by the Windows DVD ID of a disc. Address and key come from TagServices.xml.</summary>
    [DataContract(Name = "TagService")]
    class TagServiceDVDIDInfo : TagService
    {
        public TagServiceDVDIDInfo()
            : base()
        {
            base.ServiceName = "DVDIDInfo";
        }

        public override TrackMetadata SearchDVDID(string dvdId)
        {
            XmlDocument doc;
            // Both the ID and the key are escaped because they go into the path and the query
            // string.
            string text = Query(ServiceUrl("dvdid/" + Uri.EscapeDataString(dvdId)) + "?key=" + Uri.EscapeDataString(Token));
            // A null answer means no movie, not an error.
            if (text == null)
                return null;
            try
            {
                doc = new XmlDocument();
                // With no resolver, loading never fetches external DTDs or entities named in the
                // answer.
                doc.XmlResolver = null;
                doc.LoadXml(text);
            }
            catch (XmlException ex)
            {
                throw new TaggingServerException(ServiceName + " sent an answer that cannot be read: " + ex.Message, ex);
            }
            // the disc's child elements are named after the metadata fields (Title, Genre, Studio, ReleaseDate, ...)
            MovieMetadata movie = new MovieMetadata();
            movie.Source = ServiceName;
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                // Only element children are copied. Text, whitespace and comment nodes are
                // skipped.
                if (node.NodeType == XmlNodeType.Element)
                    movie.Set(node.LocalName, node.InnerText);
            }
            return movie;
        }
    }
}
