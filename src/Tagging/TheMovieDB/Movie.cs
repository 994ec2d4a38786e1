/*
 * Data contract types that a data contract serializer can fill from movie service responses:
 * search result pages, full movie details, cast and crew, release info by country, and image
 * configuration. No [DataMember] sets a Name, so each property name, in its lowercase and
 * underscore form, is also the member name the serializer matches. Nested types are reached
 * through list or object properties: a MovieSearchResults page holds MovieSearchResult entries,
 * and Movie extends MovieSearchResult with detail fields. The types hold data only and have no
 * behavior.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace elnoTo.Tagging.TheMovieDB
{
    /// <summary>
    /// One entry of a search page; Movie derives from this type, so every member here is also part
    /// of a full movie record.
    /// </summary>
    [DataContract]
    class MovieSearchResult
    {
        [DataMember]
        public bool adult { get; set; }
        [DataMember]
        public string backdrop_path { get; set; }
        /// <summary>
        /// Ids are held as long throughout, so values above the Int32 range still fit.
        /// </summary>
        [DataMember]
        public long id { get; set; }
        [DataMember]
        public string original_title { get; set; }
        /// <summary>
        /// Release date stays a string exactly as received; no date parsing happens in these types.
        /// </summary>
        [DataMember]
        public string release_date { get; set; }
        [DataMember]
        public string poster_path { get; set; }
        [DataMember]
        public double popularity { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public double vote_average { get; set; }
        [DataMember]
        public long vote_count { get; set; }
    }
    /// <summary>
    /// Paging envelope: page, total_pages and total_results tell the caller where this page sits
    /// among all results.
    /// </summary>
    [DataContract]
    class MovieSearchResults
    {
        [DataMember]
        public long page { get; set; }
        [DataMember]
        public List<MovieSearchResult> results { get; set; }
        [DataMember]
        public long total_pages { get; set; }
        [DataMember]
        public long total_results { get; set; }
    }
    /// <summary>
    /// The id is nullable, so a null in the data can be held instead of forcing a number.
    /// </summary>
    [DataContract]
    class Genre
    {
        [DataMember]
        public Nullable<Int64> id { get; set; }
        [DataMember]
        public string name { get; set; }
    }
    [DataContract]
    class Collection
    {
        [DataMember]
        public long id { get; set; }
        [DataMember]
        public string backdrop_path { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string poster_path { get; set; }
    }
    [DataContract]
    class ProductionCompany
    {
        [DataMember]
        public long id { get; set; }
        [DataMember]
        public string name { get; set; }
    }
    [DataContract]
    class ProductionCountry
    {
        [DataMember]
        public string iso_3166_1 { get; set; }
        [DataMember]
        public string name { get; set; }
    }
    /// <summary>
    /// One country's entry from the releases data, with its certification and release date as plain
    /// strings.
    /// </summary>
    [DataContract]
    class ReleaseInfo
    {
        [DataMember]
        public string iso_3166_1 { get; set; }
        [DataMember]
        public string certification { get; set; }
        [DataMember]
        public string release_date { get; set; }
    }
    /// <summary>
    /// Groups the per-country ReleaseInfo entries under the movie id.
    /// </summary>
    [DataContract]
    class Releases
    {
        [DataMember]
        public List<ReleaseInfo> countries { get; set; }
        [DataMember]
        public long id { get; set; }
    }
    [DataContract]
    class Language
    {
        [DataMember]
        public string iso_3166_1 { get; set; }
        [DataMember]
        public string name { get; set; }
    }
    /// <summary>
    /// Character and billing fields are kept exactly as delivered; order is not used to sort the
    /// list here.
    /// </summary>
    [DataContract]
    class CastMember
    {
        [DataMember]
        public string character { get; set; }
        [DataMember]
        public long id { get; set; }
        [DataMember]
        public long order { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string profile_path { get; set; }
    }
    [DataContract]
    class CrewMember
    {
        [DataMember]
        public string department { get; set; }
        [DataMember]
        public long id { get; set; }
        [DataMember]
        public string job { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string profile_path { get; set; }
    }
    /// <summary>
    /// Holds the cast and crew lists side by side, each as its own member type.
    /// </summary>
    [DataContract]
    class Cast
    {
        [DataMember]
        public List<CastMember> cast { get; set; }
        [DataMember]
        public List<CrewMember> crew { get; set; }
    }
    [DataContract]
    class Configuration
    {
        [DataMember]
        public ImagesConfiguration images { get; set; }
    }
    /// <summary>
    /// Image settings: the size lists and base_url are plain strings, and nothing here combines
    /// them with a path.
    /// </summary>
    [DataContract]
    class ImagesConfiguration
    {
        [DataMember]
        public List<string> backdrop_sizes { get; set; }
        [DataMember]
        public string base_url { get; set; }
        [DataMember]
        public List<string> poster_sizes { get; set; }
        [DataMember]
        public List<string> profile_sizes { get; set; }
    }

    /// <summary>
    /// Full movie record: inherits every search-result member and adds detail fields, all
    /// serialized together with the inherited members.
    /// </summary>
    [DataContract]
    class Movie : MovieSearchResult
    {
        [DataMember]
        public List<Collection> belongs_to_collection { get; set; }
        /// <summary>
        /// Budget and revenue are nullable, so a null value is kept as null rather than zero.
        /// </summary>
        [DataMember]
        public Nullable<Int64> budget { get; set; }
        [DataMember]
        public List<Genre> genres { get; set; }
        [DataMember]
        public string homepage { get; set; }
        [DataMember]
        public string imdb_id { get; set; }
        [DataMember]
        public string overview { get; set; }
        [DataMember]
        public List<ProductionCompany> production_companies { get; set; }
        [DataMember]
        public List<ProductionCountry> production_countries { get; set; }
        [DataMember]
        public Nullable<Int64> revenue { get; set; }
        /// <summary>
        /// Runtime is declared as a string, not a number, so callers must parse it themselves.
        /// </summary>
        [DataMember]
        public string runtime { get; set; }
        [DataMember]
        public List<Language> spoken_languages { get; set; }
        [DataMember]
        public string tagline { get; set; }
    }
}
