/*
 * Keeps a catalog of media files in a SQL Server Compact table, with each file's path, size,
 * timestamps, processing status, track metadata and iTunes persistent ID. Artwork thumbnails are
 * stored as separate files under a hashed cache directory. Every query turns rows into CachedFile
 * objects through ReadCachedFile. Inserts, status updates and removals also adjust an in-memory
 * file count, an optional lower-cased path index and the success/failure counters on watch
 * folders. Connect must run before any query, because it creates the artwork folders, opens the
 * connection and loads the count. UpgradeSchema brings the table up to date and, if needed, first
 * moves artwork held in a database column out to files.
 */
using elnoTo.Common;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using elnoTo.Common.Install;
using System;
using System.IO;
using elnoTo.WCF;
using System.Text;
using System.Security.Cryptography;
using System.Linq;
using elnoTo.Agents;
using iTunesLib;


namespace elnoTo
{


    /// <summary>
    /// All command texts, column names and parameter names come from GetCachedString, so the SQL is
    /// not visible here. Most public methods catch every exception, log it verbosely and return an
    /// empty list, null or zero instead of throwing.
    /// </summary>
    internal class CachedFileStore : SqlCeDatabase
    {
        /// <summary>
        /// Running row count. InsertFile increments it, RemoveFiles decrements it, ClearCache
        /// zeroes it, and RefreshFileCount reloads it from the database after Connect and folder
        /// removals.
        /// </summary>
        private int fileCount = 0;
        /// <summary>
        /// Set only while MigrateArtworkToFiles runs. It makes ReadCachedFile take artwork from the
        /// database column instead of from the on-disk cache file.
        /// </summary>
        private bool readArtworkFromDatabase = false;
        /// <summary>
        /// Stays null until BuildIndex runs. Keys are lower-cased full paths, so lookups must
        /// lower-case the path first. InsertFile and RemoveFromIndex keep it in step only while it
        /// is non-null.
        /// </summary>
        private Dictionary<string, CachedFile> filesByName = null;

        /// <summary>
        /// Maps the current row to a CachedFile marked Minimal. When detailLevel asks for Artwork
        /// or ArtworkThumbnail, it also attaches thumbnail bytes and adds the ArtworkThumbnail
        /// flag. The caller must already have positioned the result set on a row with Read.
        /// </summary>
        private CachedFile ReadCachedFile(SqlCeResultSet resultSet, CachedFileDetailLevel detailLevel)
        {
            CachedFile cachedFile = new CachedFile() { Filename = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56326))) };
            cachedFile.LastByteSize = resultSet.GetInt64(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56381)));
            cachedFile.LastWrittenDate = resultSet.GetDateTime(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56368)));
            cachedFile.CreatedDate = resultSet.GetDateTime(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56355)));
            cachedFile.Status = (CachedFileStatus)resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56414)));
            cachedFile.Name = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(19364)));
            cachedFile.Album = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56407)));
            cachedFile.Artist = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56393)));
            cachedFile.Kind = (TrackKind)resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56386)));
            cachedFile.VideoKind = (VideoKinds)resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56389)));
            cachedFile.PersistentID = (ulong)resultSet.GetInt64(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(22987)));
            cachedFile.DetailLevel = CachedFileDetailLevel.Minimal;
            // A NULL enqueue time becomes ExtensionMethods.MinValueUtc(). SaveTrack and InsertFile
            // do the reverse and write NULL for that value or DateTime.MinValue, so an empty time
            // survives a save and reload.
            if (resultSet[resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(40717))] is System.DBNull) cachedFile.EnqueueTime = ExtensionMethods.MinValueUtc(); else cachedFile.EnqueueTime = (System.DateTime)resultSet[resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(40717))];
            // Either artwork flag loads the same bytes, and the result is always tagged
            // ArtworkThumbnail, never Artwork.
            if (ExtensionMethods.BitCheck(detailLevel, CachedFileDetailLevel.Artwork) || ExtensionMethods.BitCheck(detailLevel, CachedFileDetailLevel.ArtworkThumbnail))
            {
                byte[] bytes = this.ReadArtwork(cachedFile.Filename);
                if (!readArtworkFromDatabase)
                {
                    // Zero-length or missing cache files count as having no artwork, so HasArtwork
                    // stays false.
                    if (bytes != null && bytes.Length > 0)
                    {
                        cachedFile.ArtworkThumbnail = bytes;
                        cachedFile.HasArtwork = true;
                        cachedFile.DetailLevel = cachedFile.DetailLevel | CachedFileDetailLevel.ArtworkThumbnail;
                    }
                }
                else
                {
                    // Migration path. A NULL blob leaves the file without artwork, so
                    // MigrateArtworkToFiles then passes null to WriteArtwork, which writes
                    // nothing.
                    if (!resultSet.IsDBNull(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(22742))))
                    {
                        // GetBytes with a null buffer returns the field length without copying.
                        // That length sizes the buffer, and the second call fills it.
                        int length = (int)resultSet.GetBytes(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(22742)), 0, null, 0, 0);
                        byte[] buffer = new byte[length];
                        resultSet.GetBytes(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(22742)), 0, buffer, 0, length);

                        cachedFile.ArtworkThumbnail = buffer;
                        cachedFile.HasArtwork = true;
                        cachedFile.DetailLevel = cachedFile.DetailLevel | CachedFileDetailLevel.ArtworkThumbnail;
                    }
                }
            }
            return cachedFile;
        }

        /// <summary>
        /// Asks QueryByStatus for at most one row. Returns null when nothing matches or the query
        /// failed, since failures yield an empty list.
        /// </summary>
        public CachedFile GetFirstByStatus(CachedFileStatus status)
        {
            List<CachedFile> files = QueryByStatus(status, 1);
            if (files == null || files.Count <= 0) return null;
            return files[0];
        }

        public List<CachedFile> GetAllByStatus(CachedFileStatus status)
        {
            // A maxCount of 0 means no row limit.
            return QueryByStatus(status, 0);
        }

        /// <summary>
        /// Builds the command by concatenation. When maxCount is positive, a limiting fragment
        /// containing the number is inserted between the base text and the trailing text. For
        /// example, maxCount 1 yields base + prefix + "1" + suffix + tail. The status is always
        /// bound as a parameter. Rows are read at Minimal detail, so no artwork is loaded. On
        /// error, the rows read so far are returned.
        /// </summary>
        public List<CachedFile> QueryByStatus(CachedFileStatus status, int maxCount)
        {
            List<CachedFile> files = new List<CachedFile>();
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(49141) + (maxCount > 0 ? EmbeddedResourceLoader.GetCachedString(49133) + maxCount + EmbeddedResourceLoader.GetCachedString(49127) : "") + EmbeddedResourceLoader.GetCachedString(56435), this.Connection))
                {
                    command.Parameters.AddWithValue(EmbeddedResourceLoader.GetCachedString(40587), status);
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                files.Add(ReadCachedFile(resultSet, CachedFileDetailLevel.Minimal));
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(56249) + er.ToString());
            }
            return files;
        }

        /// <summary>
        /// Null unless BuildIndex has run since the last ClearIndex.
        /// </summary>
        public Dictionary<string, CachedFile> FilesByName
        {
            get { return filesByName; }
        }

        /// <summary>
        /// Replaces any earlier index with a fresh one from every cached row at the given detail
        /// level. Two stored paths that differ only in letter case map to the same key, and
        /// Dictionary.Add throws on the second one.
        /// </summary>
        public void BuildIndex(CachedFileDetailLevel detailLevel)
        {
            filesByName = new Dictionary<string, CachedFile>();
            List<CachedFile> files = GetAllFiles(detailLevel);
            foreach (CachedFile cachedFile in files)
            {
                filesByName.Add(cachedFile.Filename.ToLower(), cachedFile);
            }
        }

        public void ClearIndex()
        {
            filesByName.Clear();
            filesByName = null;
        }

        /// <summary>
        /// Builds a folder-browser listing for watchFolder. The first entry points to the parent
        /// folder. Then comes one entry per readable subdirectory on disk, with success/failure
        /// track totals summed from the database rows under it. Returns the list ordered by
        /// DisplayName, or null on any error, including an empty Folder.
        /// </summary>
        public IList<WatchFolder> GetSubFolders(WatchFolder watchFolder)
        {
            try
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(56268) + watchFolder.Folder + EmbeddedResourceLoader.GetCachedString(54706));
                if (watchFolder.Folder == "")
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(56293));
                    throw new Exception(EmbeddedResourceLoader.GetCachedString(56293));
                }

                List<WatchFolder> folders = new List<WatchFolder>();
                DirectoryInfo directory = new DirectoryInfo(watchFolder.Folder);
                WatchFolder parentEntry = new WatchFolder();
                // The parent entry's Folder is a resource prefix followed by the parent path. At a
                // drive root, where Parent is null, only the prefix is used.
                parentEntry.Folder = EmbeddedResourceLoader.GetCachedString(56126) + (directory.Parent == null ? "" : directory.Parent.FullName);
                parentEntry.FolderType = WatchFolderType.SubFolder;
                // At the root of the watch folder, the parent entry is reduced to the bare prefix,
                // so the listing offers no way above the root.
                if (directory.FullName.ToLower() == watchFolder.RootWatchFolder.ToLower()) parentEntry.Folder = EmbeddedResourceLoader.GetCachedString(56126);
                parentEntry.RootWatchFolder = watchFolder.RootWatchFolder;
                folders.Add(parentEntry);

                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(56113), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49007), watchFolder.Folder);
                    // Two parameters: the folder itself, and the folder followed by a resource
                    // suffix.
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(56048), watchFolder.Folder + EmbeddedResourceLoader.GetCachedString(56046));
                    if (ServerState.IsInitialized) Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(56035));
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (ServerState.IsInitialized) Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55868));
                        List<string> subFolders = new List<string>();
                        FileDirectoryEnumerable enumerable = new FileDirectoryEnumerable();
                        enumerable.SearchPath = directory.FullName;
                        enumerable.SearchPattern = EmbeddedResourceLoader.GetCachedString(36458);
                        enumerable.SearchForFile = false;
                        enumerable.SearchForDirectory = true;
                        enumerable.ReturnStringType = true;
                        // Lists only directories, as names relative to the search path, so each
                        // name is joined back onto the full parent path.
                        foreach (string name in enumerable)
                        {
                            string path = directory.FullName + EmbeddedResourceLoader.GetCachedString(19206) + name;
                            try
                            {
                                // A subdirectory whose DirectoryInfo construction or Refresh
                                // throws is logged and left out of the listing and the counts.
                                DirectoryInfo subDirectory = new DirectoryInfo(path);
                                subDirectory.Refresh();
                                subFolders.Add(path);
                            }
                            catch (Exception)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55887) + path);
                            }
                        }
                        enumerable.Close();
                        // Sorting makes the ordinal string order match the merge walk below. That
                        // walk only moves forward, so it assumes database rows arrive in the same
                        // ascending folder order.
                        subFolders.Sort();

                        Dictionary<string, int> successCounts = new Dictionary<string, int>();
                        Dictionary<string, int> failureCounts = new Dictionary<string, int>();
                        int index = 0;
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                // Each row carries a folder path, lower-cased so it compares
                                // against the lower-cased subfolder names.
                                string fileFolder = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(55689))).ToLower();
                                // Once every subfolder has been passed, the remaining rows are
                                // read and ignored.
                                if (index >= subFolders.Count) continue;
                                string subFolder = subFolders[index].ToLower();
                                // Skips subfolders that sort before the row's folder when the row
                                // is neither that folder nor inside it. Example: with sorted
                                // subfolders A and B and a row for a folder inside B, A sorts
                                // lower, is not equal and is not contained, so index moves to B.
                                // There the containment test stops the loop.
                                while (subFolder.CompareTo(fileFolder) < 0 && fileFolder != subFolder && !fileFolder.Contains(subFolder + EmbeddedResourceLoader.GetCachedString(19206)))
                                {
                                    index++;
                                    if (index == subFolders.Count) break;
                                    subFolder = subFolders[index].ToLower();
                                }
                                // Counts are credited both for rows in the subfolder itself and
                                // for rows in any deeper folder, because the test is containment
                                // of subfolder plus separator.
                                if (fileFolder == subFolder || fileFolder.Contains(subFolder + EmbeddedResourceLoader.GetCachedString(19206)))
                                {
                                    if (!successCounts.ContainsKey(subFolder))
                                    {
                                        successCounts.Add(subFolder, 0);
                                        failureCounts.Add(subFolder, 0);
                                    }
                                    // NULL count columns add zero.
                                    successCounts[subFolder] += resultSet.IsDBNull(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(55687))) ? 0 : resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(55687)));
                                    failureCounts[subFolder] += resultSet.IsDBNull(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(55743))) ? 0 : resultSet.GetInt32(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(55743)));
                                }
                            }
                        }

                        // Subfolders with no matching rows get zero counts. An entry is typed
                        // WatchFolder when the subfolder is itself registered as a watch folder,
                        // otherwise SubFolder.
                        foreach (string subFolder in subFolders)
                        {
                            WatchFolder folder = new WatchFolder();
                            folder.Folder = subFolder;
                            if (successCounts.ContainsKey(subFolder.ToLower()))
                            {
                                folder.TracksSuccess = successCounts[subFolder.ToLower()];
                                folder.TracksFailure = failureCounts[subFolder.ToLower()];
                            }
                            else
                            {
                                folder.TracksFailure = 0;
                                folder.TracksSuccess = 0;
                            }
                            folder.RootWatchFolder = watchFolder.RootWatchFolder;
                            folder.FolderType = ServerState.WatchFolders.GetWatchFolderByPath(subFolder, false) == null ? WatchFolderType.SubFolder : WatchFolderType.WatchFolder;
                            folders.Add(folder);
                        }
                    }
                }
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(56268) + watchFolder.Folder + EmbeddedResourceLoader.GetCachedString(54699));
                return folders.OrderBy(f => f.DisplayName).ToList();
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55735) + er.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns the first matching row at the requested detail level, or null when there is no
        /// row or the query throws.
        /// </summary>
        public CachedFile GetFileByPath(string path, CachedFileDetailLevel detailLevel)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(55753), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49007), path);
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        // HasRows is checked first because Read on an empty scrollable set would
                        // leave nothing to map.
                        if (!resultSet.HasRows) return null;
                        resultSet.Read();
                        return ReadCachedFile(resultSet, detailLevel);
                    }
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(26756) + er.ToString());
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetFileByPath. The unsigned ID is cast to long to fit the signed
        /// parameter, and ReadCachedFile casts it back.
        /// </summary>
        public CachedFile GetFileByPersistentId(ulong persistentId, CachedFileDetailLevel detailLevel)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(55782), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(55599), (long)persistentId);
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (!resultSet.HasRows) return null;
                        resultSet.Read();
                        return ReadCachedFile(resultSet, detailLevel);
                    }
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55641) + er.ToString());
            }
            return null;
        }

        public List<CachedFile> GetAllFiles(CachedFileDetailLevel detailLevel)
        {
            return QueryFiles(false, detailLevel);
        }

        /// <summary>
        /// When applyFilter is true, a resource clause is appended to the base command. Every row
        /// is mapped at the given detail level. On error, whatever was read is returned.
        /// </summary>
        public List<CachedFile> QueryFiles(bool applyFilter, CachedFileDetailLevel detailLevel)
        {
            List<CachedFile> files = new List<CachedFile>();
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(55621) + (applyFilter ? EmbeddedResourceLoader.GetCachedString(55656) : ""), this.Connection))
                {
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                files.Add(ReadCachedFile(resultSet, detailLevel));
                            }
                        }
                        return files;
                    }
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55448) + er.ToString());
            }
            return files;
        }

        /// <summary>
        /// Returns one page of the files directly inside watchFolder.Folder, or every file when
        /// page is -1. Cached rows still present on disk come first. After them come, in sorted
        /// path order, files on disk that are not yet cached and pass the folder-watch filters.
        /// Returns an empty list if the folder isn't a known watch folder, and null on error.
        /// </summary>
        public List<CachedFile> GetFolderFiles(WatchFolder watchFolder, CachedFileDetailLevel detailLevel, int page, int pageSize)
        {
            List<CachedFile> files = new List<CachedFile>();
            List<string> knownFiles = new List<string>();
            // rootFolder supplies the conversion settings used to decide whether unconvertible
            // files are listed.
            WatchFolder rootFolder = ServerState.WatchFolders.GetWatchFolder(watchFolder.Folder);
            if (rootFolder == null) return files;
            try
            {
                try
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55485) + page + EmbeddedResourceLoader.GetCachedString(55529) + detailLevel.ToString() + EmbeddedResourceLoader.GetCachedString(55525) + pageSize);
                    using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(55319), this.Connection))
                    {
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(55382), watchFolder.Folder);
                        using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(55363));
                            if (resultSet.HasRows)
                            {
                                while (resultSet.Read())
                                {
                                    CachedFile cachedFile = ReadCachedFile(resultSet, detailLevel);
                                    files.Add(cachedFile);
                                    // knownFiles keeps every cached path, lower-cased, so the disk
                                    // scan below can skip files that already have a row.
                                    knownFiles.Add(cachedFile.Filename.ToLower());
                                }
                            }
                        }
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51075));

                        DirectoryInfo directory = new DirectoryInfo(watchFolder.Folder);
                        FileDirectoryEnumerable enumerable = new FileDirectoryEnumerable();
                        enumerable.SearchPath = directory.FullName;
                        enumerable.SearchPattern = EmbeddedResourceLoader.GetCachedString(36458);
                        enumerable.SearchForFile = true;
                        enumerable.SearchForDirectory = false;
                        enumerable.ReturnStringType = true;
                        List<string> lowerCasePaths = new List<string>();
                        List<string> paths = new List<string>();
                        // Lists files only, not directories, in this single folder.
                        foreach (string name in enumerable)
                        {
                            string path = directory.FullName + EmbeddedResourceLoader.GetCachedString(19206) + name;
                            lowerCasePaths.Add(path.ToLower());
                            paths.Add(path);
                        }
                        enumerable.Close();
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51176));

                        // Walks backwards so removing an entry doesn't shift the items still to be
                        // visited. Rows whose file is no longer on disk are dropped by
                        // case-insensitive match.
                        for (int i = files.Count - 1; i >= 0; i--)
                        {
                            if (!lowerCasePaths.Contains(files[i].Filename.ToLower())) files.Remove(files[i]);
                        }

                        // Page n covers positions n*pageSize to (n+1)*pageSize-1. Once more than
                        // (n+1)*pageSize cached entries exist, the page is filled from cache and
                        // the disk scan is skipped. For example, page 2 of size 50 returns early
                        // when more than 150 cached files remain.
                        if (page > -1 && files.Count > (page + 1) * pageSize) return files.Skip(page * pageSize).Take(pageSize).ToList();

                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51030));
                        paths.Sort();
                        foreach (string path in paths)
                        {
                            if (knownFiles.Contains(path.ToLower())) continue;
                            try
                            {
                                FileInfo fileInfo = new FileInfo(path);
                                // A file is listed if it isn't on the skip list, isn't outside the
                                // accept list, and is either convertible or the root folder's
                                // SkipUnconvertible flag is clear.
                                if (!ServerState.AgentHost.GetAgent<FolderWatchAgent>().MatchesSkipList(fileInfo)
                                    && !ServerState.AgentHost.GetAgent<FolderWatchAgent>().IsOutsideAcceptList(fileInfo)
                                    && (!ServerState.AgentHost.GetAgent<FolderWatchAgent>().IsNotConvertible(fileInfo) || !ExtensionMethods.BitCheck(rootFolder.WatchFolderConversionSettings.ConversionFlags, WatchFolderConversionFlags.SkipUnconvertible)))
                                {
                                    // Only files that land inside the requested page get a full
                                    // Pending CachedFile built from fresh FileInfo. Files before
                                    // the page get a placeholder holding just the name, so page
                                    // positions still count them. With page 1 of size 20, list
                                    // sizes 20 to 39 get full entries.
                                    if (page == -1 || (files.Count >= page * pageSize && files.Count < (page + 1) * pageSize))
                                    {
                                        fileInfo.Refresh();
                                        CachedFile pendingFile = new CachedFile(fileInfo, CachedFileStatus.Pending);
                                        files.Add(pendingFile);
                                    }
                                    else
                                    {
                                        CachedFile placeholder = new CachedFile();
                                        placeholder.Filename = fileInfo.FullName;
                                        files.Add(placeholder);
                                    }
                                    // Stops scanning as soon as the list runs past the end of the
                                    // page, then slices out that page.
                                    if (page > -1 && files.Count > (page + 1) * pageSize) return files.Skip(page * pageSize).Take(pageSize).ToList();
                                }
                            }
                            catch (Exception)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50860) + path);
                            }
                        }
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50932));
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50723) + files.Count);
                        // Reached when the folder ran out before the page filled, so the slice may
                        // be short or empty.
                        if (page > -1) return files.Skip(page * pageSize).Take(pageSize).ToList();
                        return files;
                    }
                }
                catch (Exception er)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50800) + er.ToString());
                }
            }
            finally
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50560));
            }
            // Reached only when the inner catch swallowed an exception. The finally block has
            // already logged.
            return null;
        }

        public bool ContainsFile(string path)
        {
            return GetFileByPath(path, CachedFileDetailLevel.Minimal) != null;
        }

        public void AddTrack(CachedFile cachedFile, IITFileOrCDTrack track)
        {
            // Stores the record with persistent ID 0, whatever the track's own ID is.
            InsertFile(cachedFile, track, 0ul);
        }

        /// <summary>
        /// Adds a Pending row built from the file's current size and timestamps. Dates are rounded
        /// with ToDateTimeRounded, like in InsertFile. Unlike InsertFile, it leaves fileCount, the
        /// index and the watch-folder counters unchanged. A path that no longer exists is logged
        /// and skipped.
        /// </summary>
        public void AddFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50367) + path + EmbeddedResourceLoader.GetCachedString(50384));
                    return;
                }
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50629) + path.ToLower());
                CachedFile cachedFile = new CachedFile(new FileInfo(path), CachedFileStatus.Pending);
                // Locking on this serializes the write with SaveTrack, UpdateFileStatus and
                // ClearCache, which take the same lock.
                lock (this)
                {
                    using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(50461), this.Connection))
                    {
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50530), cachedFile.LastByteSize);
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50532), ExtensionMethods.ToDateTimeRounded(cachedFile.CreatedDate));
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50327), ExtensionMethods.ToDateTimeRounded(cachedFile.LastWrittenDate));
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50305), path);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50429) + er.ToString());
            }
        }

        /// <summary>
        /// Reads the track's persistent ID and its metadata, including the thumbnail, from iTunes.
        /// It passes them to the first command, then refreshes the artwork cache for each row the
        /// second command returns for that persistent ID.
        /// </summary>
        public void SaveTrack(IITFileOrCDTrack track)
        {
            try
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50195) + track.Location.ToLower());
                CachedFile cachedFile = new CachedFile();
                cachedFile.PersistentID = ITunesManager.GetPersistentIdFromObject<IITFileOrCDTrack>(track);
                ITunesMapper.FetchFieldsForTrack(track, cachedFile, CachedFileDetailLevel.Minimal | CachedFileDetailLevel.ArtworkThumbnail);
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50195) + track.Location.ToLower() + EmbeddedResourceLoader.GetCachedString(50228));
                lock (this)
                {
                    using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(50261), this.Connection))
                    {
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(55599), (long)cachedFile.PersistentID);
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50157), ExtensionMethods.ToDBNullString(cachedFile.Album));
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50150), ExtensionMethods.ToDBNullString(cachedFile.Artist));
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49007), ExtensionMethods.ToDBNullString(cachedFile.Name));
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49950), cachedFile.Kind);
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49936), (int)cachedFile.VideoKind);
                        // DateTime.MinValue or MinValueUtc is written as NULL, which
                        // ReadCachedFile maps back to MinValueUtc.
                        if (cachedFile.EnqueueTime == DateTime.MinValue || cachedFile.EnqueueTime == ExtensionMethods.MinValueUtc()) command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40141), DBNull.Value); else command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40141), cachedFile.EnqueueTime);
                        command.ExecuteNonQuery();
                    }
                    using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(49933), this.Connection))
                    {
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(55599), (long)cachedFile.PersistentID);
                        using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                        {
                            if (resultSet.HasRows)
                            {
                                while (resultSet.Read())
                                {
                                    string filename = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56326)));
                                    // A null thumbnail deletes the cached artwork file. An empty
                                    // array reaches WriteArtwork, which ignores it, so any older
                                    // file stays.
                                    if (cachedFile.ArtworkThumbnail != null) WriteArtwork(filename, cachedFile.ArtworkThumbnail); else DeleteArtwork(filename);
                                }
                            }
                        }
                    }
                }
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50195) + track.Location.ToLower() + EmbeddedResourceLoader.GetCachedString(49999));
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(50042) + er.ToString());
            }
        }

        /// <summary>
        /// Runs the command with the new and old paths. Because the artwork file name is a hash of
        /// the path, the artwork must then be rewritten under the new path's key and the old file
        /// removed. Nothing is moved when there is no artwork for oldPath.
        /// </summary>
        public void MoveArtworkKey(string oldPath, string newPath)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(49820), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49884), newPath);
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49867), oldPath);
                    command.ExecuteNonQuery();
                }
                byte[] artwork = ReadArtwork(oldPath);
                if (artwork != null)
                {
                    WriteArtwork(newPath, artwork);
                    DeleteArtwork(oldPath);
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(49858) + er.ToString());
            }
        }

        /// <summary>
        /// Inserts a full row for cachedFile, storing its folder and that folder's parent alongside
        /// the path. It then bumps fileCount, adds the entry to the index if one exists, and
        /// increments the success or failure counter of matching watch folders.
        /// </summary>
        public void InsertFile(CachedFile cachedFile, IITFileOrCDTrack track, ulong persistentId)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(49890), this.Connection))
                {
                    // DirectoryInfo on a file path still gives the right Parent. For
                    // C:\Music\Album\a.mp3, Parent is C:\Music\Album and Parent.Parent is
                    // C:\Music.
                    DirectoryInfo fileDirectory = new DirectoryInfo(cachedFile.Filename);
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50305), cachedFile.Filename);
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49500), fileDirectory.Parent.FullName);
                    // For a file in a root folder, such as C:\Music\a.mp3, the grandparent C:\
                    // exists. For C:\a.mp3, Parent.Parent is null and an empty string is stored.
                    if (fileDirectory.Parent.Parent != null) command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49481), fileDirectory.Parent.Parent.FullName); else command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49481), "");
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50530), cachedFile.LastByteSize);
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49528), ExtensionMethods.ToDateTimeRounded(cachedFile.CreatedDate));
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50327), ExtensionMethods.ToDateTimeRounded(cachedFile.LastWrittenDate));
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49514), cachedFile.Status);
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49506), (long)persistentId);
                    // Album, artist and name are null-mapped, then cut to at most 512 characters.
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50157), ExtensionMethods.SubstringEx(ExtensionMethods.ToDBNullString(cachedFile.Album), 512));
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50150), ExtensionMethods.SubstringEx(ExtensionMethods.ToDBNullString(cachedFile.Artist), 512));
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49007), ExtensionMethods.SubstringEx(ExtensionMethods.ToDBNullString(cachedFile.Name), 512));
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49950), cachedFile.Kind);
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(49936), (int)cachedFile.VideoKind);
                    byte[] artwork = cachedFile.ArtworkThumbnail;
                    // The artwork file is written before the row is inserted, keyed by the file
                    // name.
                    if (artwork != null) WriteArtwork(cachedFile.Filename, artwork);
                    if (cachedFile.EnqueueTime == DateTime.MinValue || cachedFile.EnqueueTime == ExtensionMethods.MinValueUtc()) command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40141), DBNull.Value); else command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40141), cachedFile.EnqueueTime);
                    command.ExecuteNonQuery();
                    fileCount++;
                    if (filesByName != null) filesByName.Add(cachedFile.Filename.ToLower(), cachedFile);

                    // Every watch folder whose path plus separator appears anywhere in the file
                    // name is credited, so nested watch folders each count the file. Statuses
                    // other than Success and Failure change no counter.
                    foreach (WatchFolder watchFolder in ServerState.WatchFolders.WatchFolders)
                    {
                        if (cachedFile.Filename.ToLower().Contains(watchFolder.Folder.ToLower() + EmbeddedResourceLoader.GetCachedString(19206)))
                        {
                            if (cachedFile.Status == CachedFileStatus.Success) watchFolder.TracksSuccess += 1;
                            else if (cachedFile.Status == CachedFileStatus.Failure) watchFolder.TracksFailure += 1;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(49308) + er.ToString());
            }
        }

        /// <summary>
        /// Writes the new status for the row with this file name, then notifies the service outside
        /// the lock, reporting one track updated. A null argument is ignored.
        /// </summary>
        public void UpdateFileStatus(CachedFile cachedFile)
        {
            if (cachedFile == null) return;
            try
            {
                lock (this)
                {
                    using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(49332), this.Connection))
                    {
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(40587), cachedFile.Status);
                        command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(50305), cachedFile.Filename);
                        command.ExecuteNonQuery();
                    }
                }
                HomeServerService.NotifyTrackAction(elnoTo.Common.Action.Update, cachedFile, 1, cachedFile.Status);
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(49399) + er.ToString());
            }
        }

        /// <summary>
        /// Holds the lock for the whole wipe. It runs the clearing command, empties the index,
        /// zeroes fileCount and deletes every file in each cache subdirectory. Watch folders are
        /// refreshed and clients notified after the lock is released.
        /// </summary>
        public void ClearCache()
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(49172));
            lock (this)
            {
                try
                {
                    using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(49204), this.Connection))
                    {
                        command.ExecuteNonQuery();
                        if (filesByName != null) filesByName.Clear();
                        fileCount = 0;
                    }
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(49242));
                    DirectoryInfo[] directories = new DirectoryInfo(CacheDirectory).GetDirectories();
                    foreach (DirectoryInfo directory in directories)
                    {
                        // Only files inside the subdirectories are deleted. A file that can't be
                        // removed is logged and the loop moves on.
                        foreach (FileInfo file in directory.GetFiles())
                        {
                            try
                            {
                                file.Delete();
                            }
                            catch (Exception ex)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(49266) + ex.ToString());
                            }
                        }
                    }
                }
                catch (Exception er)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(53136) + er.ToString());
                }
            }
            ServerState.WatchFolders.RefreshWatchFolders();
            HomeServerService.NotifyCurrentStatus();
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(53163));
        }

        /// <summary>
        /// Uses the folder plus a resource suffix as the parameter for both commands. The first
        /// returns rows whose artwork files are deleted, then the second command runs. Because the
        /// number of rows affected isn't tracked, fileCount is reloaded from the database and the
        /// watch folders are refreshed.
        /// </summary>
        public void RemoveFolderCache(string folder)
        {
            try
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(53156) + folder + EmbeddedResourceLoader.GetCachedString(9424));
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(53231), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(53044), folder + EmbeddedResourceLoader.GetCachedString(9424));
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                string filename = resultSet.GetString(resultSet.GetOrdinal(EmbeddedResourceLoader.GetCachedString(56326)));
                                DeleteArtwork(filename);
                            }
                        }
                    }
                }
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(53024), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(53044), folder + EmbeddedResourceLoader.GetCachedString(9424));
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(36046) + folder + EmbeddedResourceLoader.GetCachedString(53110));
                    command.ExecuteNonQuery();
                }
                RefreshFileCount();
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(53094));
                ServerState.WatchFolders.RefreshWatchFolders();
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52955));
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52970) + er.ToString());
            }
        }

        /// <summary>
        /// Processes each name on its own, so one failure doesn't stop the rest. The row is looked
        /// up first to learn its status, which decides which watch-folder counter to decrement.
        /// Names with no row are skipped without changing fileCount.
        /// </summary>
        public void RemoveFiles(List<string> filenames, bool logRemoval)
        {
            foreach (string filename in filenames)
            {
                try
                {
                    CachedFile cachedFile = GetFileByPath(filename, CachedFileDetailLevel.Minimal);
                    if (cachedFile != null)
                    {
                        using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(52742), this.Connection))
                        {
                            command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(52817), filename);
                            if (logRemoval) Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(36046) + filename + EmbeddedResourceLoader.GetCachedString(52815));
                            command.ExecuteNonQuery();
                        }
                        DeleteArtwork(filename);
                        // Only the single watch folder returned for the file is adjusted.
                        WatchFolder watchFolder = ServerState.WatchFolders.GetWatchFolder(filename);
                        if (watchFolder != null)
                        {
                            if (cachedFile.Status == CachedFileStatus.Failure) watchFolder.TracksFailure -= 1;
                            else if (cachedFile.Status == CachedFileStatus.Success) watchFolder.TracksSuccess -= 1;
                        }
                        fileCount--;
                    }
                }
                catch (Exception er)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(26756) + er.ToString());
                }
            }
        }

        public int FileCount
        {
            get { return fileCount; }
        }

        /// <summary>
        /// Artwork lives in a fixed-name subfolder of the user-specific configuration directory.
        /// </summary>
        public static string CacheDirectory
        {
            get { return Path.Combine(ConfigurationStatic.UserSpecificDirectory, EmbeddedResourceLoader.GetCachedString(52856)); }
        }

        /// <summary>
        /// True when IsUpdateRequired reports no pending update for the resource key that
        /// UpgradeSchema also checks.
        /// </summary>
        public override bool IsReady
        {
            get { return (this.IsUpdateRequired(EmbeddedResourceLoader.GetCachedString(52843)) == false); }
        }

        /// <summary>
        /// Steps run in order. Create the table if it is missing. Add the enqueue-time column if it
        /// is missing, since ReadCachedFile requires it. If an update is pending and the artwork
        /// column exists, copy that artwork to files. Finally, if the artwork column is still
        /// present, run one more resource script.
        /// </summary>
        public override void UpgradeSchema()
        {
            if (this.TableExists(EmbeddedResourceLoader.GetCachedString(52835)) == false)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52837));
                this.ExecuteScript(elnoTo.Properties.Resources.CachedFilesCreate);
            }
            if (this.ExistsByColumn(EmbeddedResourceLoader.GetCachedString(52835), EmbeddedResourceLoader.GetCachedString(40717)) == false)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52621));
                this.ExecuteScript(elnoTo.Properties.Resources.CachedFilesAddEnqueueTime);
            }
            if (this.IsUpdateRequired(EmbeddedResourceLoader.GetCachedString(52843)) == true && this.ExistsByColumn(EmbeddedResourceLoader.GetCachedString(52835), EmbeddedResourceLoader.GetCachedString(22742)))
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52697));
                MigrateArtworkToFiles();
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
            }
            if (this.ExistsByColumn(EmbeddedResourceLoader.GetCachedString(52835), EmbeddedResourceLoader.GetCachedString(22742)) == false) return;
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52538));
            this.ExecuteScript(EmbeddedResourceLoader.GetCachedString(52566));
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(7642));
        }

        /// <summary>
        /// Places artwork at CacheDirectory, then a folder named by the first key character, then
        /// the full key. That folder must already exist, because WriteArtwork doesn't create it.
        /// Connect creates the cache subfolders beforehand.
        /// </summary>
        private string GetArtworkPath(string filename)
        {
            string key = GetArtworkKey(filename);
            string folder1 = key.Substring(0, 1);
            string folder = Path.Combine(CacheDirectory, folder1);
            string path = Path.Combine(folder, key);
            return path;
        }

        /// <summary>
        /// Missing files are ignored. Delete errors are logged, not thrown.
        /// </summary>
        private void DeleteArtwork(string filename)
        {
            string path = GetArtworkPath(filename);
            try
            {
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52584) + er.ToString());
            }
        }

        /// <summary>
        /// Null or empty bytes write nothing, so an existing file is left in place.
        /// </summary>
        private void WriteArtwork(string filename, byte[] fileBytes)
        {
            if (fileBytes == null || fileBytes.Length == 0) return;
            string path = GetArtworkPath(filename);
            try
            {
                File.WriteAllBytes(path, fileBytes);
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52364) + er.ToString());
            }
        }

        /// <summary>
        /// Returns null when there is no artwork file or it can't be read.
        /// </summary>
        private byte[] ReadArtwork(string filename)
        {
            string path = GetArtworkPath(filename);
            if (!System.IO.File.Exists(path)) return null;
            byte[] fileBuffer;
            try
            {
                fileBuffer = File.ReadAllBytes(path);
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52385) + er.ToString());
                fileBuffer = null;
            }

            return fileBuffer;
        }

        /// <summary>
        /// Copies every row's artwork from the database column to cache files. The flag makes
        /// ReadCachedFile take the blob, and the finally block resets it even after a failure.
        /// </summary>
        private void MigrateArtworkToFiles()
        {
            try
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52423));

                this.readArtworkFromDatabase = true;
                int totalNumberOfFiles = 0;
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(52247), this.Connection))
                {
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                // The count command is the same one RefreshFileCount uses. Its
                                // single value is the progress denominator.
                                totalNumberOfFiles = System.Convert.ToInt32(resultSet[0]);
                            }
                        }
                    }
                }

                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(52284), this.Connection))
                {
                    long numberOfFilesFinished = 0;
                    using (SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        if (resultSet.HasRows)
                        {
                            while (resultSet.Read())
                            {
                                // Progress is reported every 500 rows, starting at row 0. With
                                // 4,000 rows, after 1,000 the percent is 1000*100/4000 = 25. The
                                // long counter keeps the multiplication from overflowing.
                                if (numberOfFilesFinished % 500 == 0)
                                {
                                    int percent = (int)(numberOfFilesFinished * 100 / totalNumberOfFiles);
                                    Checks.StartUpOperation = percent + EmbeddedResourceLoader.GetCachedString(52256);
                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52300) + numberOfFilesFinished);
                                }
                                numberOfFilesFinished++;
                                CachedFile cachedFile = this.ReadCachedFile(resultSet, CachedFileDetailLevel.Minimal | CachedFileDetailLevel.Artwork);
                                this.WriteArtwork(cachedFile.Filename, cachedFile.ArtworkThumbnail);
                            }
                        }
                    }
                }

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52118));
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52128) + er.ToString());
            }
            finally
            {
                readArtworkFromDatabase = false;
            }
        }

        /// <summary>
        /// Lower-cases the path so different casings share one key. It hashes the UTF-8 bytes with
        /// the resource-named algorithm, and BitConverter.ToString renders the hash as hex digit
        /// pairs before the resource separator is stripped.
        /// </summary>
        private static string GetArtworkKey(string st)
        {
            st = st.ToLower();
            MD5 md5 = MD5.Create(EmbeddedResourceLoader.GetCachedString(52201));
            byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(st));

            return System.BitConverter.ToString(data).Replace(EmbeddedResourceLoader.GetCachedString(16072), "");
        }


        /// <summary>
        /// The cache folder and its 16 subfolders, named by formatting 0 to 15 with a resource
        /// format string, are created before connecting. Then the file count is loaded so FileCount
        /// is valid right away.
        /// </summary>
        public override void Connect()
        {

            Utils.CreateDirectory(CacheDirectory);

            for (int i = 0; i < 16; i++)
            {
                Utils.CreateDirectory(Path.Combine(CacheDirectory, i.ToString(EmbeddedResourceLoader.GetCachedString(42518))));
            }

            base.Connect();

            RefreshFileCount();
        }

        /// <summary>
        /// On failure, fileCount keeps its previous value.
        /// </summary>
        private void RefreshFileCount()
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(52247), this.Connection))
                {
                    fileCount = System.Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch (System.Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52205) + er.ToString());
            }
        }

        /// <summary>
        /// Counts rows for the folder plus suffix parameter. When cachedFilesOnly is true, a
        /// resource clause is appended with the numeric value of Success. Returns 0 on any error.
        /// </summary>
        public int CountFiles(WatchFolder watchFolder, bool cachedFilesOnly)
        {
            try
            {
                using (SqlCeCommand command = new SqlCeCommand(EmbeddedResourceLoader.GetCachedString(51976) + (cachedFilesOnly == true ? EmbeddedResourceLoader.GetCachedString(52050) + System.Convert.ToInt16(CachedFileStatus.Success) : ""), this.Connection))
                {
                    command.Parameters.Add(EmbeddedResourceLoader.GetCachedString(52044), watchFolder.Folder + EmbeddedResourceLoader.GetCachedString(56046));
                    return System.Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch (Exception er)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(52038) + er.ToString());
            }
            return 0;
        }

        /// <summary>
        /// The path is lower-cased and trimmed for both the database removal and the index key,
        /// without logging the removal.
        /// </summary>
        public void RemoveFromIndex(string st)
        {
            RemoveFiles(new List<string> {st.ToLower().Trim()}, false);
            if (filesByName == null) return;
            filesByName.Remove(st.ToLower().Trim());
        }

        /// <summary>
        /// For every cached file under watchFolder, meaning its name contains the folder path plus
        /// separator, that isn't in UnsearchableFiles: if the file is gone from disk and its watch
        /// folder allows auto cleanup, the track is deleted through ITunesManager. Per-file errors
        /// are logged and the loop continues.
        /// </summary>
        public void CleanupMissingFiles(System.Collections.Generic.List<string> UnsearchableFiles, System.IO.DirectoryInfo watchFolder)
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51867));
            List<CachedFile> cachedFiles = GetAllFiles(CachedFileDetailLevel.Minimal);

            long removedFilesCount = 0;
            foreach (CachedFile cachedFile in cachedFiles)
            {
                // This match is exact and case-sensitive, unlike the folder test below.
                if (UnsearchableFiles.Contains(cachedFile.Filename))
                    continue;

                if (!cachedFile.Filename.ToLower().Contains(watchFolder.FullName.ToLower() + EmbeddedResourceLoader.GetCachedString(19206)))
                {
                    continue;
                }

                try
                {
                    if (!File.Exists(cachedFile.Filename))
                    {
                        WatchFolder wf = ServerState.WatchFolders.GetWatchFolder(cachedFile.Filename);
                        // Files with no known watch folder, or whose folder sets
                        // SuppressAutoCleanUp, are left alone.
                        if (wf != null && !wf.SuppressAutoCleanUp)
                        {
                            ITunesManager.DeleteTrack(cachedFile);
                            removedFilesCount++;
                        }
                    }
                    else Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51877) + cachedFile.Filename);
                }
                catch (Exception er)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51741) + cachedFile.Filename + EmbeddedResourceLoader.GetCachedString(5725) + er.ToString());
                }
            }

            // The removal summary is logged only when at least one track was deleted.
            if (removedFilesCount > 0)
            {
                Logger.LogVerbose(removedFilesCount + EmbeddedResourceLoader.GetCachedString(51793));
            }

            cachedFiles.Clear();

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(51473));
        }
    }
}
