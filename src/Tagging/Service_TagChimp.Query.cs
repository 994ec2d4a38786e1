using System.Xml;

namespace elnoTo.Tagging
{
    partial class TagServiceTagChimp
    {
        /// <summary>
        /// Calls a TagChimp method (moviesearch, tvsearch) at the service's RootURL with the query string
        /// ("?iamkey=...&amp;..."); the answer is an XML document of &lt;Match&gt; elements, or null when it cannot be had.
        /// </summary>
        private XmlDocument QueryTagChimp(string method, string query)
        {
            // The query must begin with "?", because it is appended straight after the method path
            // that ServiceUrl builds.
            return FetchHTTPAsXml(ServiceUrl(method) + query);
        }
    }
}
