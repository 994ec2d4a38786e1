using System;
using System.Collections.Generic;
using System.IO;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// The watch-folder scanner: finds new media in the watch folders (ServerState.Playback) and queues it for import.
    /// Paths the program is writing itself (conversions, tagging) are excluded from the scan while it does so.
    /// The scan and the accept/skip/convertible lists come with issue #7.
    /// </summary>
    class FolderWatchAgent : AgentBase
    {
        readonly HashSet<string> excludedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        #region AgentBase implementation

        protected override void InitProc()
        {
            Name = "Folder Watcher";
            Description = "Finds new media in the watch folders";
            Stage = StartupStage.Late;
            Categories = AgentKind.LibraryWatcher;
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

        #endregion

        #region File lists

        public bool MatchesSkipList(FileInfo file)
        {
            throw new NotImplementedException("issue #7");
        }

        public bool IsOutsideAcceptList(FileInfo file)
        {
            throw new NotImplementedException("issue #7");
        }

        public bool IsNotConvertible(FileInfo file)
        {
            throw new NotImplementedException("issue #7");
        }

        #endregion

        public void RescanFolder(WatchFolder watchFolder)
        {
            throw new NotImplementedException("issue #7");
        }
    }
}
