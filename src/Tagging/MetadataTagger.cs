/*
 * Finds metadata for video files by querying a list of tag services, then writes the best match
 * into a CachedFile and tags the MP4 on disk. RefreshServices builds the service list, configures
 * it from an XML settings document, and also fills the language list. The search methods then loop
 * over the active services in list order, merging their results. TagFile, TagFileAsTitle and
 * TagFileFromFileName build a query and pass it to TagVideoCore, which searches, applies the
 * chosen track with ApplySearchResult, sets the HD flag and writes the tags. Title queries are
 * cleaned by NormalizeTitle, which first reloads the ignored-word list whenever its file has
 * changed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Timers;
                    
 
using elnoTo.Common;
using elnoTo.MP4;
using elnoTo.Exceptions;
using System.Web;

namespace elnoTo.Tagging {
    /// <summary>
    /// Holds the configured tag services, the enabled languages and the ignored-word list as shared
    /// state. Every search and tagging method reads this state, and EnsureServicesLoaded fills the
    /// service list the first time it is needed.
    /// </summary>
    internal class MetadataTagger {
        /// <summary>
        /// Filled only by RefreshServices, which replaces the list's contents. After the sort its
        /// order is the order in which the search loops ask the services.
        /// </summary>
        private List<TagService> services = new List<TagService>();
        /// <summary>
        /// Holds only the languages marked Enabled in the settings document, sorted. It is cleared
        /// and rebuilt only when RefreshServices has a document to read.
        /// </summary>
        private List<Language> languages = new List<Language>();
        /// <summary>
        /// Used as regular-expression patterns by NormalizeTitle. It is rebuilt as the built-in
        /// defaults plus the non-blank lines of the ignore-words file.
        /// </summary>
        private List<string> ignoredWords = new List<string>();
        /// <summary>
        /// Starts at DateTime.MinValue, so any existing ignore-words file counts as newer on the
        /// first check and is loaded.
        /// </summary>
        private DateTime ignoredWordsLastWrite = DateTime.MinValue;
        public MetadataTagger() {
        }
        /// <summary>
        /// Rebuilds the ignored-word list when it is empty or when the file's last write time is
        /// later than the one recorded. For example, after an edit to the file the next
        /// NormalizeTitle call sees a newer timestamp and reloads. If the file is deleted after a
        /// load, the list is not empty and no newer timestamp is seen, so the old words stay in
        /// use.
        /// </summary>
        public void LoadIgnoredWords() {
            Logger.LogVerbose("Loading IgnoredWords file");
            bool reload = false;
            if (ignoredWords.Count == 0) reload = true;
            string path = Path.Combine(elnoTo.Common.ConfigurationStatic.ExecutingDirectory, elnoTo.Common.ConfigurationStatic.MetadataIgnoreWords);
            if (File.Exists(path)) {
                try {
                    FileInfo fileInfo = new FileInfo(path);
                    DateTime lastWrite = fileInfo.LastWriteTime;
                    // The timestamp is recorded before the reload happens. If reading the file
                    // then fails, the next call does not retry until the file changes again.
                    if (lastWrite > ignoredWordsLastWrite) {
                        //File was changed, reload
                        ignoredWordsLastWrite = lastWrite;
                        reload = true;
                    }
                }
                catch (Exception ex) {
                    Logger.LogVerbose("Error loading metadata ignore words: " + ex.ToString());
                }
            }
            if (!reload) return;
            Logger.LogVerbose("Adding ignore words");
            try {
                // The lock is on the list itself, so a concurrent reload cannot clear and refill
                // it at the same time. NormalizeTitle enumerates the list without this lock.
                lock (ignoredWords) {
                    // The built-in words are always added first. The file's words add to them and
                    // never replace them.
                    ignoredWords.Clear();
                    ignoredWords.Add("Stereo");
                    ignoredWords.Add("dvdrip");
                    ignoredWords.Add("720p");
                    ignoredWords.Add("1080p");
                    ignoredWords.Add("480p");
                    if (File.Exists(path)) {
                        using (StreamReader reader = new StreamReader(path)) {
                            while (reader.EndOfStream == false) {
                                string line = reader.ReadLine();
                                // Blank or whitespace-only lines are skipped. Other lines are
                                // added as read, untrimmed, so any surrounding spaces become part
                                // of the pattern.
                                if (line.Trim() != "") {
                                    Logger.LogVerbose("Added ignore word '" + line + "'");
                                    ignoredWords.Add(line);
                                }
                            }
                        }
                    }
                    else Logger.LogVerbose("Cannot find metadata ignore word file '" + ConfigurationStatic.MetadataIgnoreWords + "', using defaults");
                }
            }
            catch (Exception ex) {
                Logger.LogVerbose("Error adding metadata ignore words: " + ex.ToString());
            }
        }
        /// <summary>
        /// Returns the live list itself and not a copy. Changes made by a caller affect later
        /// searches, and RefreshServices clears the list the caller holds.
        /// </summary>
        public List<Language> Languages {
            get {
                return this.languages;
            }
        }
        /// <summary>
        /// Returns the live service list itself, so callers see the order and settings that
        /// RefreshServices last produced.
        /// </summary>
        public List<TagService> TagServices {
            get {
                return this.services;
            }
        }
        /// <summary>
        /// Clears Faulted on every service in the list. Any exception is only logged, which can
        /// leave some services still marked faulted.
        /// </summary>
        public void ClearFaults() {
            //Ensure each service is enabled
            try {
                foreach (TagService service in this.services) {
                    service.Faulted = false;
                }
            }
            catch (Exception ex) {
                Logger.LogVerbose("Error resetting Faulted on tagging services: " + ex.ToString());
            }
        }
        /// <summary>
        /// Loads services lazily, only when the list is empty. Once loaded, the list is not
        /// refreshed here, even if every service is inactive.
        /// </summary>
        public void EnsureServicesLoaded() {
            if (this.services.Count <= 0) {
                Logger.LogVerbose("Reloading services due to no services available");
                this.RefreshServices();
            }
        }
        /// <summary>
        /// Rebuilds the service list and marks every service inactive, hidden and "Not available".
        /// It then takes settings from the first source that works: the prerelease document on the
        /// central server, then the production document, then the local copy. Only services named
        /// in that document are enabled. If no source works, every service stays inactive and the
        /// language list keeps its old contents.
        /// </summary>
        public void RefreshServices() {
            //Create services
            // Nuke old, recreate
            this.services.Clear();
            this.services.Add(new TagServiceTMDb3());
            this.services.Add(new TagServiceTagChimp());
            this.services.Add(new TagServiceTTVDb());
            this.services.Add(new TagServiceDVDIDInfo());

            //By default, everything is hidden and inactive
            foreach (TagService service in this.services) {
                service.Active = false;
                service.Hidden = true;
                service.Comment = "Not available";
            }

            //Load settings file from DataDirectory/User/TagService.xml
            try {
                // Stays true unless the local copy is loaded. It decides whether the document is
                // written back to disk at the end.
                bool fetchedFromServer = true;
                string settingsPath = ConfigurationStatic.UserSpecificDirectory + "Settings" + Path.DirectorySeparatorChar + "TagServices.xml";

                Logger.LogVerbose("Attempting to retrieve Services file from central server"); 


                //Try to fetch from central server
                //Test first
                string url = ConfigurationStatic.TagServicesURL + "TagServicesPrerelease.xml";

                // A null result, and not an exception, is what moves the code on to the next
                // source. An exception here goes straight to the outer catch and skips the local
                // fallback.
                XmlDocument doc = TagService.FetchHTTPAsXml(url);

                //If Test doesnt exist, try the normal production one
                if (doc == null)
                {
                    Logger.LogVerbose("Attempted to connect to central server... test version doesnt exist, trying normal version");
                    url = ConfigurationStatic.TagServicesURL + "TagServices.xml";
                    doc = TagService.FetchHTTPAsXml(url);
                }

                // Both server requests returned null, so the local copy saved by an earlier
                // successful fetch is the last remaining source.
                if (doc == null)
                {
                    Logger.LogVerbose("Failed to connect to central server, falling back to local file");

                    //If no file exists, just break, allowing it to recreate/replace the file later
                    if (File.Exists(settingsPath))
                    {
                        doc = new XmlDocument();
                        // With the resolver set to null, the loaded XML cannot pull in external
                        // DTDs or entities.
                        doc.XmlResolver = null;
                        doc.Load(settingsPath);
                        fetchedFromServer = false;
                        Logger.LogVerbose("Loaded existing named TagServices File from local disk");
                    }
                    else
                        Logger.LogVerbose("Failed to retrieve TagServicesFile from both website and local disk, getting hardcoded");
                }



                if (doc != null) {
                    // Names are matched without regard to case, and the inner loop does not stop
                    // at the first match. If two nodes name the same service, the later node's
                    // values win. A node without one of the required attributes throws a
                    // NullReferenceException. That leaves earlier services configured, skips the
                    // language and save steps, and is handled by the outer catch.
                    foreach (XmlNode xmlNode in doc.SelectNodes("/TagServices/TagService")) {
                        string serviceName = xmlNode.Attributes["ServiceName"].Value;
                        foreach (TagService service in this.services) {
                            if ((service.ServiceName.ToLower() == serviceName.ToLower())) {
                                //Enabled
                                service.Active = Convert.ToBoolean(xmlNode.Attributes["Active"].Value);
                                service.Token = xmlNode.Attributes["Token"].Value;
                                service.Comment = xmlNode.Attributes["Comment"].Value;
                                service.Name = xmlNode.Attributes["Name"].Value;
                                service.RootURL = xmlNode.Attributes["RootURL"].Value;
                                service.ImageLink = xmlNode.Attributes["ImageLink"].Value;
                                service.ImageURL = xmlNode.Attributes["ImageURL"].Value;
                                service.Label = xmlNode.Attributes["Label"].Value;
                                service.Disclaimer = xmlNode.Attributes["Disclaimer"].Value;
                                service.Priority = Convert.ToInt32(xmlNode.Attributes["Priority"].Value);
                                service.SupportsMovies = Convert.ToBoolean(xmlNode.Attributes["SupportsMovies"].Value);
                                service.SupportsTV = Convert.ToBoolean(xmlNode.Attributes["SupportsTV"].Value);
                                service.SupportsMusic = Convert.ToBoolean(xmlNode.Attributes["SupportsMusic"].Value);
                                // SupportsDVDID and Hidden are optional attributes. A matched
                                // service becomes visible unless Hidden says otherwise.
                                if (xmlNode.Attributes["SupportsDVDID"] != null) service.SupportsDVDID = Convert.ToBoolean(xmlNode.Attributes["SupportsDVDID"].Value);
                                service.Hidden = false;
                                if (xmlNode.Attributes["Hidden"] != null) {
                                    service.Hidden = Convert.ToBoolean(xmlNode.Attributes["Hidden"].Value);
                                }
                            }
                        }
                    }
                    
                    //Sort by ID
                    this.services.Sort();
                    
                    Logger.LogVerbose("==============================");
                    int i = 1;
                    foreach(TagService service in this.services){
                        Logger.LogVerbose("ID: " + i + ", Name: " + service.ServiceName + ", Movies: " + service.SupportsMovies + ", TV: " + service.SupportsTV + ", Music: " + service.SupportsMusic + "");
                        i++;
                    }
                    Logger.LogVerbose("==============================");
                    // The language list is cleared only here, once a document has been parsed, so
                    // a failed refresh keeps the languages from before.
                    this.languages.Clear();
                    if (doc.SelectSingleNode("/TagServices/Languages") != null) {
                        foreach (XmlNode languageNode in doc.SelectNodes("/TagServices/Languages/Language")) {
                            Language item = new Language();
                            item.Abbreviation = languageNode.Attributes["Abbreviation"].Value;
                            item.EnglishName = languageNode.Attributes["EnglishName"].Value;
                            item.ISO639Code = languageNode.Attributes["ISO639Code"].Value;
                            item.Enabled = Convert.ToBoolean(languageNode.Attributes["Enabled"].Value);
                            if (item.Enabled) this.languages.Add(item);
                        }
                    }
                    this.languages.Sort();

                    // Saving the server copy gives the local fallback a recent document for a
                    // later run in which the server cannot be reached.
                    if (fetchedFromServer) //When true, doc was fetched from central server, needs to be saved
                    {
                        Logger.LogVerbose("Attempting to save TagServices.xml to disk");

                        //Save to disk
                        try
                        {
                            // The Settings folder may not exist yet. A failure while writing is
                            // logged and does not undo the services already configured.
                            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                            using (StreamWriter writer = new StreamWriter(settingsPath))
                            {
                                writer.Write(doc.OuterXml);
                            }
                            Logger.LogVerbose("Sucessfully saved TagServices.xml to disk");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogVerbose("Error writing TagServices.xml to disk: " + ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Catches any failure in fetching or parsing. The services keep whatever state
                // they had reached, which is at worst all inactive.
                Logger.LogVerbose("Error prefetching TagService.xml: " +  ex.ToString());
                
            }
        }
        /// <summary>
        /// Tags only files whose VideoKind is TV, searching by the file's programme name, episode
        /// number and series number. Any other kind returns null without searching.
        /// </summary>
        public CachedFile TagFile(CachedFile file, string serviceName, int limit, string language) {
          
            // A language of "en" is replaced by the configured MetadataLanguage parameter, so a
            // caller's default does not override the server setting.
            if (file.VideoKind == VideoKinds.TV) {
                // Change EN, Make sure EN follows normal setup
                if (language == "en") {
                    language = ServerState.Config.GetParameter(ParameterNames.MetadataLanguage);
                }

                return TagVideo(serviceName, language, file, file.Programme, "", file.EpisodeNumber, file.SeriesNumber, limit, 1);
             }
             return null;
        }
        /// <summary>
        /// Searches with the given title after NormalizeTitle and uses the language exactly as
        /// given. Episode, season and limit are all -1, and TaggedBy is cleared first.
        /// </summary>
        public CachedFile TagFileAsTitle(CachedFile file, string title, string serviceName, string language) {
            file.TaggedBy = "";
            return TagVideo(serviceName, language, file, this.NormalizeTitle(title), "", -1, -1, -1, 1);
        }
        /// <summary>
        /// Tries up to four queries in turn and stops at the first result whose TagError is not
        /// NotFound. The first query is the normalized file name, the second is that name passed
        /// through StripNumbers with dots and underscores removed, and the third and fourth do the
        /// same with file.Name. For example, "C:\videos\My.Film_720p.mp4" gives "My.Film_720p",
        /// which NormalizeTitle turns into "My Film".
        /// </summary>
        public CachedFile TagFileFromFileName(CachedFile file, string serviceName, string language) {
            try {
                if (file != null) {
                    if (file.Filename == "") {
                        Logger.LogVerbose("Missing filename, no metadata");
                        file.TagError = TaggingError.FileMissing;
                        return file;
                    }
                    file.TaggedBy = "";
                    FileInfo fileInfo = new FileInfo(file.Filename);
                    // Removes the extension text wherever it occurs in the name, not only at its
                    // end.
                    string title = fileInfo.Name.Replace(fileInfo.Extension, "");
                    title = this.NormalizeTitle(title);

                    // Change EN, Make sure EN follows normal setup
                    if (language == "en") {
                        language = ServerState.Config.GetParameter(ParameterNames.MetadataLanguage);
                    }

                    CachedFile result = null;
                    Logger.LogVerbose("TagVideo 1");
                    // A null result, for example from a DVDID kind, also counts as not found and
                    // leads to the next query.
                    result = this.TagVideo(serviceName, language, file, title, "", -1, -1, -1, 1);
                    if (result != null && result.TagError != TaggingError.NotFound) {
                        return result;
                    }
                    Logger.LogVerbose("TagVideo 2");
                    // NormalizeTitle has already turned dots and underscores into spaces. This
                    // second query adds the StripNumbers change to the same title.
                    title = title.StripNumbers();
                    title = title.Replace(".", "");
                    title = title.Replace("_", "");
                    result = this.TagVideo(serviceName, language, file, title, "", -1, -1, -1, 1);
                    if (result != null && result.TagError != TaggingError.NotFound) {
                        return result;
                    }
                    // The third and fourth attempts run only when the file already has a Name.
                    // Otherwise the second result is returned as it is.
                    if (file.Name != null && (file.Name != "")) {
                        Logger.LogVerbose("TagVideo 3");
                        title = this.NormalizeTitle(file.Name);
                        result = this.TagVideo(serviceName, language, file, title, "", -1, -1, -1, 1);
                        if (!(result != null && result.TagError != TaggingError.NotFound)) {
                            Logger.LogVerbose("TagVideo 4");
                            title = title.StripNumbers();
                            title = title.Replace(".", "");
                            title = title.Replace("_", "");
                            result = this.TagVideo(serviceName, language, file, title, "", -1, -1, -1, 1);
                        }
                        // When every attempt fails, the file itself is returned with TaggedBy
                        // empty, and its TagError is left as the last attempt set it.
                        if (!(result != null && result.TagError != TaggingError.NotFound)) {
                            Logger.LogVerbose("Nothing found");
                            result = file;
                            result.TaggedBy = "";
                        }
                        return result;
                    }
                    // Reached only when file.Name is empty. The second attempt's result is
                    // returned as it is, which may be null or a file marked NotFound.
                    Logger.LogVerbose("TagVideo 99");
                    return result;
                }
                Logger.LogVerbose("Tagging skipped, no file spec given");
                return null;
            } catch (Exception ex) {
                // An exception anywhere in the attempts marks the file FatalError. The file is
                // still returned so the caller can record that error.
                Logger.LogVerbose("Erorr tagging video: " + ex.ToString());
                file.TagError = TaggingError.FatalError;
                return file;
            }
        }
        /// <summary>
        /// Always searches page 0. Every caller in this class passes 1 as maxResults, so usually
        /// only the first service that returns anything is asked.
        /// </summary>
        private CachedFile TagVideo(string serviceName, string language, CachedFile file, string query, string upc, int episodeNumber, int seasonNumber, int limit, int maxResults) {
            return this.TagVideoCore(serviceName, language, file, query, upc, episodeNumber, seasonNumber, limit, maxResults, 0);
        }
        /// <summary>
        /// Searches according to the file's VideoKind, applies the chosen track to the file and
        /// sets its HD flag. It then stores ITunesManager.TagMp4File's result in TagError. Not
        /// finding anything gives NotFound and failing to apply the track gives TaggingFailed.
        /// TagFileFromFileName relies on NotFound to decide whether to try its next query.
        /// </summary>
        private CachedFile TagVideoCore(string serviceName, string language, CachedFile file, string query, string upc, int episodeNumber, int seasonNumber, int limit, int maxResults, int page) {
            VideoKinds videoKind = file.VideoKind;
            SearchMetadataResponse response = null;
            Logger.LogVerbose("CachedFile Type: " + videoKind.ToString() +  ", Query: " + query + ", UPC: " + upc + ", EpisodeNumber: " + episodeNumber + ", SeasonNumber: " + seasonNumber +  ", Limit: " + limit);
            Logger.LogVerbose("Language: " + language);
            // The log line below runs after the assignment, so it always prints "en".
            if (((language == null) || (language == ""))) {
                language = "en";
                Logger.LogVerbose("Defaulting metadata language to en for " + language);
            }
            try {
                switch (videoKind) {
                    // DVDID returns null rather than the file, so callers must handle a null
                    // result.
                    case VideoKinds.DVDID: {
                        Logger.LogVerbose("SearchType=DVDID, Unsupported");
                        return null;
                    }
                    case VideoKinds.Movie: {
                        response = this.SearchMovieOnServices(serviceName, language, query, maxResults, page);
                        break;
                    }
                    case VideoKinds.TV: {
                        response = this.SearchTV(serviceName, language, query, upc, episodeNumber, seasonNumber, limit, maxResults);
                        break;
                    }
                    default: {
                        Logger.LogVerbose("SearchType=UNKNOWN, Unsupported");
                        file.TagError = TaggingError.FatalError;
                        return file;
                    }
                }
                // An empty result list becomes NotFound, not an error, and the file is left
                // unchanged.
                if (response.Tracks.Count == 0) {
                    Logger.LogVerbose("No results");
                    file.TagError = TaggingError.NotFound;
                    return file;
                }
                try {                            
                    // ApplySearchResult runs before UpdateHDFlag, and both run before the MP4 is
                    // tagged, so the tags written come from the new values.
                    this.ApplySearchResult(response, ref file);
                    this.UpdateHDFlag(ref file);
                }   catch(Exception ex){
                    Logger.LogVerbose("Saving Metadata Failed: " + ex.ToString());
                    file.TagError = TaggingError.TaggingFailed;
                    return file;
                }

                    // TagMp4File's return value replaces any TagError set earlier, and the current
                    // Artwork is passed in.
                    file.TagError = ITunesManager.TagMp4File(file, true, file.Artwork, true);
                
                
            } catch (Exception ex) {
                // Any other exception, including one from tagging the MP4, is only logged, and the
                // file is returned with whatever TagError it already had.
                Logger.LogVerbose("TagVideoCore Error: " + ex.ToString());
            }
            return file;
        }
        /// <summary>
        /// Sets HD from the MP4's video height, with 720 or more counting as HD. For example,
        /// 1280x720 gives true and 720x576 gives false. SetHD is set in both cases, but only when
        /// the file exists and a resolution could be read.
        /// </summary>
        private void UpdateHDFlag(ref CachedFile file) {
            FileInfo fileInfo = new FileInfo(file.Filename);
            if (fileInfo.Exists) {
                MP4Tagger tagger = new MP4Tagger();
                FileInfoMP4 resolution = tagger.GetMP4Resolution(file);
                if (resolution != null) {
                    if (resolution.Height >= 720) {
                        Logger.LogVerbose(string.Concat(new object[] {
                            "Setting HD: ",
                            resolution.Width,
                            "x",
                            resolution.Height,
                            " to true"
                        }));
                        file.HD = true;
                        file.SetHD = true;
                    }
                    else {
                        file.HD = false;
                        file.SetHD = true;
                    }
                }
            }
        }
        /// <summary>
        /// Chooses one track from the response and copies its values into the file. Most fields are
        /// cleared first, so a non-empty value from the track always replaces what the file had.
        /// Comment, ContentRating, the episode and series numbers, and ReleaseDate are not cleared.
        /// Returns true whenever the response has tracks, even if no track could be chosen.
        /// </summary>
        public Boolean ApplySearchResult(SearchMetadataResponse response, ref CachedFile file) {
            if ((response.Tracks.Count > 0)) {
                // All three lookups run before the fields below are cleared, so FindTrack compares
                // the tracks against the file's existing Name, Programme and numbers.
                TrackMetadata firstTrack = this.FindTrack(file, response.Tracks, MetadataSlot.FirstTrack);
                TrackMetadata episodeTrack = this.FindTrack(file, response.Tracks, MetadataSlot.EpisodeMatch);
                TrackMetadata seriesTrack = this.FindTrack(file, response.Tracks, MetadataSlot.SeriesMatch);
                MovieMetadata movie = null;
                // The order of preference is an exact episode match, then a show-and-title match,
                // then the first track. Each cast assumes MovieMetadata, and any other type
                // throws, which TagVideoCore turns into TaggingFailed.
                if (episodeTrack != null) {
                    Logger.LogVerbose("Using episode match");
                    movie = (MovieMetadata)episodeTrack;
                }
                if ((movie == null) && (seriesTrack != null)) {
                    Logger.LogVerbose("Using Movie match");
                    movie = (MovieMetadata)seriesTrack;
                }
                if (movie == null) {
                    Logger.LogVerbose("Using normal track match");
                    movie = (MovieMetadata)firstTrack;
                }
                // Artwork and ArtworkThumbnail are cleared here as well, so cover art is always
                // fetched again for the new match.
                if (movie != null) {
                    file.DetailLevel = CachedFileDetailLevel.Full;
                    file.Name = "";
                    file.Description = "";
                    file.LongDescription = "";
                    file.EpisodeID = "";
                    file.Artist = "";
                    file.Genre = "";
                    file.Composer = "";
                    file.Album = "";
                    file.AlbumArtist = "";
                    file.Year = 0;
                    file.Artwork = null;
                    file.ArtworkThumbnail = null;
                    file.Programme = "";
                    file.Cast = "";
                    file.Producers = "";
                    file.Directors = "";
                    file.CoDirectors = "";
                    file.ScreenWriters = "";
                    file.Studio = "";
                    file.Artwork = null;
                    file.ArtworkThumbnail = null;
                    Logger.LogVerbose("Setting overall tracks: " + response.Tracks.Count.ToString() + ", Track : ");
                    Logger.LogVerbose("Setting movie: " + movie.ToString());
                    // Name was just cleared, so this check depends only on whether the track has a
                    // title.
                    if ((file.Name == "") && (movie.Title != "")) file.Name = movie.Title.SubstringEx(0xff);
                    file.TaggedBy = movie.Source;
                    if (file.VideoKind == VideoKinds.TV) {
                        if ((file.Programme == "") && (movie.Show != "")) file.Programme = movie.Show.SubstringEx(0xff);
                        if ((file.Artist == "") && (movie.Show != "")) file.Artist = movie.Show.SubstringEx(0xff);
                        if ((file.AlbumArtist == "") && (movie.Show != "")) file.AlbumArtist = movie.Show.SubstringEx(0xff);
                        // A usable Season adds a suffix. For example, Show "Blue Harbor" with
                        // Season "3" gives the Album "Blue Harbor Season 3", while a Season of
                        // "UNKNOWN" gives just "Blue Harbor".
                        if ((file.Album == "") && (movie.Show != "")) file.Album = movie.Show + ((movie.Season != null) && (movie.Season != "UNKNOWN") && (movie.Season != "") ? " Season " + movie.Season : "");
                        // Comment was not cleared above, so an existing comment is kept and the
                        // cast fills it only when it is empty.
                        if (((file.Comment == null) || (file.Comment == "")) && (movie.Cast != "")) file.Comment = movie.Cast.SubstringEx(0xff);
                    }
                    else   {
                        // For anything that is not TV, the cast goes into Artist. The length check
                        // against the cleared Cast passes whenever the cast is non-empty.
                        if (movie.Cast.Length > file.Cast.Length && movie.Cast != "") file.Artist = movie.Cast.SubstringEx(0xff);
                    }
                    if ((movie.Cast.Length > file.Cast.Length) && (movie.Cast != "")) file.Cast = movie.Cast;
                    if ((movie.Producers.Length > file.Producers.Length) && (movie.Producers != "")) {
                        file.Producers = movie.Producers;
                        // With AddBandToAlbumArtist set, AlbumArtist is overwritten with the
                        // producers, even for TV, where the show name was just placed there.
                        if (ServerState.Config.GetBoolParameter(ParameterNames.AddBandToAlbumArtist)) file.AlbumArtist = file.Producers;
                    }
                    if ((movie.Directors.Length > file.Directors.Length) && (movie.Directors != "")) file.Directors = movie.Directors;
                    if ((movie.Studio.Length > file.Studio.Length) && (movie.Studio != "")) file.Studio = movie.Studio;
                    if ((movie.ShortDescription.Length > file.Description.Length) && (movie.ShortDescription != "")) file.Description = movie.ShortDescription.SubstringEx(0xff);
                    if ((movie.LongDescription.Length > file.LongDescription.Length) && (movie.LongDescription != "")) file.LongDescription = movie.LongDescription;
                    file.ContentRating = movie.Rating;
                    int number;
                    // Episode and Season are strings. Values that do not parse, such as "UNKNOWN",
                    // leave the file's numbers as they were.
                    if (int.TryParse(movie.Episode, out number)) {
                        file.EpisodeNumber = number;
                        file.TrackNumber = file.EpisodeNumber;
                    }
                    if (int.TryParse(movie.Season, out number)) file.SeriesNumber = number;
                   // EpisodeID was cleared above, so with KeepEpisodeID on this always builds a
                   // new ID. If the track has no ID, one is built from up to five letters of the
                   // show name without spaces, in upper case, plus the series and episode numbers.
                   // For example, "Blue Harbor" with series 2 and episode 5 gives "BLUEHS2E5".
                   if (ServerState.Config.GetBoolParameter(ParameterNames.KeepEpisodeID)) {
                        if (file.EpisodeID == "") {
                            if (movie.EpisodeID != "") file.EpisodeID = movie.EpisodeID;
                            else {
                                string showCode = movie.Show.Replace(" ", "").ToUpper();
                                file.EpisodeID = showCode.Substring(0, Math.Min(5, showCode.Length)) + "S" + file.SeriesNumber + "E" + file.EpisodeNumber;
                            }
                        }
                    }
                    if ((file.Genre == "") && (movie.Genre != "")) file.Genre = movie.Genre.SubstringEx(0xff);
                    if ((movie.ScreenWriters.Length > file.Composer.Length) && (movie.ScreenWriters != "")) {
                        file.Composer = movie.ScreenWriters.SubstringEx(0xff);
                        file.ScreenWriters = movie.ScreenWriters;
                    }
                    // Both DateTime.MinValue and the MinValueUtc value from ExtensionMethods mean
                    // "no date", so neither is copied.
                    if (((file.Year == 0) && (movie.ReleaseDate != DateTime.MinValue)) && (movie.ReleaseDate != ExtensionMethods.MinValueUtc())) file.Year = movie.ReleaseDate.Year;
                    if ((movie.ReleaseDate != DateTime.MinValue) && (movie.ReleaseDate != ExtensionMethods.MinValueUtc())) file.ReleaseDate = movie.ReleaseDate;
                    // The track decides the file's kind from here on: a track with a show makes it
                    // TV and a track without one makes it Movie. This can change how the file is
                    // handled later.
                    if ((movie.Show == null) || (movie.Show == "")) file.VideoKind = VideoKinds.Movie; else file.VideoKind = VideoKinds.TV;
                    try {
                        // Fetching each size of cover art is done in its own try block, so a
                        // failed download leaves that image null and processing continues.
                        if (file.ArtworkThumbnail == null) file.ArtworkThumbnail = movie.FetchCoverArtSmall();
                    }
                    catch (Exception ex) {
                        Logger.LogVerbose("Error Fetching Small Cover Art URL: " + movie.CoverArtSmallURL + ", " + ex.ToString());
                    }
                    try {
                        if (file.Artwork == null) file.Artwork = movie.FetchCoverArtLarge();
                    } catch (Exception ex) {
                        Logger.LogVerbose("Error Fetching Large Cover Art URL: " + movie.CoverArtLargeURL + ", " + ex.ToString());
                    }
                    // If only one size was fetched, it fills in the other. The thumbnail is made
                    // square from the large image when only that image is present.
                    if ((file.Artwork == null) && (file.ArtworkThumbnail != null)) file.Artwork = file.ArtworkThumbnail;
                    if ((file.ArtworkThumbnail == null) && (file.Artwork != null)) {
                        //Thumbnail is the small picture
                        
                        file.ArtworkThumbnail = ImageUtils.GetSquareThumbnailImage(file.Artwork.ToImage()).ToBinary();
                    }
                }
                return true;
            }
            // Reached only for an empty track list. TagVideoCore already returns before calling
            // this in that case.
            Logger.LogVerbose("Unable to determine which track metadata is correct, using");
            return false;
        }
        /// <summary>
        /// Returns the first track for FirstTrack without checking its type. The other slots scan
        /// every track for one that is MovieMetadata and whose show, title or numbers match the
        /// file. Matching ignores case and surrounding spaces. Returns null when there is no match
        /// or the list is empty.
        /// </summary>
        private TrackMetadata FindTrack(CachedFile file, List<TrackMetadata> tracks, MetadataSlot slot) {
            if ((tracks.Count > 0)) {
                if ((slot == MetadataSlot.FirstTrack)) return tracks[0];
                foreach (TrackMetadata track in tracks) {
                    if (!(track is MovieMetadata)) Logger.LogVerbose("Incorrect track type"); 
                    else {
                        MovieMetadata movieMetadata = track as MovieMetadata;
                        if (movieMetadata != null) {
                            switch (slot) {
                                case MetadataSlot.EpisodeMatch:
                                    // For a Movie file an episode match only needs the title to
                                    // equal file.Name. For a TV file the show, episode and season
                                    // must all match.
                                    if (file.VideoKind == VideoKinds.Movie && movieMetadata.Title.ToLower().Trim() == file.Name.ToLower().Trim()) return track;
                                    if (file.VideoKind == VideoKinds.TV && movieMetadata.Show.ToLower().Trim() == file.Programme.ToLower().Trim() && int.TryParse(movieMetadata.Episode, out int episode) && episode == file.EpisodeNumber && int.TryParse(movieMetadata.Season, out int season) && season == file.SeriesNumber) return track;
                                    break;
                                case MetadataSlot.SeriesMatch:
                                    // A series match needs a TV file whose programme and name both
                                    // match the track, with no numbers compared.
                                    if (file.VideoKind == VideoKinds.TV && movieMetadata.Show.ToLower().Trim() == file.Programme.ToLower().Trim() && (file.Name.ToLower().Trim() == movieMetadata.Title.ToLower().Trim())) return track;
                                    break;
                            }

                        } else Logger.LogVerbose("Metadata track is null");
                    }
                } // foreach
            }
            return null;
        }
        /// <summary>
        /// Searches movies on page 0 with an optional service-name filter. Unlike TagVideo, it does
        /// not apply or save anything.
        /// </summary>
        public SearchMetadataResponse SearchMovie(string serviceName, string language, string query, int maxResults) {
            return this.SearchMovieOnServices(serviceName, language, query, maxResults, 0);
        }
        /// <summary>
        /// Asks each active service for at most one DVD-ID match. A TaggingServerException from a
        /// service is added to ErrorMessage as "Name: message", joined by "; ", and other
        /// exceptions propagate.
        /// </summary>
        public SearchMetadataResponse SearchByDvdId(string dvdId, int maxResults) {
            SearchMetadataResponse result = new SearchMetadataResponse();
            List<TrackMetadata> list = new List<TrackMetadata>();

            Logger.LogVerbose("Beginning MetadataSearch for DVD ID: " + dvdId);

            this.EnsureServicesLoaded();
            string errors = "";
            using (List<TagService>.Enumerator enumerator = this.services.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    TrackMetadata metadata;
                    TagService service = enumerator.Current;
                    if (service.Active) {
                        try {
                            metadata = service.SearchDVDID(dvdId);
                            if (metadata != null) list.Add(metadata);
                        } catch (TaggingServerException ex) {
                            errors += ((errors == "") ? "" : "; ") + service.ServiceName + ": " + ex.Message;
                        }
                    }
                    // The limit is checked after each service, including inactive ones, so the
                    // search stops once enough matches are collected.
                    if (list.Count >= maxResults) break;
                }
            }
            result.ErrorMessage = errors;
            result.Tracks = list;
            Logger.LogVerbose("MetadataFinder found " + result.Tracks.Count + " total DVD/Movies");
            return result;
        }
        /// <summary>
        /// Adds each active service's results to one list, in service order. An empty or null
        /// serviceName means all services, and any other value matches one service name without
        /// regard to case. Errors from a service are collected in ErrorMessage and do not stop the
        /// search.
        /// </summary>
        public SearchMetadataResponse SearchMovieOnServices(string serviceName, string language, string query, int maxResults, int page) {
            SearchMetadataResponse result = new SearchMetadataResponse();
            List<TrackMetadata> list = new List<TrackMetadata>();

            Logger.LogVerbose("Beginning Movie MetadataSearch");
            result.Tracks = list;

            // A blank query returns at once with an error message and an empty track list. An
            // empty track list is what TagVideoCore treats as NotFound.
            if (query.Trim() == "") {
                result.ErrorMessage = "Empty query string given";
                return result;
            }
            this.EnsureServicesLoaded();
            string errors = "";
            using (List<TagService>.Enumerator enumerator = this.services.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    TagService service = enumerator.Current;
                    if (service.Active && (serviceName == null || serviceName == "" || serviceName.ToLower() == service.ServiceName.ToLower())) {
                        try {
                            list.AddRange(service.SearchMovie(query, language, maxResults, page));
                        } catch (TaggingServerException ex) {
                            errors += ((errors == "") ? "" : "; ") + service.ServiceName + ": " + ex.Message;
                        }
                    }
                    // The count is checked only between services, so one service can go past
                    // maxResults. For example, with maxResults 1 a service returning 5 tracks
                    // leaves 5 in the list.
                    if (list.Count >= maxResults) break;
                }
            }
            result.ErrorMessage = errors;
            result.Tracks = list;
            Logger.LogVerbose("MetadataFinder found " + result.Tracks.Count + " total movies");
            return result;
        }
        /// <summary>
        /// Asks only the service named by serviceName, matched without regard to case and
        /// regardless of Active. It returns the last matching service's series, or null when none
        /// matches or the call throws. This method does not call EnsureServicesLoaded.
        /// </summary>
        public TVSeriesMetadata GetTVSeries(string serviceName, int seriesId, string language) {
            TVSeriesMetadata series = null;
            string errors = "";

            using (List<TagService>.Enumerator serviceEnum = this.services.GetEnumerator()) {
                while (serviceEnum.MoveNext()) {
                    TagService service = serviceEnum.Current;
                    if (service.ServiceName.ToLower() == serviceName.ToLower()) {
                        try {
                            series = service.GetTVSeries(seriesId, language);
                        } catch (TaggingServerException ex) {
                            errors += ((errors == "") ? "" : "; ") + service.ServiceName + ": " + ex.Message;
                        }
                    }
                }
            }
            return series;
        }
        /// <summary>
        /// Returns the first non-null artwork string from an active service, trying them in list
        /// order. It returns an empty string when every service returns null or throws.
        /// </summary>
        public string GetTVSeriesArtwork(int seriesId, string language) {
            String result = "";
            Logger.LogVerbose("Beginning MetadataSearch for TV Artwork:)");

            this.EnsureServicesLoaded();

            using (List<TagService>.Enumerator enumerator = this.services.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    TagService service = enumerator.Current;
                    if (service.Active) {
                        try {
                            result = service.GetTVSeriesArtwork(seriesId, language);
                            if (result != null)  return result;
                        } catch (TaggingServerException ex) {
                            Logger.LogVerbose("GetSeriesArtwork Error: " + ex.ToString());
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Merges TV series search results from active services in list order, skipping any null
        /// lists. As in the movie search, the limit is checked only after each service.
        /// </summary>
        public SearchMetadataResponse SearchTVSeries(string query, string language, int maxResults) {
            SearchMetadataResponse result = new SearchMetadataResponse();
            List<TrackMetadata> list = new List<TrackMetadata>();
            string errors = "";

            Logger.LogVerbose("Beginning TV Series MetadataSearch");

            this.EnsureServicesLoaded();
            foreach (TagService service in this.services)
            {
                if (service.Active) {
                    try {
                        List<TrackMetadata> serviceTracks = service.SearchTVSeries(query, language, maxResults);
                        if (serviceTracks != null) list.AddRange(serviceTracks);
                    } catch (TaggingServerException ex) {
                        errors += ((errors == "") ? "" : "; ") + service.ServiceName + ": " + ex.Message;
                    }
                }
                if (list.Count >= maxResults) break;
            }
            result.Tracks = list;
            result.ErrorMessage = errors;

            Logger.LogVerbose("MetadataFinder finished TV Series search");
            return result;
        }
        /// <summary>
        /// Searches every active service for TV tracks by query, UPC, episode, season and limit.
        /// Results are merged in service order, and errors from services are collected in
        /// ErrorMessage.
        /// </summary>
        public SearchMetadataResponse SearchTV(string serviceName, string language, string query, string upc, int episodeNumber, int seasonNumber, int limit, int maxResults) {
            SearchMetadataResponse result = new SearchMetadataResponse();
            List<TrackMetadata> list = new List<TrackMetadata>();

            Logger.LogVerbose("Beginning TV MetadataSearch");
            result.Tracks = list;

            // A blank query is only rejected when limit is not 0. With limit 0 the services are
            // asked even with an empty query.
            if (query.Trim() == "" && limit != 0) {
                result.ErrorMessage = "Empty query string given";
                return result;
            }
            this.EnsureServicesLoaded();
            string errors = "";
            using (List<TagService>.Enumerator enumerator = this.services.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    TagService service = enumerator.Current;
                    if (service.Active) {
                        try {
                            list.AddRange(service.SearchTV(query, upc, episodeNumber, seasonNumber, language, limit, maxResults));
                        } catch (TaggingServerException ex) {
                            errors += ((errors == "") ? "" : "; ") + service.ServiceName + ": " + ex.Message;
                        }
                    }
                    if (list.Count >= maxResults) break;
                }
            }
            result.ErrorMessage = errors;
            result.Tracks = list;
            Logger.LogVerbose("MetadataFinder found " + result.Tracks.Count + " total TV");
            return result;
        }
        /// <summary>
        /// Cleans a title into a search query. It reloads the ignored words if their file changed,
        /// turns underscores, dots and backslashes into spaces, removes each ignored word, removes
        /// "&gt;&gt;" followed by digits, and trims the result. For example,
        /// "My.Film_720p&gt;&gt;2" becomes "My Film" once the ending spaces are trimmed.
        /// </summary>
        protected string NormalizeTitle(string title) {
            Logger.LogVerbose("Before: " + title);
            this.LoadIgnoredWords();
            string normalized = title.Replace("_", " ");
            normalized = normalized.Replace(".", " ");
            normalized = normalized.Replace("\\", " ");
            // Each word is treated as a case-sensitive regular expression and is matched anywhere,
            // including inside longer words. So "720P" in upper case is not removed by the "720p"
            // default.
            using (List<string>.Enumerator enumerator = ignoredWords.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    string word = enumerator.Current;
                    normalized = Regex.Replace(normalized, word, " ");
                }
            }
            Regex numberSuffix = new Regex(@">>(\d+)");
            normalized = numberSuffix.Replace(normalized, " ");
            normalized = normalized.Trim();
            Logger.LogVerbose("After: " + normalized);
            return normalized;
        }
        /// <summary>
        /// Names which kind of match FindTrack looks for. ApplySearchResult tries EpisodeMatch
        /// first, then SeriesMatch, then FirstTrack.
        /// </summary>
        private enum MetadataSlot {
            FirstTrack=0,
            EpisodeMatch=1,
            SeriesMatch=2
        }
    }
}
