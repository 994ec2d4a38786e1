using System;
using System.Runtime.Serialization;

namespace elnoTo.Tagging
{
    /// <summary>A language the metadata can be searched in (from TagServices.xml).</summary>
    [DataContract]
    class Language : IComparable
    {
        /// <summary>The code the services take, e.g. "en".</summary>
        [DataMember]
        public string Abbreviation { get; set; }
        [DataMember]
        public string EnglishName { get; set; }
        [DataMember]
        public string ISO639Code { get; set; }
        [DataMember]
        public bool Enabled { get; set; }

        /// <summary>
        /// Sorts by English name, ignoring case. A null or a non-Language object sorts before every
        /// Language.
        /// </summary>
        public int CompareTo(object obj)
        {
            Language other = obj as Language;
            return other == null ? 1 : string.Compare(EnglishName, other.EnglishName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
