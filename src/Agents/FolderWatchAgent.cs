using System;
using System.Collections.Generic;
using System.IO;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// The watch-folder scanner: finds new media in the watch folders (ServerState.WatchFolders) and queues it for import.
    /// Paths the program is writing itself (conversions, tagging) are excluded from the scan while it does so.
    /// New or changed media files go to the iTunes import (queue MetadataAndThumbnailing), .m3u files to the playlist
    /// import (queue Playlist). Each watch folder is also watched for changes, which start a scan at once.
    /// </summary>
    class FolderWatchAgent : AgentBase
    {
        /// <summary>
        /// Compared ignoring case, so an exclusion matches however the caller cased the path.
        /// Access is locked because exclusions can change while a scan runs.
        /// </summary>
        readonly HashSet<string> excludedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One watcher per watch folder. The key ignores case, so "C:\Music" and "c:\music" share
        /// one watcher.
        /// </summary>
        readonly Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Files the scanner leaves alone: temporary and partly written files, system files.</summary>
        static readonly List<string> SkipList = new List<string> { ".tmp", ".part", ".partial", ".crdownload", ".download" };

        /// <summary>The types iTunes takes as they are.</summary>
        static readonly List<string> AcceptList = new List<string> { ".mp3", ".m4a", ".aac", ".m4b", ".m4p", ".wav", ".aif", ".aiff", ".aifc", ".m4v", ".mp4", ".mov" };

        /// <summary>The video types HandBrake converts.</summary>
        static readonly List<string> ConvertibleList = new List<string> { ".m4v", ".mp4", ".mov", ".avi", ".mkv", ".mpg", ".mpeg", ".wmv", ".ts", ".m2ts", ".vob", ".flv", ".divx", ".ogm" };

        /// <summary>Playlist files.</summary>
        static readonly List<string> PlaylistList = new List<string> { ".m3u", ".m3u8" };

        #region AgentBase implementation

        protected override void InitProc()
        {
            Name = "Folder Watcher";
            Description = "Finds new media in the watch folders";
            Stage = StartupStage.Late;
            Categories = AgentKind.LibraryWatcher;
            PollInterval = new TimeSpan(0, 10, 0);
        }

        protected override void StopProc(bool WaitForStop)
        {
            // Dispose and Clear happen under the same lock as Watch. After the Clear, a later scan
            // creates fresh watchers instead of finding stale entries.
            lock (watchers)
            {
                foreach (FileSystemWatcher watcher in watchers.Values)
                {
                    watcher.Dispose();
                }
                watchers.Clear();
            }
        }

        /// <summary>Scans every watch folder (ScanMode Full) and watches it.</summary>
        protected override bool PerformTask()
        {
            foreach (WatchFolder watchFolder in ServerState.WatchFolders.WatchFolders)
            {
                if (StopRequested)
                {
                    break;
                }
                // Folders in ScanMode Metadata are never scanned here; every other mode is.
                if (watchFolder.ScanMode != ScanMode.Metadata)
                {
                    RescanFolder(watchFolder);
                }
            }
            return false;
        }

        #endregion

        #region Excluded paths

        /// <summary>The scanner leaves this path alone until RemoveExcludedPath.</summary>
        public void AddExcludedPath(string path)
        {
            lock (excludedPaths)
            {
                excludedPaths.Add(path);
            }
            Logger.LogVerbose("Folder watcher: excluding " + path);
        }

        public void RemoveExcludedPath(string path)
        {
            lock (excludedPaths)
            {
                excludedPaths.Remove(path);
            }
            Logger.LogVerbose("Folder watcher: no longer excluding " + path);
        }

        private bool IsExcluded(string path)
        {
            lock (excludedPaths)
            {
                foreach (string excluded in excludedPaths)
                {
                    // This matches the path itself or anything below it. The separator is added
                    // after trimming, so "C:\Music" and "C:\Music\" both exclude "C:\Music\a.mp3"
                    // but not "C:\Music2\a.mp3".
                    if (string.Equals(path, excluded, StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith(excluded.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region File lists

        /// <summary>True for a file the scanner leaves alone (hidden, temporary, system).</summary>
        public bool MatchesSkipList(FileInfo file)
        {
            // Extensions are lowercased first, so ".TMP" is skipped like ".tmp".
            return file.Name.StartsWith(".") || file.Name.StartsWith("~") || SkipList.Contains(file.Extension.ToLowerInvariant());
        }

        /// <summary>True for a file of a type iTunes does not take as it is.</summary>
        public bool IsOutsideAcceptList(FileInfo file)
        {
            return !AcceptList.Contains(file.Extension.ToLowerInvariant());
        }

        /// <summary>True for a file the video conversion cannot convert.</summary>
        public bool IsNotConvertible(FileInfo file)
        {
            return !ConvertibleList.Contains(file.Extension.ToLowerInvariant());
        }

        #endregion

        #region Scanning

        /// <summary>Scans the watch folder now, queues its new or changed files and playlists, and watches it.</summary>
        public void RescanFolder(WatchFolder watchFolder)
        {
            if (watchFolder == null || string.IsNullOrEmpty(watchFolder.Folder) || !Directory.Exists(watchFolder.Folder))
            {
                Logger.LogVerbose("Folder watcher: watch folder not found: " + (watchFolder == null ? "" : watchFolder.Folder));
                return;
            }
            Logger.LogVerbose("Folder watcher: scanning " + watchFolder.Folder);
            // The watcher starts before the listing, so a file that arrives during the scan still
            // triggers another run.
            Watch(watchFolder.Folder);
            int queued = 0;
            List<string> paths = new List<string>();
            AddFiles(watchFolder.Folder, paths);
            foreach (string path in paths)
            {
                try
                {
                    FileInfo file = new FileInfo(path);
                    if (IsExcluded(file.FullName) || MatchesSkipList(file))
                    {
                        continue;
                    }
                    QueueType queue;
                    // Playlists are tested first. Types only in ConvertibleList, such as .avi,
                    // fall through to the skip below.
                    if (PlaylistList.Contains(file.Extension.ToLowerInvariant()))
                    {
                        queue = QueueType.Playlist;
                    }
                    else if (!IsOutsideAcceptList(file))
                    {
                        queue = QueueType.MetadataAndThumbnailing;
                    }
                    else
                    {
                        continue;
                    }
                    CachedFile known = ServerState.CachedFiles.GetFileByPath(file.FullName, CachedFileDetailLevel.Basic);
                    // A file counts as unchanged if it has the same size and a write time within 2
                    // seconds. For example, 10:00:00.9 against 10:00:01.0 is skipped.
                    // LastWrittenDate must hold UTC to compare with LastWriteTimeUtc.
                    if (known != null && known.LastByteSize == file.Length && Math.Abs((known.LastWrittenDate - file.LastWriteTimeUtc).TotalSeconds) < 2)
                    {
                        continue;
                    }
                    // AddItemIfMissing keeps a file that is already queued from being queued
                    // twice.
                    ServerState.Queue.AddItemIfMissing(queue, file.FullName, true);
                    queued++;
                }
                catch (Exception e)
                {
                    // One failing file, such as one deleted since the listing, does not stop the
                    // rest of the scan.
                    Logger.LogVerbose("Folder watcher: could not check " + path + ": " + e.ToString());
                }
            }
            Logger.LogVerbose("Folder watcher: " + watchFolder.Folder + " scanned, " + queued + " new or changed file(s) queued");
        }

        /// <summary>Adds the files of the folder and its subfolders; a subfolder that cannot be read is passed over.</summary>
        private static void AddFiles(string folder, List<string> paths)
        {
            try
            {
                // If GetFiles or GetDirectories throws, that folder's remaining subfolders are
                // passed over. Each subfolder has its own try, so its failure leaves its siblings
                // alone.
                paths.AddRange(Directory.GetFiles(folder));
                foreach (string subFolder in Directory.GetDirectories(folder))
                {
                    AddFiles(subFolder, paths);
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Folder watcher: could not read " + folder + ": " + e.Message);
            }
        }

        /// <summary>A change in the folder starts a scan.</summary>
        private void Watch(string folder)
        {
            lock (watchers)
            {
                if (watchers.ContainsKey(folder))
                {
                    return;
                }
                try
                {
                    // IncludeSubdirectories matches the recursive listing in AddFiles.
                    FileSystemWatcher watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                    // Deleted is not subscribed, so removals start no scan. One copy can raise
                    // many events, and each one calls RunNow.
                    watcher.Created += (sender, e) => RunNow();
                    watcher.Changed += (sender, e) => RunNow();
                    watcher.Renamed += (sender, e) => RunNow();
                    // Raising is enabled only after the handlers are attached.
                    watcher.EnableRaisingEvents = true;
                    // The watcher is stored only once it succeeded, so a folder that could not be
                    // watched is tried again on the next scan.
                    watchers.Add(folder, watcher);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Folder watcher: could not watch " + folder + ": " + e.ToString());
                }
            }
        }

        #endregion
    }
}
