/*
 * Reads an XML music library into nested dictionaries, then uses it to build track and playlist
 * maps and to push play data and playlist membership to the server's cached files. LoadLibrary
 * drives a forward-only XmlTextReader through the recursive ReadEntries, which turns each track
 * dictionary into a CachedFile via ParseTrack and builds Playlist objects and index entries as
 * each playlist's item array is read; the results live in tracksById, playlistFiles, playlists,
 * fileIndex and libraryData. WriteLibraryReport and SyncPlaylists both need libraryData from a
 * completed LoadLibrary and libraryFile, which only LoadXmlDocument sets, so they expect
 * LoadXmlDocument and then LoadLibrary to have run first. Both resolve library entries to server
 * files through FindCachedFile, write a plain-text report to the export path, and restore the
 * server status they found in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Threading;
using elnoTo.DAO;
using elnoTo.Common;
using elnoTo.Agents;
using elnoTo.WCF;

namespace elnoTo
{
    /// <summary>
    /// Holds the parsed library as shared mutable state; each LoadLibrary call clears and refills
    /// tracksById, playlistFiles and playlists and replaces libraryData, but keeps fileIndex and
    /// libraryFile.
    /// </summary>
    class LibraryImporter
    {
        /// <summary>
        /// Set by every LoadXmlDocument attempt, even one that then fails; its FullName goes into
        /// the report headers and server messages of both report methods.
        /// </summary>
        FileInfo libraryFile;

        /// <summary>
        /// Exposes the index that ReadEntries fills through AddFileToIndexes, once per distinct
        /// file per playlist; nothing in this class clears or replaces it.
        /// </summary>
        internal CachedFileIndex FileIndex
        {
            get
            {
                return fileIndex;
            }
        }

        // Key on the 1st dictionary is the playlist
        // Key on the 2nd dictionary is the persistent ID
        public Dictionary<ulong, Dictionary<ulong, CachedFile>> GetFilesByPlaylist()
        {
            // Returns the live field rather than a copy; bucket 0 holds every parsed track by
            // persistent ID, and each other key is a playlist's persistent ID.
            return playlistFiles;
        }

        // Format and checks the dictionary from the XML file
        private CachedFile ParseTrack(Dictionary<string, object> arrTrack)
        {
            // Fields whose key is missing keep the CachedFile defaults, except PlayCount, Year,
            // TrackNumber and TrackCount, which are set to 0 explicitly; integers arrive as long
            // and dates as DateTime, because that is how ReadEntries stores them.
            CachedFile cf = new CachedFile();

            // Name is read outside the try so that the failure log below can still show which
            // track broke.
            if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(19364)))
                ((MiniCachedFile)cf).Name = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(19364)];
            // The first conversion that throws stops all later assignments, but fields already set
            // stay and the partly filled object is still returned rather than null. The closing
            // ObjectID/DatabaseID lookup has no presence check, so a track without that key also
            // lands in the catch with its IDs left as the constructor set them, and ReadEntries
            // then uses that ObjectID as the tracksById key.
            try
            {
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(56381)))
                    cf.LastByteSize = Convert.ToInt64(arrTrack[EmbeddedResourceLoader.GetCachedString(56381)]);

                // The location value is handled in up to three steps: Uri conversion, prefix
                // removal, then a leading-character check.
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90996)))
                {
                    string source = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(90996)];

                    #region Parse Path
                    // Only a value whose lowercase form contains the GetCachedString(90686) marker
                    // goes through Uri; LocalPath returns the unescaped form, so a %20 in the
                    // value becomes a space. Values without the marker are stored verbatim.
                    if (source.ToLower().Contains(EmbeddedResourceLoader.GetCachedString(90686)))
                    {
                        Uri uri = new Uri(source);
                        source = uri.LocalPath;

                        // The prefix test is case-insensitive, and the number of characters
                        // removed is the length of the GetCachedString(90657) string.
                        if (source.ToLower().StartsWith(EmbeddedResourceLoader.GetCachedString(90678)))
                            source = source.Substring(EmbeddedResourceLoader.GetCachedString(90657).Length);
                        // A path starting with GetCachedString(90717) is kept whole; one starting
                        // with GetCachedString(19206) loses only its first character; anything
                        // else is kept as it is.
                        if (source.StartsWith(EmbeddedResourceLoader.GetCachedString(90717)))
                            ((MiniCachedFile)cf).Filename = source;
                        else
                            if (source.StartsWith(EmbeddedResourceLoader.GetCachedString(19206)))
                                ((MiniCachedFile)cf).Filename = source.Substring(1);
                            else
                                ((MiniCachedFile)cf).Filename = source;
                    }
                    else
                        ((MiniCachedFile)cf).Filename = source;
                    #endregion
                }

                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(56407)))
                    ((MiniCachedFile)cf).Album = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(56407)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90706)))
                    ((MiniCachedFile)cf).AlbumArtist = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(90706)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(56393)))
                    ((MiniCachedFile)cf).Artist = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(56393)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(82535)))
                    ((MiniCachedFile)cf).Genre = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(82535)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90701)))
                    ((MiniCachedFile)cf).PlayCount = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90701)]);
                else
                    ((MiniCachedFile)cf).PlayCount = 0;
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90746)))
                    ((MiniCachedFile)cf).Rating = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90746)]);
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90739)))
                    ((MiniCachedFile)cf).Composer = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(90739)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90730)))
                    cf.Year = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90730)]);
                else
                    cf.Year = 0;
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90733)))
                    ((MiniCachedFile)cf).TrackNumber = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90733)]);
                else
                    ((MiniCachedFile)cf).TrackNumber = 0;
                // ToUInt32 throws OverflowException on a negative count, which lands in the catch
                // below and ends parsing of this track.
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90520)))
                    ((MiniCachedFile)cf).TrackCount = Convert.ToUInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90520)]);
                else
                    ((MiniCachedFile)cf).TrackCount = 0;
                // These direct casts only succeed if ReadEntries stored the value from a date
                // element; any other element type raises InvalidCastException into the catch.
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90516)))
                    ((MiniCachedFile)cf).DateAdded = (DateTime)arrTrack[EmbeddedResourceLoader.GetCachedString(90516)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90497)))
                    ((MiniCachedFile)cf).LastModifiedDate = (DateTime)arrTrack[EmbeddedResourceLoader.GetCachedString(90497)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90547)))
                    ((MiniCachedFile)cf).Programme = (String)arrTrack[EmbeddedResourceLoader.GetCachedString(90547)];
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90548)))
                    ((MiniCachedFile)cf).SeriesNumber = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90548)]);
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90541)))
                    ((MiniCachedFile)cf).EpisodeNumber = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90541)]);
                // Integer division truncates: a stored 245678 becomes 245, and the int cast is
                // applied only after the division.
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90591)))
                    ((MiniCachedFile)cf).Duration = (int)(Convert.ToInt64(arrTrack[EmbeddedResourceLoader.GetCachedString(90591)]) / 1000);
                // The persistent ID is parsed as bare hexadecimal: "00000000000000FF" gives 255,
                // while a "0x" prefix makes Parse throw.
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90580)))
                {
                    ((MiniCachedFile)cf).PersistentID = UInt64.Parse((String)arrTrack[EmbeddedResourceLoader.GetCachedString(90580)], System.Globalization.NumberStyles.HexNumber);
                }
                // The second flag is only consulted when the first is true: both true gives
                // MusicVideo, only the first gives Movie, and a missing or false first flag gives
                // None whatever the second says.
                if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90566)) && Convert.ToBoolean(arrTrack[EmbeddedResourceLoader.GetCachedString(90566)]))
                {
                    ((MiniCachedFile)cf).VideoKind = VideoKinds.Movie;
                    if (arrTrack.ContainsKey(EmbeddedResourceLoader.GetCachedString(90620)) && Convert.ToBoolean(arrTrack[EmbeddedResourceLoader.GetCachedString(90620)]))
                        ((MiniCachedFile)cf).VideoKind = VideoKinds.MusicVideo;
                }
                else
                    ((MiniCachedFile)cf).VideoKind = VideoKinds.None;

                ((MiniCachedFile)cf).ObjectID = ((MiniCachedFile)cf).DatabaseID = Convert.ToInt32(arrTrack[EmbeddedResourceLoader.GetCachedString(90612)]);
            }
            catch (Exception e)
            {
                // Failures are only logged verbosely; the caller gets no signal that parsing was
                // cut short.
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90595) + ((MiniCachedFile)cf).Name + EmbeddedResourceLoader.GetCachedString(5725) + e.ToString());
            }

            return cf;
        }

        // Removes whitespace
        private void SkipWhitespace(XmlTextReader xt)
        {
            // Reads at least one node unless already at EOF, and stops on the first non-whitespace
            // node, which becomes current, so each call steps past exactly one meaningful node.
            // From a key start element, one call lands on its text, the next on the key's end
            // element, and a third on the following value element.
            while (!xt.EOF && xt.Read() && xt.NodeType == XmlNodeType.Whitespace)
                ;
        }

        /// <summary>
        /// Reads the sibling entries at the reader's current depth into a dictionary and returns
        /// once the depth changes, which happens on reaching the parent's end element; the reader
        /// must already be on the first child. strNamePrefix is the chain of parent keys joined
        /// with the GetCachedString(26090) separator, and it is what tells track and playlist data
        /// apart.
        /// </summary>
        public Dictionary<String, object> ReadEntries(String strNamePrefix, XmlTextReader argv)
        {
            Dictionary<String, object> settings = new Dictionary<string, object>();

            int currDepth = argv.Depth;
            while (!argv.EOF && argv.Depth == currDepth)
            {
                bool bAdd = false;
                object obj = null;
                String key = "";

                #region Parse Plist Data
                #region Key
                // A key element: take its text, then step onto the value element after it; bAdd
                // ends up true on this path whatever the value type.
                if (argv.Name == EmbeddedResourceLoader.GetCachedString(76998))
                {
                    SkipWhitespace(argv);
                    key = argv.Value;
                    SkipWhitespace(argv);
                    SkipWhitespace(argv);


                    #region Primitive Data Type
                    // A non-empty primitive element is read to its text and left on its end
                    // element; an empty element is not read further. Integers are stored as long,
                    // so consumers need Convert rather than an int cast. Unrecognised element
                    // names are logged and stored with a null value, except
                    // GetCachedString(90447), which is stored as null without logging.
                    String nodeName = argv.Name;
                    String value = "";
                    if (nodeName != EmbeddedResourceLoader.GetCachedString(90414)
                        && nodeName != EmbeddedResourceLoader.GetCachedString(90401))
                    {
                        if (!argv.IsEmptyElement)
                        {
                            argv.Read();
                            value = argv.Value;
                            SkipWhitespace(argv);
                        }

                        // Integer
                        if (nodeName == EmbeddedResourceLoader.GetCachedString(90459))
                            obj = Convert.ToInt64(value);
                        // String
                        else if (nodeName == EmbeddedResourceLoader.GetCachedString(90451))
                            obj = value;
                        // Date
                        else if (nodeName == EmbeddedResourceLoader.GetCachedString(90452))
                            obj = DateTime.Parse(value);
                        // True
                        else if (nodeName == EmbeddedResourceLoader.GetCachedString(91211))
                            obj = true;
                        // False
                        else if (nodeName == EmbeddedResourceLoader.GetCachedString(91060))
                            obj = false;
                        else if (nodeName != EmbeddedResourceLoader.GetCachedString(90447))
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90434) + argv.Name);
                    }
                    #endregion
                    #region Dictionary
                    else if (nodeName == EmbeddedResourceLoader.GetCachedString(90414))
                    {
                        // Step onto the dictionary's first child so the recursive call works at
                        // the child depth; when it returns, the reader sits on this dictionary's
                        // end element.
                        SkipWhitespace(argv);
                        obj = ReadEntries(strNamePrefix + EmbeddedResourceLoader.GetCachedString(26090) + key, argv);

                        #region Add Track to Tracks List
                        // A dictionary read directly under the path GetCachedString(90472) is
                        // treated as a track: it is parsed and registered by ObjectID and, in
                        // bucket 0, by persistent ID. Both Add calls throw on a repeated key, and
                        // nothing here catches that, so the whole load ends.
                        if (strNamePrefix == EmbeddedResourceLoader.GetCachedString(90472))
                        {
                            CachedFile cachedFile = ParseTrack((Dictionary<string, object>)obj);
                            tracksById.Add(((MiniCachedFile)cachedFile).ObjectID, cachedFile);
                            playlistFiles[0].Add(((MiniCachedFile)cachedFile).PersistentID, cachedFile);
                        }
                        #endregion


                        if ((strNamePrefix + EmbeddedResourceLoader.GetCachedString(26090) + key).Contains(EmbeddedResourceLoader.GetCachedString(90469)))
                        {
                            Logger.LogVerbose("");
                        }
                    }
                    #endregion
                    #region Array
                    else if (nodeName == EmbeddedResourceLoader.GetCachedString(90401))
                    {
                        // Each array item is read as a dictionary by a recursive call at the item
                        // depth; when the first node after the array start is already its end
                        // element, the result is an empty list.
                        List<object> listObj = new List<object>();
                        SkipWhitespace(argv);
                        int currDepth2 = argv.Depth;

                        if (argv.NodeType != XmlNodeType.EndElement)
                        {
                            while (!argv.EOF && argv.Depth == currDepth2)
                            {
                                SkipWhitespace(argv);
                                Dictionary<String, object> dic = ReadEntries(strNamePrefix + EmbeddedResourceLoader.GetCachedString(26090) + key, argv);
                                listObj.Add(dic);
                                SkipWhitespace(argv);
                            }
                        }

                        obj = listObj;


                        // Playlists are built here, while a playlist's item array is read, from
                        // the entries of the same playlist dictionary read so far; any name, id or
                        // persistent-ID key that appears after the array in the file is not yet in
                        // settings. A dictionary holding the GetCachedString(90255) key gets no
                        // Playlist at all.
                        if ((strNamePrefix + EmbeddedResourceLoader.GetCachedString(26090) + key).Contains(EmbeddedResourceLoader.GetCachedString(90469)))
                        {
                            Logger.LogVerbose("");
                            if (settings.ContainsKey(EmbeddedResourceLoader.GetCachedString(90259)))
                            {
                                if (!settings.ContainsKey(EmbeddedResourceLoader.GetCachedString(90255)))
                                {
                                    Playlist pl = new Playlist();
                                    pl.Name = "";

                                    if (settings.ContainsKey(EmbeddedResourceLoader.GetCachedString(19364)))
                                        pl.Name = Convert.ToString(settings[EmbeddedResourceLoader.GetCachedString(19364)]);
                                    // Only the id key is checked by the outer condition; the
                                    // persistent-ID key is read without a check, so its absence
                                    // throws out of ReadEntries and aborts LoadLibrary.
                                    pl.PlaylistId = Convert.ToInt32(settings[EmbeddedResourceLoader.GetCachedString(90259)]);
                                    pl.PersistentID = UInt64.Parse((String)settings[EmbeddedResourceLoader.GetCachedString(90240)], System.Globalization.NumberStyles.HexNumber);
                                    // Any value under GetCachedString(90281) makes the playlist
                                    // Smart, and the number picks the special kind: for example,
                                    // 10 gives Music and 7 gives NA. Convert.ToInt16 throws if the
                                    // stored long exceeds the short range.
                                    if (settings.ContainsKey(EmbeddedResourceLoader.GetCachedString(90281)))
                                    {
                                        pl.Kind = PlaylistKind.Smart;
                                        switch (Convert.ToInt16(settings[EmbeddedResourceLoader.GetCachedString(90281)]))
                                        {
                                            case 4: pl.SpecialKind = PlaylistSpecialKind.Movies; break;
                                            case 2: pl.SpecialKind = PlaylistSpecialKind.Podcasts; break;
                                            case 3: pl.SpecialKind = PlaylistSpecialKind.Audiobooks; break;
                                            case 10: pl.SpecialKind = PlaylistSpecialKind.Music; break;
                                            case 5: pl.SpecialKind = PlaylistSpecialKind.TVShows; break;
                                            default: pl.SpecialKind = PlaylistSpecialKind.NA; break;
                                        }
                                    }
                                    else
                                        pl.Kind = PlaylistKind.Standard;

                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90334) + pl.Name + EmbeddedResourceLoader.GetCachedString(29978));
                                    // Count is the number of array items including repeats, so 5
                                    // items naming one track twice give Count 5 but only 4 entries
                                    // in cachedFiles.
                                    pl.Count = listObj.Count;

                                    // Dictionary.Add throws on a second playlist with the same
                                    // persistent ID.
                                    playlists.Add(pl.PersistentID, pl);
                                    Dictionary<ulong, CachedFile> cachedFiles = new Dictionary<ulong, CachedFile>();
                                    foreach (Dictionary<String, object> track in listObj)
                                    {
                                        // Each item's track id must already be in tracksById, so
                                        // tracks have to appear earlier in the file than
                                        // playlists; an unknown id throws KeyNotFoundException.
                                        // The id is narrowed to int and widened to long to match
                                        // the ObjectID keys.
                                        long id = Convert.ToInt32(track[EmbeddedResourceLoader.GetCachedString(90612)]);
                                        CachedFile cf = tracksById[id];

                                        // Repeated tracks are skipped, so each file enters this
                                        // playlist's map and the index once.
                                        if (cachedFiles.ContainsKey(((MiniCachedFile)cf).PersistentID))
                                        { continue; }

                                        cachedFiles.Add(((MiniCachedFile)cf).PersistentID, cf);
                                        fileIndex.AddFileToIndexes(pl.PersistentID, cf);
                                    }

                                    // Stored under the playlist's persistent ID, alongside bucket
                                    // 0, which holds all tracks.
                                    playlistFiles.Add(pl.PersistentID, cachedFiles);
                                }
                            }
                        }
                    }
                    #endregion
                    #endregion
                    // Every key path reaches here, so entries with unrecognised values are still
                    // stored, with null.
                    bAdd = true;
                }
                else if (argv.Name == EmbeddedResourceLoader.GetCachedString(90414) || argv.Name == EmbeddedResourceLoader.GetCachedString(90305))
                {
                    // A dictionary or GetCachedString(90305) element met without a preceding key
                    // is read recursively and stored under the empty key; these are the entries
                    // the three unwrapping steps in LoadLibrary peel off.
                    SkipWhitespace(argv);
                    obj = ReadEntries(strNamePrefix + EmbeddedResourceLoader.GetCachedString(26090) + key, argv);
                    if ((strNamePrefix + EmbeddedResourceLoader.GetCachedString(26090) + key).Contains(EmbeddedResourceLoader.GetCachedString(90469)))
                    {
                        Logger.LogVerbose("");
                    }
                    bAdd = true;
                }
                #endregion

                // Dictionary.Add throws if one dictionary repeats a key, including two keyless
                // entries at the same level.
                if (bAdd)
                {
                    settings.Add(key, obj);
                }
                // Move to the next sibling; on the parent's end element the depth is one less, and
                // the loop ends.
                SkipWhitespace(argv);
            }

            return settings;
        }

        /// <summary>
        /// Tries up to three times to load the file into xmlDocument. An IOException waits 30
        /// seconds and retries, so three failures cost 90 seconds and then return "" just as
        /// success does; any other exception returns its message at once.
        /// </summary>
        public string LoadXmlDocument(String strFilename)
        {
            int retries = 3;

            while (retries > 0)
            {
                // A fresh document per attempt, so nothing from a failed load carries into the
                // next try.
                xmlDocument = new XmlDocument();
                try
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90363) + strFilename);
                    libraryFile = new FileInfo(strFilename);

                    using (StreamReader reader = new StreamReader(strFilename))
                    {
                        // DTDs are allowed so that a DOCTYPE declaration does not make loading
                        // fail, and with no resolver, external DTDs and entities are not fetched.
                        XmlReaderSettings readerSettings = new XmlReaderSettings();
                        readerSettings.ValidationType = ValidationType.None;
                        readerSettings.ProhibitDtd = false;
                        readerSettings.XmlResolver = null;

                        using (XmlReader xmlReader = XmlReader.Create(reader, readerSettings))
                        {
                            xmlDocument.Load(xmlReader);
                        }
                    }

                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90139) + strFilename);
                    retries = 0;
                }
                catch (IOException e)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90135) + e.ToString());
                    retries--;
                    Thread.Sleep(30000);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90151) + e.ToString());
                    return e.Message;
                }
            }

            return "";
        }

        /// <summary>
        /// Reparses the file from disk with its own XmlTextReader and does not read the document
        /// that LoadXmlDocument loaded. Parsing exceptions propagate to the caller, and the return
        /// value is always "".
        /// </summary>
        public string LoadLibrary(String strFilename)
        {
            if (xmlDocument == null)
                xmlDocument = new XmlDocument();

            using (XmlTextReader argv = new XmlTextReader(strFilename))
            {
                // Same DTD and resolver choice as in LoadXmlDocument, applied to the streaming
                // reader.
                argv.XmlResolver = null;
                argv.ProhibitDtd = false;

                // tracksById is null after Reset, so it is recreated here before being cleared.
                if (tracksById == null)
                    tracksById = new Dictionary<long, CachedFile>();
                tracksById.Clear();
                // Bucket 0 must exist before ReadEntries runs, because the track branch adds every
                // parsed track straight into playlistFiles[0].
                playlistFiles.Clear();
                playlistFiles.Add(0, new Dictionary<ulong, CachedFile>());
                playlists.Clear();

                // Three levels of entries stored under the empty key are peeled off to reach the
                // top-level library dictionary; a different nesting makes a lookup or cast throw.
                libraryData = ReadEntries("", argv);
                libraryData = (Dictionary<String, object>)libraryData[""];
                libraryData = (Dictionary<String, object>)libraryData[""];
                libraryData = (Dictionary<String, object>)libraryData[""];
            }

            return "";
        }

        /// <summary>
        /// Filled only by the playlist branch of ReadEntries; never replaced.
        /// </summary>
        private CachedFileIndex fileIndex = new CachedFileIndex();
        /// <summary>
        /// Keyed by ObjectID widened to long; playlist items are resolved through it while
        /// ReadEntries runs.
        /// </summary>
        private Dictionary<Int64, CachedFile> tracksById = null;
        private XmlDocument xmlDocument = null;
        /// <summary>
        /// Null until LoadLibrary completes; both report methods check it, and Reset leaves it in
        /// place.
        /// </summary>
        private Dictionary<String, object> libraryData = null;
        private Dictionary<ulong, Dictionary<ulong, CachedFile>> playlistFiles = new Dictionary<ulong, Dictionary<ulong, CachedFile>>();
        /// <summary>
        /// Keyed by persistent ID; holds only playlists built in ReadEntries, so those with the
        /// GetCachedString(90255) key are absent.
        /// </summary>
        private Dictionary<ulong, Playlist> playlists = new Dictionary<ulong, Playlist>();

        /// <summary>
        /// These return the same instances as the fields, so holders see each later LoadLibrary
        /// clear and refill them.
        /// </summary>
        public Dictionary<ulong, Dictionary<ulong, CachedFile>> PlaylistFileMap { get { return playlistFiles; } }
        public Dictionary<ulong, Playlist> PlaylistsById { get { return playlists; } }

        /// <summary>
        /// Drops only the document and tracksById; playlists, playlistFiles, fileIndex and
        /// libraryData stay until the next LoadLibrary.
        /// </summary>
        public void Reset()
        {
            xmlDocument = null;
            tracksById = null;
        }

        /// <summary>
        /// For each track in the loaded library, finds the matching server file and passes its
        /// rating, album rating, play count and last-played time, together with clear, to
        /// ITunesManager.UpdateTrackInfo, writing one report line per track. The current server
        /// status is saved, switched to QueueScanInProgress while scanning, and restored in
        /// finally.
        /// </summary>
        public void WriteLibraryReport(Boolean clear)
        {
            var status = ServerState.ServerStatus.elnoToStatus;

            // playlistCount counts every track visited, success or failure; songCount counts
            // matched tracks; deleteCount counts tracks whose processing threw.
            int playlistCount = 0;
            int deleteCount = 0;
            int songCount = 0;
            int attemptedAdds = 0;

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90226));
            // StreamWriter(path) overwrites any earlier report at the export path.
            String localPath = MessageService.GetExportLocalPath();

            try
            {
                using (StreamWriter sw = new StreamWriter(localPath))
                {
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94101) + ConfigurationStatic.Version);
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94142));
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94202) + libraryFile.FullName);
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94197) + DateTime.Now.ToStandardString());
                    sw.WriteLine("");

                    // The check comes after the header is written, so with no library the report
                    // holds only the header; the exception is only logged by the outer catch, and
                    // no summary message is sent.
                    if (libraryData == null)
                        throw new NullReferenceException(EmbeddedResourceLoader.GetCachedString(94177));

                    // Track entries are keyed by their id as a string; QueueTotal below is their
                    // count.
                    Dictionary<string, object> tracks = (Dictionary<string, object>)libraryData[EmbeddedResourceLoader.GetCachedString(93986)];
                    ServerState.ServerStatus.QueueProcessed = 0;
                    ServerState.ServerStatus.QueueTotal = tracks.Count;
                    HomeServerService.SetServerStatus(ElnoToStatus.QueueScanInProgress);

                    ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(94043), EmbeddedResourceLoader.GetCachedString(94016) + libraryFile.FullName + EmbeddedResourceLoader.GetCachedString(94049) + tracks.Count + EmbeddedResourceLoader.GetCachedString(94053), MessageSeverity.Information, MessageType.ExportEvent));
                    foreach (String trackKey in tracks.Keys)
                    {
                        String name = "";

                        try
                        {
                            // Fallback name, so error lines can still identify entries whose
                            // dictionary lacks a name or fails to cast.
                            name = EmbeddedResourceLoader.GetCachedString(34966);

                            Dictionary<String, object> track = (Dictionary<String, object>)tracks[trackKey];
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(19364)))
                                name = (String)track[EmbeddedResourceLoader.GetCachedString(19364)];
                            long fileSize = 0;
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(56381)))
                                fileSize = Convert.ToInt64(track[EmbeddedResourceLoader.GetCachedString(56381)]);
                            string filename = "";
                            // The raw location value is used here, without the Uri and prefix
                            // handling ParseTrack applies, so FindCachedFile receives it
                            // unchanged.
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(90996)))
                                filename = (String)track[EmbeddedResourceLoader.GetCachedString(90996)];
                            int playCount = 0;
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(90701)))
                                playCount = Convert.ToInt32(track[EmbeddedResourceLoader.GetCachedString(90701)]);
                            // Last played is counted in seconds from 1 January 1904: 86400 gives 2
                            // January 1904. When the key is absent, it stays at MinValueUtc.
                            DateTime lastPlayed = ExtensionMethods.MinValueUtc();
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(93839)))
                            {
                                long seconds = Convert.ToInt64(track[EmbeddedResourceLoader.GetCachedString(93839)]);
                                lastPlayed = (new DateTime(1904, 1, 1) + TimeSpan.FromSeconds(seconds));
                            }
                            int rating = 0;
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(90746)))
                                rating = Convert.ToInt32(track[EmbeddedResourceLoader.GetCachedString(90746)]);
                            int albumRating = 0;
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(93829)))
                                albumRating = Convert.ToInt32(track[EmbeddedResourceLoader.GetCachedString(93829)]);

                            // Defaults to true when the key is absent.
                            Boolean albumRatingComputed = true;
                            if (track.ContainsKey(EmbeddedResourceLoader.GetCachedString(93872)))
                                albumRatingComputed = Convert.ToBoolean(track[EmbeddedResourceLoader.GetCachedString(93872)]);

                            // Matches by path and size first, then by name and size; unmatched
                            // tracks are reported but not updated.
                            CachedFile file = FindCachedFile(filename, name, fileSize);
                            if (!(file == null))
                            {
                                ITunesManager.UpdateTrackInfo(file, rating, albumRating, albumRatingComputed, playCount, lastPlayed, clear);
                                songCount++;
                            }

                            // Counts every track that got this far, matched or not.
                            attemptedAdds++;
                            sw.WriteLine(EmbeddedResourceLoader.GetCachedString(21911) + name + EmbeddedResourceLoader.GetCachedString(93914) + filename + EmbeddedResourceLoader.GetCachedString(93917) + fileSize + EmbeddedResourceLoader.GetCachedString(93909) + (file == null ? EmbeddedResourceLoader.GetCachedString(93923) : EmbeddedResourceLoader.GetCachedString(93902) + ((MiniCachedFile)file).Filename + EmbeddedResourceLoader.GetCachedString(93946) + playCount + EmbeddedResourceLoader.GetCachedString(93941) + rating + EmbeddedResourceLoader.GetCachedString(4988)));
                        }
                        catch (Exception e)
                        {
                            // A failing track is logged and written to the report, then the loop
                            // moves on to the next.
                            deleteCount++;

                            sw.WriteLine(EmbeddedResourceLoader.GetCachedString(21911) + name + EmbeddedResourceLoader.GetCachedString(93722) + e.Message);
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93718) + name + EmbeddedResourceLoader.GetCachedString(93743) + e.ToString());
                        }

                        playlistCount++;
                        ServerState.ServerStatus.QueueProcessed++;
                        // Clients are notified every 20 tracks: with 45 tracks, after the 20th and
                        // the 40th; the last 5 are not announced by this loop.
                        if (ServerState.ServerStatus.QueueProcessed % 20 == 0)
                            HomeServerService.NotifyCurrentStatus();
                    }

                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(7642));
                    sw.Close();
                }

                // The summary message is only sent when the whole loop finished without an outer
                // exception, and it carries the report path.
                ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(94043), libraryFile.FullName + EmbeddedResourceLoader.GetCachedString(93733) + songCount + EmbeddedResourceLoader.GetCachedString(93767) + playlistCount + EmbeddedResourceLoader.GetCachedString(93794) + deleteCount + EmbeddedResourceLoader.GetCachedString(93577), MessageSeverity.Information, MessageType.ExportEvent, localPath));
            }
            catch (Exception e)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93635) + e.ToString());
            }
            finally
            {
                // Restores the status captured on entry, whether scanning succeeded or failed.
                HomeServerService.SetServerStatus(status);
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93466));
            }
        }

        /// <summary>
        /// Copies each standard library playlist onto the server playlist with the same name,
        /// creating one when none exists, and adds each of its tracks that resolves to a server
        /// file and is not yet in that playlist. Report lines go to the export path, and the server
        /// status is switched to PlaylistScanInProgress, then restored in finally.
        /// </summary>
        public void SyncPlaylists()
        {
            var status = ServerState.ServerStatus.elnoToStatus;
            try
            {
                // Checked before the report file is opened, so unlike WriteLibraryReport, nothing
                // is written when no library is loaded.
                if (libraryData == null)
                    throw new NullReferenceException(EmbeddedResourceLoader.GetCachedString(94177));

                String localPath = MessageService.GetExportLocalPath();

                // playlistCount counts playlists past the skip checks, songCount counts playlists
                // that got at least one new track, addCount counts tracks added, and deleteCount
                // counts playlists whose processing threw.
                int playlistCount = 0;
                int songCount = 0;
                int addCount = 0;
                int deleteCount = 0;

                using (StreamWriter sw = new StreamWriter(localPath))
                {
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94101) + ConfigurationStatic.Version);
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(93501));
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94202) + libraryFile.FullName);
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(94197) + DateTime.Now.ToStandardString());
                    sw.WriteLine("");

                    List<object> libraryPlaylists = (List<object>)libraryData[EmbeddedResourceLoader.GetCachedString(90469)];
                    ServerState.ServerStatus.QueueProcessed = 0;
                    ServerState.ServerStatus.QueueTotal = libraryPlaylists.Count;

                    HomeServerService.SetServerStatus(ElnoToStatus.PlaylistScanInProgress);

                    ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(93561), EmbeddedResourceLoader.GetCachedString(93542) + libraryFile.FullName, MessageSeverity.Information, MessageType.ExportEvent));
                    // The server list is fetched once, so playlists created during this loop are
                    // not seen by later iterations.
                    var clientPlaylists = ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetPlaylists(0);

                    // Keyed by track id as a string, which is why item ids are converted with
                    // Convert.ToString: a stored 123 becomes "123".
                    Dictionary<string, object> allTracks = (Dictionary<string, object>)libraryData[EmbeddedResourceLoader.GetCachedString(93986)];

                    foreach (Dictionary<String, object> playlist in libraryPlaylists)
                    {
                        try
                        {
                            #region Add Playlist
                            // Playlists carrying GetCachedString(90281), the key ReadEntries
                            // treats as marking a smart playlist, or GetCachedString(90255) are
                            // skipped without being counted.
                            if (playlist.ContainsKey(EmbeddedResourceLoader.GetCachedString(90281)))
                                continue;
                            if (playlist.ContainsKey(EmbeddedResourceLoader.GetCachedString(90255)))
                                continue;
                            String name = "";
                            if (playlist.ContainsKey(EmbeddedResourceLoader.GetCachedString(19364)))
                                name = (String)playlist[EmbeddedResourceLoader.GetCachedString(19364)];

                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(90334) + name + EmbeddedResourceLoader.GetCachedString(29978));
                            int itunesId = -1;
                            playlistCount++;

                            sw.WriteLine(EmbeddedResourceLoader.GetCachedString(93319) + name);

                            #region Look for the playlist on the server
                            // Exact, case-sensitive name match; the first server playlist with
                            // that name wins.
                            foreach (var oPlaylist in clientPlaylists)
                            {
                                if (oPlaylist.Name == name)
                                {
                                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(93345));
                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93425));

                                    itunesId = oPlaylist.PlaylistId;
                                    break;
                                }
                            }
                            #endregion
                            // -1 means no match was found, so CreatePlaylist is tried; a second -1
                            // means creation failed too, and the playlist is skipped without
                            // counting as a failure.
                            if (itunesId == -1)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93186));
                                sw.WriteLine(EmbeddedResourceLoader.GetCachedString(93252));
                                itunesId = ITunesManager.CreatePlaylist(name);
                            }
                            if (itunesId == -1)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93065));
                                continue;
                            }
                            #endregion

                            #region Add Track
                            // A playlist without the item key is still counted but gets no tracks.
                            if (playlist.ContainsKey(EmbeddedResourceLoader.GetCachedString(93095)))
                            {
                                List<object> ar = (List<object>)playlist[EmbeddedResourceLoader.GetCachedString(93095)];

                                Boolean trackAdded = false;
                                foreach (Dictionary<String, object> track in ar)
                                {
                                    string id = EmbeddedResourceLoader.GetCachedString(34966);
                                    try
                                    {
                                        // Items without an id are skipped silently.
                                        if (!track.ContainsKey(EmbeddedResourceLoader.GetCachedString(90612)))
                                            continue;

                                        #region Add to Playlist
                                        id = Convert.ToString(track[EmbeddedResourceLoader.GetCachedString(90612)]);
                                        if (allTracks.ContainsKey(id))
                                        {
                                            Dictionary<String, object> at = (Dictionary<string, object>)allTracks[id];
                                            String trackName = "";

                                            if (at.ContainsKey(EmbeddedResourceLoader.GetCachedString(19364)))
                                                trackName = (String)at[EmbeddedResourceLoader.GetCachedString(19364)];

                                            long fileSize = 0;
                                            if (at.ContainsKey(EmbeddedResourceLoader.GetCachedString(56381)))
                                                fileSize = Convert.ToInt64(at[EmbeddedResourceLoader.GetCachedString(56381)]);

                                            string filename = "";
                                            if (at.ContainsKey(EmbeddedResourceLoader.GetCachedString(90996)))
                                                filename = (String)at[EmbeddedResourceLoader.GetCachedString(90996)];

                                            // An item whose file cannot be matched writes no
                                            // report line.
                                            CachedFile file = FindCachedFile(filename, trackName, fileSize);

                                            if (!(file == null))
                                            {
                                                // The item is checked against the server playlist
                                                // first, so running the sync again does not add a
                                                // track twice.
                                                if (!ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().IsFileInPlaylist(itunesId, file))
                                                {
                                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(93136) + trackName + EmbeddedResourceLoader.GetCachedString(20043) + name + EmbeddedResourceLoader.GetCachedString(21911));
                                                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(93180) + trackName + EmbeddedResourceLoader.GetCachedString(93162));
                                                    // Added by the persistent ID of the matched server
                                                    // file, not by the library's own id.
                                                    ITunesManager.AddTrackToPlaylist(itunesId, ((MiniCachedFile)file).PersistentID);

                                                    trackAdded = true;
                                                    addCount++;
                                                }
                                                else
                                                {
                                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92956));
                                                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(93180) + trackName + EmbeddedResourceLoader.GetCachedString(93011));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            sw.WriteLine(EmbeddedResourceLoader.GetCachedString(92996) + id + EmbeddedResourceLoader.GetCachedString(93031));
                                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92808) + id + EmbeddedResourceLoader.GetCachedString(92842));
                                        }
                                        #endregion
                                    }
                                    catch (Exception e)
                                    {
                                        // A failing item is reported, and the remaining items
                                        // still run.
                                        sw.WriteLine(EmbeddedResourceLoader.GetCachedString(92892) + id + EmbeddedResourceLoader.GetCachedString(92916) + e.Message);
                                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92911) + id + EmbeddedResourceLoader.GetCachedString(92732) + e.ToString());
                                    }
                                }

                                // Counted once per playlist, not per track.
                                if (trackAdded) songCount++;
                            }
                            #endregion
                        }
                        catch (Exception e)
                        {
                            sw.WriteLine(EmbeddedResourceLoader.GetCachedString(92715) + e.ToString());
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92757) + e.ToString());

                            // A failing playlist increments deleteCount, and the loop continues
                            // with the next.
                            deleteCount++;
                        }

                        ServerState.ServerStatus.QueueProcessed++;
                        // Clients are notified after every playlist, unlike the every-20 cadence
                        // in WriteLibraryReport.
                        HomeServerService.NotifyCurrentStatus();
                    }
                    sw.WriteLine(EmbeddedResourceLoader.GetCachedString(7642));
                    sw.Close();
                }

                // Only reached when the loop completes; the message carries the report path.
                ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(93561), EmbeddedResourceLoader.GetCachedString(92571) + libraryFile.FullName + EmbeddedResourceLoader.GetCachedString(92603) + playlistCount + EmbeddedResourceLoader.GetCachedString(92584) + songCount + EmbeddedResourceLoader.GetCachedString(92627) + addCount + EmbeddedResourceLoader.GetCachedString(92609) + deleteCount, MessageSeverity.Information, MessageType.ExportEvent, localPath));
            }
            catch (Exception e)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92649) + e.ToString());
            }
            finally
            {
                HomeServerService.SetServerStatus(status);
            }
        }

        // Returns the cached file stored under the filename when its size matches,
        // otherwise the first file found by name with the same size, or null
        private CachedFile FindCachedFile(string filename, string name, long fileSize)
        {
            // A path match at maximum detail is accepted only if its byte size is equal: a file at
            // the same path with size 5001 against a library size of 5000 falls through to the
            // name search.
            CachedFile file = ServerState.CachedFiles.GetFileByPath(filename, CachedFileDetailLevel.MaximumDetail);

            if (file != null && (file.LastByteSize == fileSize))
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92425) + ((MiniCachedFile)file).Filename + EmbeddedResourceLoader.GetCachedString(21911));
                return file;
            }

            // A null or empty search result ends the lookup with null.
            List<CachedFile> files = ITunesManager.SearchAllFiles(name);
            if (files == null || files.Count <= 0)
                return null;

            // The first returned file with an equal size wins; when the library gave no size,
            // fileSize is 0, and only files recorded with a size of 0 match.
            foreach (CachedFile newFile in files)
            {
                if (newFile.LastByteSize == fileSize)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(92464) + ((MiniCachedFile)newFile).Name + EmbeddedResourceLoader.GetCachedString(27079));
                    return newFile;
                }
            }

            return null;
        }
    }
}
