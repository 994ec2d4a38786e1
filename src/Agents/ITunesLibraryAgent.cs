/*
 * Keeps an in-memory copy of the iTunes library and answers paged, searched and grouped track
 * queries from that copy. The copy is a map of playlist dictionaries of cached tracks plus a group
 * index. A full rescan loads the library XML through LibraryImporter and swaps in its playlists,
 * metadata and index. It then imports podcast playlists, and playlists the import missed, through
 * the iTunes COM API. Finally it diffs old against new and pushes add, remove and update
 * notifications to HomeServerService and the plugins. A FileSystemWatcher on the XML restarts a
 * one-second one-shot timer, so a burst of writes becomes one rescan; other methods patch single
 * tracks or playlists between rescans, and many of them clear the key GetGroupedTracksByValues
 * uses to reuse its last result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Timers;

using elnoTo.DAO;
using elnoTo.Transcoding;
using elnoTo.Common.Transcoding;
using elnoTo.Common;
using elnoTo.Common.WCF.Response;
using elnoTo.WCF;

using iTunesLib;

namespace elnoTo.Agents
{
	/// <summary>
	/// Agent whose state lives entirely in instance fields shared by the watcher callbacks, the
	/// timer callback and the public callers, with Playlists as the lock object for most track
	/// reads and writes.
	/// </summary>
	internal class ITunesLibraryAgent : AgentBase
	{
        /// <summary>
        /// When set, the end of RescanLibrary sends one library-wide NotifyLibraryChanges to the
        /// service and the plugins and then clears the flag. RequestRefresh sets it, and so does a
        /// rescan that finds 30 or more track changes.
        /// </summary>
        private bool InstantReload = false;
        /// <summary>
        /// Set only around the RescanLibrary call in the timer handler, so a tick that arrives
        /// mid-scan is recorded in PendingRescan instead of starting a second scan.
        /// </summary>
        private bool Reloading = false;
        /// <summary>
        /// Remembers that a tick was skipped during a scan; the running tick restarts the timer
        /// when its scan ends, so changes made during the scan are picked up a second later.
        /// </summary>
        private bool PendingRescan = false;
        /// <summary>
        /// Watches only the library XML file; null before StartProc and after StopProc.
        /// </summary>
        private FileSystemWatcher watcher = null;
        /// <summary>
        /// One-shot one-second timer; each Stop/Start pair restarts the full countdown, which is
        /// how bursts of change events are merged into one rescan.
        /// </summary>
        private Timer timerReload = new Timer();
        /// <summary>
        /// False only while SetUpFileSystemWatcher is running; the error handler ignores errors in
        /// that window, so a failing setup cannot recurse into another setup.
        /// </summary>
        private bool FirstFileSystemWatcherTrigger = true;
        /// <summary>
        /// Maps a playlist persistent ID to that playlist's tracks keyed by track persistent ID.
        /// Key 0 is read as the whole library by LibraryFiles and CopyFileToPlaylist. RescanLibrary
        /// replaces the whole object with the importer's map.
        /// </summary>
        private Dictionary<ulong, Dictionary<ulong, CachedFile>> Playlists = new Dictionary<ulong, Dictionary<ulong, CachedFile>>();
        /// <summary>
        /// Playlist descriptions, replaced by the importer's list on each rescan; GetPlaylists
        /// fills in their Count from Playlists on every call.
        /// </summary>
        private List<elnoTo.Common.Playlist> PlaylistMetadata = new List<elnoTo.Common.Playlist>();
        /// <summary>
        /// Result of the last GetGroupedTracksByValues query, reused while the key below still
        /// equals the key built for a new query.
        /// </summary>
        private IEnumerable<elnoTo.Common.MiniCachedFile> cachedLastListGetTracksByPlaylist = null;
        /// <summary>
        /// Key of that cached result. Code that changes tracks sets it to the empty string, which
        /// no built key equals because each one contains a dash, so the next query rebuilds.
        /// </summary>
        private string cachedLastListForGetTracksByPlaylist = "";

        public ITunesLibraryAgent()
        { }

        #region Public Methods
        /// <summary>
        /// Sets the agent's identity, dependency and priority for the agent host and configures the
        /// reload timer; the handler is attached once here, so StartProc and RequestRefresh only
        /// have to restart the timer.
        /// </summary>
        protected override void InitProc()
		{
			Name = "Library Agent";
			Description = EmbeddedResourceLoader.GetCachedString(20876);

			// ITunesAgent is declared as a dependency; the scan code below reads ITunesManager's
			// connection state, application object and library path.
			DependentAgents.Add(typeof(ITunesAgent));
			Stage = StartupStage.Slave;
			Priority = AgentPriority.Highest;

			// 1000 ms is the quiet period after the last change event before a rescan runs.
			timerReload.Interval = 1000; //1 second
			timerReload.Elapsed += new ElapsedEventHandler(timerReload_Elapsed);
			// With AutoReset false the timer fires once per Start, so the timer alone never
			// repeats a scan.
			timerReload.AutoReset = false;
		}

		/// <summary>
		/// Raised on a thread-pool thread when the one-shot timer fires; runs the rescan inline on
		/// that thread.
		/// </summary>
		private void timerReload_Elapsed(object sender, ElapsedEventArgs e)
		{
            // Only a tick that finds Reloading false runs the scan; a tick arriving while it is
            // true just marks PendingRescan and logs.
            if (!Reloading)
            {
                Reloading = true;
                Logger.LogVerbose("INFO [elnoTo], Library instant scan timer elapsed, processing event");
                RescanLibrary();
                Reloading = false;
                // If a tick was skipped during the scan, restarting the timer schedules one more
                // scan a second later rather than running it inline here.
                if (PendingRescan)
                {
                    Logger.LogVerbose("INFO [elnoTo], Library Scan Event, Last Timer Expired while iTunes may have been inaccessible, restarting scan");
                    PendingRescan = false;
                    timerReload.Stop();
                    timerReload.Start();
                }
            }
            else
            {
                PendingRescan = true;
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(20980));
            }
        }

		/// <summary>
		/// Installs the watcher before the first scan, so writes to the library XML during the
		/// initial scan still restart the timer. The scan runs synchronously on the caller's
		/// thread.
		/// </summary>
		protected override bool StartProc()
		{
            SetUpFileSystemWatcher();
            RescanLibrary();
            return true; //we're never going to block a startup.  Even if this fails, we can always run the application
        }

        /// <summary>
        /// Turns off events before disposing the watcher, so no Changed callback starts after
        /// shutdown; nulling the field lets SetUpFileSystemWatcher build a fresh watcher on the
        /// next start.
        /// </summary>
        protected override void StopProc(bool WaitForStop)
        {
            if(watcher!=null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();                
            }

            watcher = null;
        }
        #endregion

        /// <summary>
        /// Builds a watcher on the directory and file name of ITunesManager.LibraryXmlPath, tearing
        /// down any previous one first. Any failure is logged and leaves watching off. The outer
        /// finally restores FirstFileSystemWatcherTrigger even in that case.
        /// </summary>
        private void SetUpFileSystemWatcher()
        {
            try
            {
                try
                {
                    // Cleared for the duration of setup, so fileSystemWatcher_Error ignores errors
                    // raised while the watcher is being replaced.
                    FirstFileSystemWatcherTrigger = false;
                    string ITunesPath = ITunesManager.LibraryXmlPath;
                    FileInfo fi = new FileInfo(ITunesPath);

                    if (watcher == null)
                    {
                        //The first time we start we won't have any file watcher registered.
                        watcher = new FileSystemWatcher(fi.DirectoryName, fi.Name);
                    }
                    else
                    {
                        //Attempt to destroy this watcher.
                        try
                        {
                            // Handlers are detached before Dispose, so a late event from the old
                            // watcher cannot reach this agent.
                            watcher.Error -= new ErrorEventHandler(fileSystemWatcher_Error);
                            watcher.Changed -= new FileSystemEventHandler(fileSystemWatcher_Changed);
                            watcher.Dispose();
                        }
                        catch (Exception) { } //Ignore the error if this doesn't get destroyed properly
                        //Setup the file system watcher
                        watcher = new FileSystemWatcher(fi.DirectoryName, fi.Name);
                    }

                    watcher.InternalBufferSize = 24576; //increase the buffer for the filesystemwatcher to avoid skipped events
                    watcher.IncludeSubdirectories = false;
                    // Filter repeats the file name given to the constructor, and
                    // IncludeSubdirectories false keeps the watch to that one file.
                    watcher.Filter = fi.Name;
                    // Only the Changed event is subscribed, so these filters matter through the
                    // change events they produce; one save of the XML usually raises several,
                    // which the timer restart absorbs.
                    watcher.NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.Size
                         | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                    watcher.Changed += new FileSystemEventHandler(fileSystemWatcher_Changed);
                    watcher.Error += new ErrorEventHandler(fileSystemWatcher_Error);
                    // Events begin only after both handlers are attached.
                    watcher.EnableRaisingEvents = true;
                    Logger.LogVerbose("INFO [elnoTo], Watching iTunes Library @ " + fi.FullName);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("ERROR [elnoTo], Error Setting up Library Watcher :[ " + e.ToString());
                }
            }
            finally
            {
                FirstFileSystemWatcherTrigger = true;
            }
        }

        #region File System Monitoring
        /// <summary>
        /// Reads the LibraryInstantScan setting on every event, so toggling it takes effect without
        /// rebuilding the watcher. When it is on, each event pushes the rescan one second further
        /// out. Example: writes at 0.0 s, 0.4 s and 0.9 s give one scan at about 1.9 s.
        /// </summary>
        void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {            
            string Message = "INFO [elnoTo], Library File Watcher Changed";            
            Logger.LogVerbose(Message);
            if (ServerState.Config.GetBoolParameter(ParameterNames.LibraryInstantScan))
            {
                Logger.LogVerbose("INFO [elnoTo], Library Scan Event, Resetting timer");
                timerReload.Stop();
                timerReload.Start();
                return;
            }
            else
            {
                Logger.LogVerbose("INFO [elnoTo], Library Scan Event, Processing Ignored, instant scan setting is false");
            }
        }

        /// <summary>
        /// Rebuilds the watcher after it reports an internal error such as a buffer overflow. The
        /// FirstFileSystemWatcherTrigger check drops errors raised while a rebuild is already in
        /// progress.
        /// </summary>
        void fileSystemWatcher_Error(object sender, ErrorEventArgs e)
        {
            if (!FirstFileSystemWatcherTrigger)
                return;

            Logger.LogVerbose("INFO [elnoTo], Library Registered an error while reloading, scheduling another reload :" + e.GetException().ToString());

            // Only the watcher is recreated; no timer is started here.
            SetUpFileSystemWatcher(); 
        }
        #endregion

        /// <summary>
        /// Fills each entry's Count from its track dictionary, or 0 when none is cached, and
        /// returns the agent's own list rather than a copy.
        /// </summary>
        public List<elnoTo.Common.Playlist> GetPlaylists(int UserPlaylistMask)
        {
            foreach (var plMeta in PlaylistMetadata)
            {
                // Count is written into the shared metadata objects, so it reflects the cache as
                // of this call only.
                plMeta.Count = Playlists.ContainsKey(plMeta.PersistentID) ? Playlists[plMeta.PersistentID].Count : 0;
            }
            return PlaylistMetadata;
        }
        /// <summary>
        /// Linear scan returning the first entry with the given persistent ID, or null.
        /// </summary>
        private elnoTo.Common.Playlist GetPlaylistMetadata(ulong PersistentID)
        {
            foreach (var plMeta in PlaylistMetadata)
            {
                if (plMeta.PersistentID == PersistentID)
                    return plMeta;
            }
            return null;
        }
        /// <summary>
        /// Maps a video kind to the special playlist that holds it: Movie to Movies, Music to
        /// Videos, TVShow to TVShows. Returns the first match in PlaylistMetadata order. Returns
        /// null for any other kind, or when no such playlist exists.
        /// </summary>
        public elnoTo.Common.Playlist FindPlaylistForVideoKind(VideoKinds Kind)
        {
            foreach (elnoTo.Common.Playlist plMeta in PlaylistMetadata)
            {
                switch (Kind)
                {
                    case VideoKinds.Movie:
                        if (plMeta.SpecialKind == PlaylistSpecialKind.Movies)
                            return plMeta;
                        break;
                    case VideoKinds.Music:
                        if (plMeta.SpecialKind == PlaylistSpecialKind.Videos)
                            return plMeta;
                        break;
                    case VideoKinds.TVShow:
                        if (plMeta.SpecialKind == PlaylistSpecialKind.TVShows)
                            return plMeta;
                        break;
                }
            }
            return null;
        }
        /// <summary>
        /// Applies a changed track to every cached playlist that already holds its persistent ID.
        /// In a special-kind playlist whose kind no longer fits the track, the track is removed and
        /// moved to the cached playlist for its new kind. Otherwise the stored entry is replaced in
        /// place. Each change updates the group index and is pushed to clients.
        /// </summary>
        public void UpdateFileInPlaylists(CachedFile trk)
        {
            //Let us just exit if library is not loaded.
            if (Playlists == null)
                return;

            // Locking Playlists keeps GetFiles and the grouped queries from enumerating while
            // entries are swapped.
            lock (Playlists)
            {
                foreach (var PlaylistKey in Playlists.Keys)
                {
                    //Only apply the update on the playlists that hold the track
                    if (Playlists[PlaylistKey].ContainsKey(trk.PersistentID))
                    {
                        bool matched = false;
                        var playlistMetadata = GetPlaylistMetadata(PlaylistKey);
                        // Example: a track retagged from TVShow to Movie and sitting in the
                        // TVShows playlist satisfies the first clause; Music pairs with the Videos
                        // playlist. A playlist with no metadata, or with none of these special
                        // kinds, always takes the in-place update.
                        if (playlistMetadata != null
                            && ((playlistMetadata.SpecialKind == PlaylistSpecialKind.TVShows && trk.VideoKind != VideoKinds.TVShow) ||
                                (playlistMetadata.SpecialKind == PlaylistSpecialKind.Movies && trk.VideoKind != VideoKinds.Movie) ||
                                (playlistMetadata.SpecialKind == PlaylistSpecialKind.Videos && trk.VideoKind != VideoKinds.Music)))
                        {
                            Logger.LogVerbose("Library Agent, Update track check, " + playlistMetadata.SpecialKind + " : " + trk.VideoKind);
                            //This file no longer belongs in this playlist so we remove it
                            Playlists[PlaylistKey].Remove(trk.PersistentID);
                            //Push the update out to clients via our message service
                            HomeServerService.NotifyPlaylistChanged(Common.Action.RemoveTrack, PlaylistKey, trk.PersistentID, trk);
                            //Move the track into the playlist that matches its kind
                            var kindPlaylist = FindPlaylistForVideoKind(trk.VideoKind);
                            // The move happens only when the kind playlist is cached; the key
                            // check keeps the indexer below from throwing.
                            if (kindPlaylist != null && Playlists.ContainsKey(kindPlaylist.PersistentID))
                            {
                                Logger.LogVerbose("Library Agent, Update track check, Other playlist is also in library, will move");
                                // The caller's object itself is stored here, while the in-place
                                // path below stores a clone.
                                Playlists[kindPlaylist.PersistentID][trk.PersistentID] = trk;
                                // The old playlist's index entry is removed before the new
                                // playlist's index gains the file, matching the dictionary move.
                                indexBuilder.RemoveFileFromIndexes(PlaylistKey, trk);
                                indexBuilder.ReplaceFileInIndexes(kindPlaylist.PersistentID, trk);
                                //and push the change out to clients
                                HomeServerService.NotifyPlaylistChanged(Common.Action.AddTrack, kindPlaylist.PersistentID, trk.PersistentID, trk);
                                matched = true;
                            }
                        }
                        if (!matched)
                        {
                            // ObjectID and PlayOrderIndex belong to the track's place in this
                            // playlist, not to the track. They are read before the clone
                            // overwrites the entry and copied back after it.
                            long objid = Playlists[PlaylistKey][trk.PersistentID].ObjectID;
                            int plidx = Playlists[PlaylistKey][trk.PersistentID].PlayOrderIndex;
                            //This file is in our library so we update it
                            Playlists[PlaylistKey][trk.PersistentID] = (CachedFile)trk.Clone();
                            Playlists[PlaylistKey][trk.PersistentID].ObjectID = objid;
                            Playlists[PlaylistKey][trk.PersistentID].PlayOrderIndex = plidx;
                            //Setup the Last Modified Time so its recent to enforce update on DLNA clients
                            Playlists[PlaylistKey][trk.PersistentID].LastModifiedDate = DateTime.Now;
                            //Push the update out to clients via our message service
                            HomeServerService.NotifyPlaylistChanged(Common.Action.UpdateTrack, PlaylistKey, trk.PersistentID, trk);
                            // The group index is refreshed for this playlist so grouped queries
                            // see the new tags.
                            indexBuilder.ReplaceFileInIndexes(PlaylistKey, trk);
                        }
                    }
                }
                //Ensure we flush the cached set of files for get playlist 
                cachedLastListForGetTracksByPlaylist = ""; 
            }
        }
        /// <summary>
        /// Adds a clone of a library track to a cached playlist, using the given object ID and
        /// play-order index. Nothing happens when the playlist is not cached, the track is already
        /// in it, or the track is absent from the library dictionary at key 0.
        /// </summary>
        public void CopyFileToPlaylist(ulong track, int objectid, int playlistindex, ulong playlist)
        {
            //Let us just exit if library is not loaded.
            if (Playlists == null)
                return; 

            //Insert the new one
            lock (Playlists)
            {
                if (Playlists.ContainsKey(playlist))
                {
                    // Key 0 holds the whole library, the same entry LibraryFiles returns; the
                    // indexer requires it to be present.
                    Dictionary<ulong, CachedFile> library = Playlists[0];
                    Dictionary<ulong, CachedFile> target = Playlists[playlist];
                    // Both conditions make a repeated call a no-op: a second copy of the same
                    // track leaves the first copy's ID and position alone.
                    if (!target.ContainsKey(track) && library.ContainsKey(track))
                    {
                        //The track is in the library.  Add the track.
                        CachedFile tmplItem = (CachedFile)library[track].Clone();
                        // The clone keeps the library's fields but takes its playlist-specific ID
                        // and position from the arguments, the two fields UpdateFileInPlaylists
                        // also treats as per-playlist.
                        tmplItem.ObjectID = objectid;
                        tmplItem.PlayOrderIndex = playlistindex;

                        target.Add(track, tmplItem);

                        //And let the world know
                        HomeServerService.NotifyPlaylistChanged(Common.Action.AddTrack, playlist, tmplItem.PersistentID, tmplItem);
                        cachedLastListForGetTracksByPlaylist = "";
                    }
                }
            }
        }

        /// <summary>
        /// Reads one iTunes track through COM and writes it into each cached playlist that iTunes
        /// lists as containing it, either adding it or replacing the stored entry, with an index
        /// update and a client notification. Only file or CD tracks are handled. Playlists not yet
        /// cached are skipped, and any exception is logged and swallowed.
        /// </summary>
        public void ImportTrackPlaylists(IITTrack track)
        {
            //Let us just exit if library is not loaded.
            if (Playlists == null)
                return;

            try
            {
                lock (Playlists)
                {
                    if (track is IITFileOrCDTrack)
                    {
                        IITFileOrCDTrack fileTrack = (IITFileOrCDTrack)track;
                        foreach (IITPlaylist playlist in fileTrack.Playlists)
                        {
                            ulong playlistId = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, playlist);
                            // This lock re-enters the monitor the thread already holds on
                            // Playlists, so it cannot deadlock against the outer one.
                            lock (Playlists)
                            {
                                if (Playlists.ContainsKey(playlistId))
                                {
                                    Dictionary<ulong, CachedFile> files = Playlists[playlistId];
                                    CachedFile file = new CachedFile();
                                    // Only basic fields are fetched here, unlike the basic plus
                                    // extended level CacheTrack uses by default.
                                    ITunesMapper.FetchFieldsForTrack(track, file, CachedFileDetailLevel.Basic);
                                    file.PersistentID = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, track);
                                    lock (files)
                                    {
                                        // Both branches store the newly built file; they differ
                                        // only in the log text and in sending AddTrack versus
                                        // UpdateTrack.
                                        if (!files.ContainsKey(file.PersistentID))
                                        {
                                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23996) + file.Name
                                                + EmbeddedResourceLoader.GetCachedString(24062) + file.PersistentID
                                                + EmbeddedResourceLoader.GetCachedString(24046) + playlistId
                                                + EmbeddedResourceLoader.GetCachedString(23832) + playlist.Name);
                                            files.Add(file.PersistentID, file);
                                            indexBuilder.ReplaceFileInIndexes(playlistId, file);
                                            HomeServerService.NotifyPlaylistChanged(Common.Action.AddTrack, playlistId, file.PersistentID, file);
                                        }
                                        else
                                        {
                                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23837) + file.Name
                                                + EmbeddedResourceLoader.GetCachedString(23846) + playlistId
                                                + EmbeddedResourceLoader.GetCachedString(23832) + playlist.Name);
                                            files[file.PersistentID] = file;
                                            indexBuilder.ReplaceFileInIndexes(playlistId, file);
                                            HomeServerService.NotifyPlaylistChanged(Common.Action.UpdateTrack, playlistId, file.PersistentID, file);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23873) + e.ToString());
            }
        }

        /// <summary>
        /// Caches a track with both basic and extended fields.
        /// </summary>
        private CachedFile CacheTrack(IITTrack track, Dictionary<ulong, CachedFile> files)
        {
            return CacheTrack(track, files, CachedFileDetailLevel.Basic | CachedFileDetailLevel.Extended);
        }

        /// <summary>
        /// Builds a CachedFile from an iTunes track and adds it to files, unless that persistent ID
        /// is already present; then the first entry is kept and the duplicate is only logged. The
        /// new object is returned either way, so the result does not tell whether it was stored. A
        /// null track yields an unpopulated file.
        /// </summary>
        private CachedFile CacheTrack(IITTrack track, Dictionary<ulong, CachedFile> files, CachedFileDetailLevel level)
        {
            CachedFile file = new CachedFile();
            if (track != null)
            {
                file.PersistentID = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, track);
                ITunesMapper.FetchFieldsForTrack(track, file, level);
            }
            if (!files.ContainsKey(file.PersistentID))
            {
                files.Add(file.PersistentID, file);
            }
            else
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(18240) + file.ObjectID + ", type," + file.Name + "');");
            }
            return file;
        }

        /// <summary>
        /// Rebuilds one playlist's cache from iTunes over COM. Each track is cached into a fresh
        /// dictionary, which then replaces the playlist's entry in Playlists under the lock.
        /// Building it apart from Playlists means readers never see a half-filled playlist.
        /// </summary>
        public void ImportPlaylistTracks(IITPlaylist playlist)
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(18076) + playlist.playlistID
                + EmbeddedResourceLoader.GetCachedString(18055) + playlist.Name
                + EmbeddedResourceLoader.GetCachedString(21911));
            ulong playlistId = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, playlist);
            Dictionary<ulong, CachedFile> files = new Dictionary<ulong, CachedFile>();

            foreach (IITTrack track in playlist.Tracks)
            {
                bool retry = true;
                int tries = 0;
                // tries++ < 6 compares before incrementing, so a track gets at most six attempts,
                // with tries 0 to 5. Only COM errors carrying the code below are retried; other
                // COM errors skip the track, and other exceptions leave the method.
                while (retry && tries++ < 6)
                {
                    try
                    {
                        CacheTrack(track, files);
                        retry = false;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // RescanLibrary's warning describes this same code as a
                        // class-not-registered error, which can appear while iTunes is still
                        // starting; recovery and a two-second pause come before the retry.
                        if (e.ToString().Contains("80040154"))
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(18052));
                            ComRecovery.Recover(true);
                            System.Threading.Thread.Sleep(2000);
                            retry = true;
                        }
                        else
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(18130) + e.ToString());
                            retry = false;
                        }
                    }
                }
                // Releasing each wrapper as soon as its track is cached frees the COM reference
                // instead of waiting for garbage collection.
                if (track != null && System.Runtime.InteropServices.Marshal.IsComObject(track))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(track);
            }

            // Remove then Add replaces the entry, since Add throws on an existing key.
            lock (Playlists)
            {
                if (Playlists.ContainsKey(playlistId))
                    Playlists.Remove(playlistId);
                Playlists.Add(playlistId, files);
            }
            cachedLastListForGetTracksByPlaylist = "";
        }

        /// <summary>
        /// Registers an iTunes playlist's metadata and makes sure Playlists has a dictionary for
        /// it; the dictionary stays empty until ImportPlaylistTracks fills it. The metadata entry
        /// is appended without checking for an existing entry with the same persistent ID.
        /// </summary>
        public void AddPlaylistFromITunes(IITPlaylist playlist)
        {
            elnoTo.Common.Playlist plMeta = new elnoTo.Common.Playlist();
            plMeta.Name = playlist.Name;
            plMeta.PlaylistId = playlist.playlistID;
            // The iTunes kind is cast straight to PlaylistKind, so the two enums' numeric values
            // must line up; the same holds for SpecialKind below.
            plMeta.Kind = (PlaylistKind)playlist.Kind;
            if (playlist is IITUserPlaylist)
            {
                IITUserPlaylist userPlaylist = (IITUserPlaylist)playlist;
                plMeta.SpecialKind = (PlaylistSpecialKind)userPlaylist.SpecialKind;
                plMeta.Shared = userPlaylist.Shared;
                plMeta.Smart = userPlaylist.Smart;
                // Only user playlists carry special kind, shared, smart and parent values;
                // ParentId stays unset for top-level playlists.
                if (userPlaylist.Parent != null)
                    plMeta.ParentId = userPlaylist.Parent.playlistID;
            }
            plMeta.Shuffle = playlist.Shuffle;
            plMeta.PersistentID = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, playlist);
            PlaylistMetadata.Add(plMeta);
            if (Playlists != null && !Playlists.ContainsKey(plMeta.PersistentID))
                Playlists.Add(plMeta.PersistentID, new Dictionary<ulong, CachedFile>());
            cachedLastListForGetTracksByPlaylist = "";
        }

        /// <summary>
        /// The library dictionary stored at key 0. It is null only when Playlists is null, and the
        /// indexer throws if key 0 is absent.
        /// </summary>
        public Dictionary<ulong, CachedFile> LibraryFiles
        {
            get
            {
                if (Playlists == null)
                    return null;
                return Playlists[0];
            }
        }

        /// <summary>
        /// Removes a track from one cached playlist, or from every cached playlist when playlist is
        /// 0; because 0 also matches the library key, that includes the library. Example:
        /// persistentid 5 with playlist 0 drops track 5 from every dictionary holding it, while
        /// playlist 7 touches only playlist 7. EmitEvent controls the RemoveTrack notification.
        /// </summary>
        public void RemoveFileFromPlaylists(ulong persistentid, ulong playlist, bool EmitEvent)
        {
            //Let us just exit if library is not loaded.
            if (Playlists == null)
                return;

            foreach (ulong search in (Playlists.Keys))
            {
                //Only do removal if the playlist was not specified, or if it was specified uses that one (to help in races)
                if (playlist == 0 || playlist == search)
                {
                    if (Playlists[search].ContainsKey(persistentid))
                    {
                        Logger.LogVerbose("INFO [elnoTo], Removing  [TrackID: " + persistentid + EmbeddedResourceLoader.GetCachedString(17941) + search);
                        CachedFile track = Playlists[search][persistentid];
                        //Remove it from the index
                        indexBuilder.RemoveFileFromIndexes(search, track);
                        Playlists[search].Remove(persistentid);
                        cachedLastListForGetTracksByPlaylist = "";

                        if (EmitEvent)
                        {
                            // The notification carries only the IDs, no track object.
                            HomeServerService.NotifyPlaylistChanged(Common.Action.RemoveTrack, search, persistentid, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks every playlist of the iTunes library source and runs RemoveMissingTracks on each.
        /// It therefore deletes file tracks that have no location from iTunes, and it returns the
        /// total number deleted.
        /// </summary>
        public int CountTracks()
        {
            int count = 0;
            IITSource source = ITunesManager.ITunesApp.LibrarySource;
            foreach (IITPlaylist playlist in source.Playlists)
            {
                count += RemoveMissingTracks(ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, playlist));
            }
            return count;
        }

        /// <summary>
        /// Deletes from iTunes every file or CD track in the playlist whose Location is null or
        /// empty, and returns how many were deleted. GetITunesPlaylist must find the playlist,
        /// because the Tracks access below assumes a non-null result.
        /// </summary>
        public int RemoveMissingTracks(ulong playlistId)
        {
            IITPlaylist playlist = GetITunesPlaylist(playlistId);
            int removed = 0;
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17925));
            // Tracks are first copied into a list, so deletions run over a snapshot and not while
            // the COM collection is being walked.
            List<IITTrack> tracks = new List<IITTrack>();
            foreach (IITTrack track in playlist.Tracks)
            {
                tracks.Add(track);
            }
            //Walk backwards so deletions don't disturb the remaining tracks
            for (int i = tracks.Count - 1; i >= 0; i--)
            {
                IITTrack track = tracks[i];
                if (track is IITFileOrCDTrack)
                {
                    IITFileOrCDTrack fileTrack = (IITFileOrCDTrack)track;
                    // Tracks of other kinds are never deleted. A track with a non-empty location
                    // is kept, whether or not a file exists there.
                    if (fileTrack.Location == null || fileTrack.Location == "")
                    {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17956) + track.Name + EmbeddedResourceLoader.GetCachedString(17994));
                        removed++;
                        track.Delete();
                    }
                }
            }
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(18041) + removed + EmbeddedResourceLoader.GetCachedString(18033));
            return removed;
        }

        /// <summary>
        /// Group index over cached files, per playlist. RescanLibrary assigns it from the importer
        /// on each load, and it stays null until the first load, so grouped queries and track
        /// updates depend on a completed scan.
        /// </summary>
        private CachedFileIndex indexBuilder = null;

        /// <summary>
        /// DateTime.MinValue turns off the date filter, so this returns the playlist's full size,
        /// or -1 when the playlist is not cached.
        /// </summary>
        public int CountFiles(ulong playlist)
        {
            return CountFilesSince(playlist, System.DateTime.MinValue);
        }
        /// <summary>
        /// Unfiltered page: the MinValue date and the empty search below pass every track.
        /// </summary>
        public List<CachedFile> GetFiles(ulong playlist, int start, int count)
        {
            return GetFiles(playlist, start, count, System.DateTime.MinValue);
        }
        public List<CachedFile> GetFiles(ulong playlist, int start, int count, System.DateTime lastModified)
        {
            return GetFiles(playlist, start, count, lastModified, "");
        }
        /// <summary>
        /// Null container and device are handed straight to ResolveTranscodeMap for each result.
        /// </summary>
        public List<CachedFile> GetFiles(ulong playlist, int start, int count, System.DateTime lastModified, string search)
        {
            return GetFilesFiltered(playlist, start, count, lastModified, search, null, null);
        }
        /// <summary>
        /// Returns a page of a cached playlist's tracks, filtered by change date and search text,
        /// with PreferredTranscodeMap set on each result. Returns null for an unknown playlist and
        /// an empty list when anything throws.
        /// </summary>
        public List<CachedFile> GetFilesFiltered(ulong playlist, int start, int count, System.DateTime lastModified, string searchstring, string transcodecontainer, string deviceid)
        {
            List<CachedFile> returnData = new List<CachedFile>();

            try
            {
                //If we're getting the entire list, we want to collect them all
                if(count==-1 || start ==-1)
                {
                    count=int.MaxValue;
                    start=0;
                }
                if (!Playlists.ContainsKey(playlist)) return null;
                var files = Playlists[playlist];
                // count acts as an end position, since the query skips start items and then takes
                // count - start. Example: start 10 and count 25 on a 100-track playlist yield
                // items 10 through 24, 15 in all. On a 20-track playlist, count becomes 20 and 10
                // items come back.
                if (count > files.Values.Count) //Truncate to actual length of the playlist
                    count = files.Values.Count;
                lock (Playlists) //We don't want to be enumerating these collections while they're being changed and if we're enumerating we need to lock it again.
                {
                    // A track passes the date test when lastModified is MinValue or when it was
                    // modified or added after that time. It passes the search when any enabled
                    // field contains the text, compared in lower case. With these default flags an
                    // empty search matches every track, and "love" matches on name, album, artist,
                    // album artist or programme.
                    bool tmpOrAll = true; //By default an empty search returns everything
                    bool tmpOrName = true; //By default search track name
                    bool tmpOrAlbum = true;
                    bool tmpOrArtists = true;
                    bool tmpOrAlbumArtist = true;
                    bool tmpOrProgramme = true;
                    //If we've got a special search string we need to look to see if the string matches a new environment
                    if (searchstring.StartsWith("or-"))
                    {
                        searchstring = searchstring.Substring("or-".Length + 1); //Remove the or prefix and the space
                        tmpOrName = false;
                        tmpOrAlbum = false;
                        tmpOrProgramme = false;
                        tmpOrAll = false; //Setup a new search mode
                    }
                    //This method is used to list the specific content for a playlist we can get an index of the list including a search string. 
                    List<CachedFile> tmpPLlist = files.Values.Where
                    (
                        o =>
                        (
                            (lastModified == System.DateTime.MinValue) ||   // Will display everything when the date is the MinValue
                            (o.LastModifiedDate > lastModified) ||
                            (o.DateAdded > lastModified)
                         )
                        &&
                        (
                            (tmpOrAll && searchstring == "") ||
                            (tmpOrName && o.Name.ToLower().Contains(searchstring.ToLower()))
                            || (tmpOrAlbum && o.Album.ToLower().Contains(searchstring.ToLower()))
                            || (tmpOrArtists && o.Artist.ToLower().Contains(searchstring.ToLower()))
                            || (tmpOrAlbumArtist && o.AlbumArtist.ToLower().Contains(searchstring.ToLower()))
                            || (tmpOrProgramme && o.Programme.ToLower().Contains(searchstring.ToLower()))
                        )
                     ).Skip(start).Take(count - start).ToList<CachedFile>();

                    // The transcode map is looked up only for the tracks of the returned page; a
                    // track with no map gets the empty string.
                    foreach (CachedFile cf in tmpPLlist)
                    {
                        var tmpmap = ResolveTranscodeMap(cf.Filename, transcodecontainer, deviceid);
                        cf.PreferredTranscodeMap = (tmpmap == null)?"":tmpmap.Id;
                    }
                    returnData = tmpPLlist;
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR [elnoTo], GetTracksByPlaylistIndexed error :" + e.ToString());
            }
            return returnData;
        }

        /// <summary>
        /// An empty search returns every group.
        /// </summary>
        public PlaylistGroupedReply GetGroupedTracks(ulong playlist, GroupKind groupingLevel, int start, int count)
        {
            return GetGroupedTracks(playlist, groupingLevel, start, count, "");
        }
        /// <summary>
        /// Searches the grouping values amongst the returned content
        /// </summary>
        /// <param name="playlist"></param>
        /// <param name="groupingLevel"></param>
        /// <param name="searchstring"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public PlaylistGroupedReply GetGroupedTracks(ulong playlist, GroupKind groupingLevel, int start, int count, string searchstring)
        {
            // Builds one row per group of this playlist from the index (album with album artist,
            // artist, genre, composer, or TV show with series), sorted by those keys, then filters
            // the rows by search text and pages them. Returns null for an unknown playlist; an
            // exception leaves the empty reply.
            var obj = new PlaylistGroupedReply();
            try
            {
                if (!Playlists.ContainsKey(playlist)) return null;
                var files = Playlists[playlist];

                // A count of 0, or a count beyond the playlist's track count, becomes that track
                // count; it is then used as an end position in the Skip/Take below.
                if (count > files.Values.Count || count == 0) //Truncate to actual length of the playlist
                    count = files.Values.Count;
                IEnumerable<elnoTo.Common.MiniCachedFile> files2 = null;
                //Lock the dictionary since we don't want it to change while its being enumerated
                lock (Playlists)
                {
                    switch (groupingLevel)
                    {
                        case GroupKind.Album:
                            // Each index row carries the group keys in Key1 and Key2, plus a
                            // persistent ID, a modified date and a track count. For albums Key2 is
                            // the album artist, so the same album name by two artists gives two
                            // rows.
                            var Albums = (from index in indexBuilder.GetIndexes(playlist, GroupKind.Album, 0, 0)
                                          select new elnoTo.Common.MiniCachedFile
                                          {
                                              Album = index.Key1,
                                              AlbumArtist = index.Key2,
                                              PersistentID = index.PersistentID,
                                              LastModifiedDate = index.LastModifiedDate,
                                              TrackCount = (uint)index.Count,
                                              GroupSource = GroupKind.Album
                                          }).OrderBy(cf => cf.Album).ThenBy(cf => cf.AlbumArtist);
                            files2 = Albums;
                            break;
                        case GroupKind.Artist:
                            var Artists = (from index in indexBuilder.GetIndexes(playlist, GroupKind.Artist, 0, 0)
                                           select new elnoTo.Common.MiniCachedFile
                                           {
                                               Artist = index.Key1,
                                               PersistentID = index.PersistentID,
                                               LastModifiedDate = index.LastModifiedDate,
                                               TrackCount = (uint)index.Count,
                                               GroupSource = GroupKind.Artist
                                           }).OrderBy(cf => cf.Artist);
                            files2 = Artists;
                            break;
                        case GroupKind.Genre:
                            var Genres = (from index in indexBuilder.GetIndexes(playlist, GroupKind.Genre, 0, 0)
                                          select new elnoTo.Common.MiniCachedFile
                                          {
                                              Genre = index.Key1,
                                              PersistentID = index.PersistentID,
                                              LastModifiedDate = index.LastModifiedDate,
                                              TrackCount = (uint)index.Count,
                                              GroupSource = GroupKind.Genre
                                          }).OrderBy(cf => cf.Genre);
                            files2 = Genres;
                            break;
                        case GroupKind.Composer:
                            var Composers = (from index in indexBuilder.GetIndexes(playlist, GroupKind.Composer, 0, 0)
                                             select new elnoTo.Common.MiniCachedFile
                                             {
                                                 Composer = index.Key1,
                                                 PersistentID = index.PersistentID,
                                                 LastModifiedDate = index.LastModifiedDate,
                                                 TrackCount = (uint)index.Count,
                                                 GroupSource = GroupKind.Composer
                                             }).OrderBy(cf => cf.Composer);
                            files2 = Composers;
                            break;
                        case GroupKind.TVShow:
                            var TVShows = (from index in indexBuilder.GetIndexes(playlist, GroupKind.TVShow, 0, 0)
                                           select new elnoTo.Common.MiniCachedFile
                                           {
                                               // For TV shows Key2 holds the series number,
                                               // converted with Convert.ToInt32, so rows sort by
                                               // programme and then by series as a number.
                                               Programme = index.Key1,
                                               SeriesNumber = Convert.ToInt32(index.Key2),
                                               PersistentID = index.PersistentID,
                                               LastModifiedDate = index.LastModifiedDate,
                                               TrackCount = (uint)index.Count,
                                               GroupSource = GroupKind.TVShow
                                           }).OrderBy(cf => cf.Programme).ThenBy(cf => cf.SeriesNumber);
                            files2 = TVShows;
                            break;
                    }
                }

                //apply track search
                if (searchstring != null && searchstring != "")
                {
                    // "or-" searches album artist only, using the text after the three-character
                    // prefix as it stands: "or-abba" looks for "abba", while "or- abba" keeps the
                    // leading space.
                    if (searchstring.StartsWith("or-"))
                    {
                        string albumArtistSearch = searchstring.Substring("or-".Length);
                        files2 = files2.Where(o => o.AlbumArtist.IndexOf(albumArtistSearch, StringComparison.OrdinalIgnoreCase) != -1);
                    }
                    else
                    {
                        // Otherwise the text is matched case-insensitively against the grouping's
                        // own key; an album search also tries the album artist.
                        switch (groupingLevel)
                        {
                            case GroupKind.Album:
                                files2 = files2.Where(o => o.Album.IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) != -1
                                    || o.AlbumArtist.IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) != -1);
                                break;
                            case GroupKind.Artist:
                                files2 = files2.Where(o => o.Artist.IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) != -1);
                                break;
                            case GroupKind.Composer:
                                files2 = files2.Where(o => o.Composer.IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) != -1);
                                break;
                            case GroupKind.Genre:
                                files2 = files2.Where(o => o.Genre.IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) != -1);
                                break;
                            case GroupKind.TVShow:
                                files2 = files2.Where(o => o.Programme.IndexOf(searchstring, StringComparison.OrdinalIgnoreCase) != -1);
                                break;
                            default:
                                break;
                        }
                    }
                }

                // TotalResults counts every matching group before paging, so a client can compute
                // how many pages exist.
                obj.TotalResults = files2.Count();
                obj.Tracks = files2.Skip(start).Take(count - start).ToList<elnoTo.Common.MiniCachedFile>();
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR [elnoTo], Get Tracks By Playlist Error : " + e.ToString());
            }
            return obj;
        }
        /// <summary>
        /// Stamps the current time on every cached copy of a track, so GetFilesFiltered and
        /// CountFilesSince report the track as changed after any earlier time. Exceptions are
        /// logged, not thrown.
        /// </summary>
        public void TouchFile(ulong persistentid)
        {
            lock (Playlists)
            {
                try
                {
                    foreach (ulong key in (Playlists.Keys))
                    {
                        if (Playlists[key].ContainsKey(persistentid))
                        {
                            Playlists[key][persistentid].LastModifiedDate = DateTime.Now;
                            cachedLastListForGetTracksByPlaylist = "";
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17609) + persistentid + EmbeddedResourceLoader.GetCachedString(17645) + e.ToString());
                }
            }
        }

        /// <summary>
        /// No transcode container or device.
        /// </summary>
        public PlaylistGroupedReply GetGroupedTracksByValues(ulong playlist, GroupKind groupingLevel, string[] filter, int start, int count)
        {
            return GetGroupedTracksByValues(playlist, groupingLevel, filter, start, count, null, null);
        }
        /// <summary>
        /// Lists the tracks of one group, such as one album or one artist, from the index, sorted
        /// for playback and then paged. The last query's enumerable is kept with a text key, so
        /// repeated page requests for the same group reuse it.
        /// </summary>
        public PlaylistGroupedReply GetGroupedTracksByValues(ulong playlist, GroupKind groupingLevel, string[] filter, int start, int count, string transcodecontainer, string deviceid)
        {
            var obj = new PlaylistGroupedReply();
            try
            {
                if (!Playlists.ContainsKey(playlist)) return null;
                var files = Playlists[playlist];

                if (count > files.Values.Count || count == 0) //Truncate to actual length of the playlist
                    count = files.Values.Count;
                IEnumerable<elnoTo.Common.MiniCachedFile> files2 = null;

                //Before we run the query see if its all in cache
                lock (Playlists)
                {
                    // Example key: playlist 42, Album and filter {"Abbey Road", "The Beatles"}
                    // give "42-Album-Abbey Road-The Beatles".
                    string nextCachedLastList = playlist + "-" + groupingLevel.ToString();
                    for (int i = 0; i < filter.Length; i++)
                    {
                        nextCachedLastList += "-" + filter[i];
                    }

                    if (cachedLastListForGetTracksByPlaylist == nextCachedLastList)
                    {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17434) + nextCachedLastList + EmbeddedResourceLoader.GetCachedString(17445));
                        files2 = cachedLastListGetTracksByPlaylist;
                    }
                    else
                    {
                        // Album and TVShow read filter[0] and filter[1]; artist, genre and
                        // composer read only filter[0]. A shorter filter array throws, and the
                        // catch turns that into the empty reply.
                        switch (groupingLevel)
                        {
                            // Album tracks come in disc, track and play-order sequence.
                            case GroupKind.Album:
                                files2 = indexBuilder.GetFiles(playlist, groupingLevel, filter[0], filter[1], "")
                                    .OrderBy(o => o.DiscNumber).ThenBy(o => o.TrackNumber).ThenBy(o => o.PlayOrderIndex)
                                    .Select(o => ToMiniCachedFile(o));
                                break;
                            case GroupKind.Artist:
                                // Artist, genre and composer groups sort by track name first, then
                                // track number and play order.
                                files2 = indexBuilder.GetFiles(playlist, groupingLevel, filter[0], "", "")
                                    .OrderBy(o => o.Name).ThenBy(o => o.TrackNumber).ThenBy(o => o.PlayOrderIndex)
                                    .Select(o => ToMiniCachedFile(o));
                                break;
                            case GroupKind.Genre:
                                files2 = indexBuilder.GetFiles(playlist, groupingLevel, filter[0], "", "")
                                    .OrderBy(o => o.Name).ThenBy(o => o.TrackNumber).ThenBy(o => o.PlayOrderIndex)
                                    .Select(o => ToMiniCachedFile(o));
                                break;
                            case GroupKind.Composer:
                                files2 = indexBuilder.GetFiles(playlist, groupingLevel, filter[0], "", "")
                                    .OrderBy(o => o.Name).ThenBy(o => o.TrackNumber).ThenBy(o => o.PlayOrderIndex)
                                    .Select(o => ToMiniCachedFile(o));
                                break;
                            case GroupKind.TVShow:
                                // TV episodes sort by episode number and then episode ID, and this
                                // projection also copies EpisodeNumber, which ToMiniCachedFile
                                // leaves out.
                                files2 = indexBuilder.GetFiles(playlist, groupingLevel, filter[0], filter[1], "")
                                    .OrderBy(o => o.EpisodeNumber).ThenBy(o => o.EpisodeID)
                                    .Select(o => new elnoTo.Common.MiniCachedFile
                                    {
                                        Name = o.Name,
                                        Artist = o.Artist,
                                        Album = o.Album,
                                        AlbumArtist = o.AlbumArtist,
                                        TrackNumber = o.TrackNumber,
                                        EpisodeNumber = o.EpisodeNumber,
                                        Duration = o.Duration,
                                        VideoKind = o.VideoKind,
                                        PlayCount = o.PlayCount,
                                        Genre = o.Genre,
                                        Programme = o.Programme,
                                        Rating = o.Rating,
                                        SeriesNumber = o.SeriesNumber,
                                        PersistentID = o.PersistentID,
                                        Filename = o.Filename,
                                        LastModifiedDate = o.LastModifiedDate,
                                        Composer = o.Composer
                                    });
                                break;
                        }

                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17434) + nextCachedLastList + EmbeddedResourceLoader.GetCachedString(17489));
                        // Key and result are stored together under the lock, so a concurrent call
                        // cannot pair a new key with an old result.
                        cachedLastListForGetTracksByPlaylist = nextCachedLastList;
                        cachedLastListGetTracksByPlaylist = files2;
                    }

                    obj.TotalResults = files2.Count();

                    //instead of sending the entire enumerable collection, we just send the sub-list provided as a result here
                    obj.Tracks = files2.Skip(start).Take(count - start).ToList<elnoTo.Common.MiniCachedFile>();
                    // Transcode maps are resolved only for the page being returned.
                    foreach (elnoTo.Common.MiniCachedFile track in obj.Tracks)
                    {
                        var tmpmap = ResolveTranscodeMap(track.Filename, transcodecontainer, deviceid);
                        track.PreferredTranscodeMap = (tmpmap == null)?"":tmpmap.Id;
                    }
                    // Returning inside the lock block releases the monitor as the block exits.
                    return obj;
                }
            }
            catch (Exception e)
            {
                 Logger.LogVerbose("ERROR [elnoTo], Get Tracks By Playlist Filter Error : " + e.ToString());
            }
            return obj;
        }

        /// <summary>
        /// Copies the listing fields into the lighter MiniCachedFile; disc number, episode number,
        /// date added and play-order index are not carried over.
        /// </summary>
        private static elnoTo.Common.MiniCachedFile ToMiniCachedFile(CachedFile o)
        {
            return new elnoTo.Common.MiniCachedFile
            {
                Name = o.Name,
                Artist = o.Artist,
                Album = o.Album,
                TrackNumber = o.TrackNumber,
                Duration = o.Duration,
                AlbumArtist = o.AlbumArtist,
                VideoKind = o.VideoKind,
                PlayCount = o.PlayCount,
                Genre = o.Genre,
                Programme = o.Programme,
                Rating = o.Rating,
                SeriesNumber = o.SeriesNumber,
                PersistentID = o.PersistentID,
                Filename = o.Filename,
                LastModifiedDate = o.LastModifiedDate,
                Composer = o.Composer
            };
        }

        /// <summary>
        /// Given a filename and a requested transcode type. Returns the relevant transcodemap if any.
        /// </summary>
        /// <param name="filename">
        /// A <see cref="System.String"/>
        /// </param>
        /// <param name="deviceid">
        /// A <see cref="System.String"/>
        /// </param>
        /// <returns>
        /// A <see cref="TranscodeMap"/>
        /// </returns>
        public static TranscodeMap ResolveTranscodeMap(string filename, string transcodecontainer, string deviceid)
        {
            // Returns the first map TranscodeManager.SelectTranscodeMaps offers for the file.
            // Returns null for an empty name, an http or https URL, a path FileInfo rejects, an
            // empty candidate list or any exception. A null name also ends as null, through the
            // catch.
            try
            {
                // Filepath actually can be blank
                if (filename == "") return null;
                // Filepath can also be invalid, e.g. in case of
                // http:// tracks, ignore because FileInfo will crash
                if (filename.ToLower().StartsWith("http://") || filename.ToLower().StartsWith("https://")) return null;
                // Building the FileInfo makes a malformed path throw here, and the catch turns
                // that into null.
                System.IO.FileInfo fi = new System.IO.FileInfo(filename);

                List<TranscodeMap> derived = TranscodeManager.SelectTranscodeMaps(filename, transcodecontainer, deviceid, "", 1);

                if (derived != null && derived.Count > 0)
                {
                    return derived[0];
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR [elnoTo], GetTrackByTranscodeRequirements FilePath :" + filename + " Error :" + e.ToString());
            }
            return null;
        }
        #region LastModifiedDate Functions
        /// <summary>
        /// Returns -1 when the library is not loaded or the playlist is unknown, and the full size
        /// for MinValue. Otherwise it counts tracks modified or added strictly after lastReload.
        /// Example: with lastReload at noon, a track added at 9:00 and modified at 12:30 counts
        /// once, and one added and modified before noon does not count.
        /// </summary>
        public int CountFilesSince(ulong playlist, System.DateTime lastReload)
        {
            if (Playlists == null) return -1;
            if (!Playlists.ContainsKey(playlist)) return -1;
            var files = Playlists[playlist];

            if(lastReload==System.DateTime.MinValue){ return files.Values.Count; }

            int count=0;
            foreach(CachedFile rs in files.Values){
                if(rs.LastModifiedDate > lastReload ||
                    rs.DateAdded > lastReload){ count++; }
            }
            return count;
        }
        /// <summary>
        /// Scans the playlist's values for a matching persistent ID; returns false when the
        /// playlist is not cached.
        /// </summary>
        public bool ContainsFile(ulong playlist, CachedFile track)
        {
            if(Playlists.ContainsKey(playlist)){
                lock (Playlists)
                {
                    Dictionary<ulong, CachedFile> files = Playlists[playlist];

                    foreach (CachedFile file in files.Values)
                    {
                        if (file.PersistentID == track.PersistentID) return true;
                    }
                }
                return false;
            }
            return false;
        }
        #endregion
        #region Playlist Manipulation
        /// <summary>
        /// Writes name and shuffle to the iTunes playlist found by persistent ID. It then swaps the
        /// cached metadata entry having the same iTunes PlaylistId for the passed object, which
        /// ends up last in the list. Returns false when iTunes has no such playlist or a call
        /// throws.
        /// </summary>
        public bool UpdatePlaylist(elnoTo.Common.Playlist playlist)
        {
            try
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17909) + playlist.PlaylistId + ", type," + playlist.Name + "');");

                IITPlaylist playlistObj = GetITunesPlaylist(playlist);
                if (playlistObj == null) return false;
                playlistObj.Name = playlist.Name;
                playlistObj.Shuffle = playlist.Shuffle;
                // The backwards loop keeps RemoveAt from shifting entries still to be visited;
                // only the first match from the end is removed.
                for (int i = PlaylistMetadata.Count - 1; i >= 0; i--)
                {
                    if (PlaylistMetadata[i].PlaylistId == playlist.PlaylistId)
                    {
                        PlaylistMetadata.RemoveAt(i); //Reload cache of playlists
                        break;
                    }
                }
                PlaylistMetadata.Add(playlist); //Reload cache of playlists

                ITunesManager.ReleaseComObject(playlistObj);

                return true;
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR [elnoTo], Playlist Delete Error :" + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Deletes the playlist in iTunes first, then drops its metadata and its track dictionary
        /// from the cache. If the iTunes call throws, the cache is left as it was and the method
        /// returns false.
        /// </summary>
        public bool DeletePlaylist(ulong playlistid)
        {
            try
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17718) + playlistid);

                IITPlaylist playlist = GetITunesPlaylist(playlistid);
                if (playlist == null) return false;
                playlist.Delete();
                for (int i = PlaylistMetadata.Count - 1; i >= 0; i--)
                {
                    if (PlaylistMetadata[i].PersistentID == playlistid)
                    {
                        PlaylistMetadata.RemoveAt(i); //Reload cache of playlists
                        break;
                    }
                }
                ITunesManager.ReleaseComObject(playlist);

                lock (Playlists)
                {
                    if (Playlists.ContainsKey(playlistid))
                        Playlists.Remove(playlistid);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR [elnoTo], Playlist Delete Error :" +e.ToString());
                return false;
            }
        }
        #endregion

        #region Library Manipulation
        /// <summary>
        /// Ask for a rescan of the library on the next timer tick
        /// </summary>
        public void RequestRefresh()
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(17753));
            // InstantReload makes the next rescan end with a library-wide change notification even
            // when the metadata diff finds nothing.
            InstantReload = true;
            // Restarting the one-shot timer schedules the scan one second from now, merging it
            // with any pending watcher-triggered scan.
            timerReload.Stop();
            timerReload.Start();
        }

        /// <summary>
        /// Finds the iTunes playlist by its numeric playlistID, where the last match wins because
        /// the loop does not stop early. It converts that playlist to a persistent ID and checks
        /// the cached dictionary for the file. The playlist must already be cached, since the
        /// indexer throws for a missing key.
        /// </summary>
        public bool IsFileInPlaylist(int playlistId, CachedFile file)
        {
            IITPlaylist found = null;
            foreach (IITPlaylist playlist in ITunesManager.ITunesApp.LibrarySource.Playlists)
            {
                if (playlist.playlistID == playlistId)
                    found = playlist;
            }
            if (found == null) return false;

            ulong persistentId = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, found);
            lock (Playlists)
            {
                Dictionary<ulong, CachedFile> files = Playlists[persistentId];
                foreach (CachedFile cached in files.Values)
                {
                    if (cached.PersistentID == file.PersistentID) return true;
                }
            }
            return false;
        }
        #endregion
        #region Internal Methods
        /// <summary>
        /// Rescan the library and send update events
        /// </summary>
        private void RescanLibrary()
        {
            // Nothing is scanned while ITunesManager reports no connection, and the existing cache
            // stays in place.
            if (!ITunesManager.IsConnected)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23688));
                return;
            }
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23750));

            // lock(this) keeps StartProc's scan and the timer's scans from running at the same
            // time.
            lock (this)
            {
                Logger.LogVerbose("INFO [elnoTo], Performing complete rescan of the iTunes library...");

                //Cache the contents we're about to destroy.
                List<elnoTo.Common.Playlist> playlistMetaAdd = new List<elnoTo.Common.Playlist>();
                // The old metadata is copied before clearing, so it can be diffed against the new
                // list and restored if every round fails.
                foreach (elnoTo.Common.Playlist pl in PlaylistMetadata)
                    playlistMetaAdd.Add(pl);

                //Destroy our cached playlists
                PlaylistMetadata.Clear();

                #region Gather New Data

                int tries = 0;
                bool success = false;
                int playlistsChanged = 0;

                // At most six rounds. A round ends the loop only when it sets success, so an
                // exception of any kind starts a new round with a fresh importer.
                while (tries < 6 && !success)
                {
                    tries++;
                    Logger.LogVerbose("INFO [elnoTo], RescanLibrary Round " + tries);
                    try
                    {
                        LibraryImporter importer = new LibraryImporter();
                        Logger.LogVerbose("INFO [elnoTo], RescanLibrary - Preparing to scan with new DB object ");
                        importer.LoadLibrary(ITunesManager.LibraryXmlPath);
                        Logger.LogVerbose("INFO [elnoTo], RescanLibrary - Scanning ");
                        // The previous playlist map is kept only for diffing. On the first scan it
                        // is the empty initial dictionary, so no per-track events go out.
                        Dictionary<ulong, Dictionary<ulong, CachedFile>> PlaylistsOld = Playlists;
                        Playlists = importer.PlaylistFileMap;
                        PlaylistMetadata = importer.PlaylistsById.Values.ToList();
                        indexBuilder = importer.FileIndex;
                        // Reset is called only after Playlists, the metadata and the index have
                        // taken the importer's objects.
                        importer.Reset();
                        cachedLastListForGetTracksByPlaylist = "";

                        IITSource librarySource = ITunesManager.ITunesApp.LibrarySource;
                        foreach (IITPlaylist itPlaylist in librarySource.Playlists)
                        {
                            // Hidden playlists, the main library playlist and non-user playlists
                            // are left to the XML import.
                            if (!itPlaylist.Visible || itPlaylist.playlistID == ITunesManager.ITunesApp.LibraryPlaylist.playlistID)
                                continue;
                            if (!(itPlaylist is IITUserPlaylist))
                                continue;

                            IITUserPlaylist userPlaylist = (IITUserPlaylist)itPlaylist;
                            // Podcast playlists are reloaded over COM every scan, replacing
                            // whatever dictionary the XML import stored for them.
                            if (userPlaylist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindPodcasts)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23345));
                                ImportPlaylistTracks(userPlaylist);
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23410));
                            }

                            ulong itPlaylistId = ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, itPlaylist);
                            // Playlists that iTunes shows but the XML import did not produce are
                            // added to the metadata and loaded track by track through COM.
                            bool known = false;
                            foreach (elnoTo.Common.Playlist pl in PlaylistMetadata)
                            {
                                if (pl.PersistentID == itPlaylistId)
                                {
                                    known = true;
                                    break;
                                }
                            }
                            if (!known)
                            {
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23180) + itPlaylist.Name + EmbeddedResourceLoader.GetCachedString(23274));
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23070) + itPlaylist.Name + EmbeddedResourceLoader.GetCachedString(2622));
                                AddPlaylistFromITunes(itPlaylist);
                                ImportPlaylistTracks(itPlaylist);
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(23410));
                            }
                        }

                        Logger.LogVerbose("INFO [elnoTo], RescanLibrary - Scan Successful flush playlist meta ");
                        IList<elnoTo.Common.Playlist> metaAdd = new List<elnoTo.Common.Playlist>();
                        IList<elnoTo.Common.Playlist> metaRem = new List<elnoTo.Common.Playlist>();
                        IList<elnoTo.Common.Playlist> metaChanges = new List<elnoTo.Common.Playlist>();
                        Logger.LogVerbose("INFO [elnoTo], RescanLibrary - Config flush playlist meta ");
                        // MergeUpdate compares the old and new metadata lists on the fields named
                        // by the resource strings and fills the added, removed and changed lists.
                        MergeUpdate.WhatsChanged<elnoTo.Common.Playlist>(playlistMetaAdd, PlaylistMetadata, ref metaAdd, ref metaRem, ref metaChanges,
                            EmbeddedResourceLoader.GetCachedString(22987),
                            new string[] { EmbeddedResourceLoader.GetCachedString(22982) });

                        //Issue Events to our Service
                        if (metaAdd.Count > 0 || metaRem.Count > 0 || metaChanges.Count > 0)
                        {
                            //For the playlist manager notification is the simplest method to get them to flush data.
                            Logger.LogVerbose("INFO [elnoTo], Notifying playlists data ");
                            // Any playlist-level change sends one library-wide notification to
                            // clients and plugins rather than one per playlist.
                            HomeServerService.NotifyPlaylistChanged(Common.Action.NotifyLibraryChanges, 0, 0, null);
                            ServerState.Plugins.OnLibraryUpdated(Common.Action.NotifyLibraryChanges, (CachedFile)null);
                            success = true;
                        }
                        else
                            Logger.LogVerbose("INFO [elnoTo], INFO Rescanning iTunes Library No changes in Playlists between scans");

                        //Pass on individual track change notification to clients
                        foreach (ulong rs in (Playlists.Keys))
                        {
                            // Per-playlist track diff; playlists that are new in this scan have no
                            // old dictionary and send no track events.
                            IList<CachedFile> trackAdd = new List<CachedFile>();
                            IList<CachedFile> trackRem = new List<CachedFile>();
                            IList<CachedFile> trackChange = new List<CachedFile>();
                            Dictionary<ulong, CachedFile> newFiles = Playlists[rs];

                            //If we have our previous cache!
                            if (PlaylistsOld.ContainsKey(rs))
                            {
                                Dictionary<ulong, CachedFile> oldFiles = PlaylistsOld[rs];
                                Logger.LogVerbose("INFO [elnoTo], RescanLibrary - Tracks Changed Event ");

                                MergeUpdate.WhatsChanged<CachedFile>(oldFiles.Values, newFiles.Values, ref trackAdd, ref trackRem, ref trackChange,
                                    EmbeddedResourceLoader.GetCachedString(22987),
                                    new string[]
                                    {
                                        EmbeddedResourceLoader.GetCachedString(22742),
                                        EmbeddedResourceLoader.GetCachedString(22734),
                                        EmbeddedResourceLoader.GetCachedString(22725),
                                        EmbeddedResourceLoader.GetCachedString(22780),
                                        EmbeddedResourceLoader.GetCachedString(22755),
                                        EmbeddedResourceLoader.GetCachedString(22553)
                                    });
                                // playlistsChanged accumulates over all playlists, so once the
                                // running total reaches 30, every later playlist is skipped too.
                                // Example: 10 changes in the first playlist are sent one by one.
                                // Then 25 more in the second bring the total to 35, so they and
                                // all later ones are covered by the single notification that
                                // InstantReload triggers.
                                playlistsChanged += trackAdd.Count + trackRem.Count + trackChange.Count;
                                Logger.LogVerbose("INFO [elnoTo], RescanLibrary - Find Change Playlist Events "+playlistsChanged+" Add "+trackAdd.Count+" Rem "+trackRem.Count+" Changed "+trackChange.Count);
                                if (playlistsChanged < 30) // big operations are very slow
                                {
                                    foreach (CachedFile item in trackAdd)
                                    {
                                        HomeServerService.NotifyPlaylistChanged(Common.Action.AddTrack, rs, item.PersistentID, item);
                                        ServerState.Plugins.OnLibraryUpdated(Common.Action.AddTrack, item);
                                    }
                                    foreach (CachedFile item in trackRem)
                                    {
                                        HomeServerService.NotifyPlaylistChanged(Common.Action.RemoveTrack, rs, item.PersistentID, item);
                                        ServerState.Plugins.OnLibraryUpdated(Common.Action.RemoveTrack, item);
                                    }
                                    foreach (CachedFile item in trackChange)
                                    {
                                        HomeServerService.NotifyPlaylistChanged(Common.Action.UpdateTrack, rs, item.PersistentID, item);
                                        ServerState.Plugins.OnLibraryUpdated(Common.Action.UpdateTrack, item);
                                    }
                                }
                                else
                                    InstantReload = true; //Too many changes in one step, clients get a single library change notification instead
                            }
                        }
                        cachedLastListForGetTracksByPlaylist = "";
                        success = true;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // For this code, COM is recovered and the round waits two seconds before
                        // retrying; other COM errors start the next round at once without a log
                        // entry.
                        if (e.ToString().Contains("80040154"))
                        {
                            Logger.LogVerbose("WARNING [elnoTo], Rescanning iTunes Library COMException thrown looks like we got a class not registered error, this might indicate iTunes was just being initialized");
                            ComRecovery.Recover(true);
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogVerbose("ERROR [elnoTo], Rescanning iTunes Library Error :" + e.ToString());
                    }
                }
                
                // After six failed rounds, the metadata from before the scan is put back.
                if (!success)
                    PlaylistMetadata = playlistMetaAdd; //Keep the playlists we had when the library could not be read
                // This runs whether or not the scan succeeded, so a RequestRefresh always ends in
                // a library-wide notification.
                if (InstantReload)
                {
                    InstantReload = false;
                    Logger.LogVerbose("INFO [elnoTo], Rescanning iTunes Library after an instant reload will issue scan ready before the track changed messages");
                    // Same notification as for metadata changes, telling clients and plugins to
                    // refresh everything.
                    HomeServerService.NotifyPlaylistChanged(Common.Action.NotifyLibraryChanges, 0, 0, null);
                    ServerState.Plugins.OnLibraryUpdated(Common.Action.NotifyLibraryChanges, (CachedFile)null);
                }

                #endregion
            }
        }
        /// <summary>
        /// Looks the playlist up in the iTunes library source by persistent ID, passing the two int
        /// parts that ExtensionMethods.HighInt and LowInt produce from the 64-bit value. Callers
        /// here test the result for null.
        /// </summary>
        public IITPlaylist GetITunesPlaylist(ulong PersistentID)
        {
            return ITunesManager.ITunesApp.LibrarySource.Playlists.get_ItemByPersistentID(
                (int)ExtensionMethods.HighInt(PersistentID), (int)ExtensionMethods.LowInt(PersistentID));
        }

        /// <summary>
        /// Overload for a metadata object, using its persistent ID.
        /// </summary>
        private IITPlaylist GetITunesPlaylist(elnoTo.Common.Playlist playlist)
        {
            return GetITunesPlaylist(playlist.PersistentID);
        }

        /// <summary>
        /// Starts playback of the playlist's first track in iTunes. Returns false when the playlist
        /// is not found or the COM call throws.
        /// </summary>
        public bool PlayPlaylist(ulong playlistid)
        {
            try
            {
                IITPlaylist playlist = GetITunesPlaylist(playlistid);
                if (playlist == null)
                {
                    Logger.LogVerbose("WARNING [elnoTo], Play Playlist attempt on file we don't know anything about, aborted!");
                    return false;
                }
                else
                    playlist.PlayFirstTrack();

                return true;
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR [elnoTo], Play Playlist Error :" + e.ToString());
            }

            return false;
        }
        #endregion
    }
}
