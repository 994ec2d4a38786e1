using System.Xml;

namespace elnoTo.Tagging
{
    /// <summary>
    /// One TagChimp &lt;Match&gt;: its child elements are named after the metadata fields (Title, Show, Season,
    /// Episode, Genre, Cast, Directors, ReleaseDate, CoverArtLargeURL, ...). Meta reads them once XMLTagDef is loaded.
    /// </summary>
    class TagChimpDef
    {
        private MovieMetadata meta;

        public TagChimpDef(XmlDocument xmlTagDef)
        {
            XMLTagDef = xmlTagDef;
        }

        public XmlDocument XMLTagDef { get; private set; }

        /// <summary>
        /// Meta is built on the first read and cached, so it must not be read before XMLTagDef is
        /// loaded. An empty document gives a MovieMetadata that holds only its Source.
        /// </summary>
        public TrackMetadata Meta
        {
            get
            {
                if (meta == null)
                {
                    meta = new MovieMetadata();
                    meta.Source = "TagChimp";
                    if (XMLTagDef.DocumentElement != null)
                    {
                        foreach (XmlNode node in XMLTagDef.DocumentElement.ChildNodes)
                        {
                            // Only element children count. Each one sets the field of the same
                            // name, ignoring case, and Set ignores unknown names. A repeated
                            // element keeps its last value.
                            if (node.NodeType == XmlNodeType.Element)
                                meta.Set(node.LocalName, node.InnerText);
                        }
                    }
                }
                return meta;
            }
        }
    }
}
