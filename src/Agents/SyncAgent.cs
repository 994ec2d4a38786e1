/*
 * Synchronises this server's subscriptions to playlists shared by other servers, once an hour.
 * PerformTask walks every subscription and, for each one, connects to the owning server, pages the
 * playlist's tracks down and keys them by DuplicateKey. ProcessSyndicationStateForSubscription
 * then queues the tracks not yet in the local library and drops queued items the remote no longer
 * lists. Imported queue entries whose earlier file still exists are moved and re-tagged through
 * ProcessSyncItemFileChange. Each subscription's status, attempt time and change notification are
 * written back whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// Task for perfroming syncronistations with remote servers
    /// </summary>
    class SyncAgent : AgentBase
    {
        #region Setup stuff

        protected override void InitProc()
        {
            // The poll interval is one hour, and ITunesAgent is registered as a dependent agent.
            this.Name = "Sync Library";
            this.Description = "Syncronises subscriptions to shared libraries on other elnoTos";
            this.Categories = AgentKind.Sync;
            this.DependentAgents.Add(typeof(ITunesAgent));
            this.PollInterval = new TimeSpan(1, 0, 0);
            this.Stage = StartupStage.Time;
        }

        #endregion

        #region ILicensable Members

        public override bool IsLicensed
        {
            // Licensed only while the current license capabilities have the LibraryDistribution
            // bit set.
            get { return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.LibraryDistribution); }
        }

        #endregion

        protected override bool PerformTask()
        {
            Logger.LogVerbose("Sync Library Commenced");
            // Subscriptions are handled one at a time, and each outcome goes into that
            // subscription's ErrorCode rather than into the return value.
            List<SyncSubscription> subs = ServerState.Subscriptions.GetAllSubscriptions();

            foreach (SyncSubscription sub in subs)
            {
                ProcessSubscription(sub);
            }

            Logger.LogVerbose("Sync Library Complete");

            // Returns false for every run, whatever happened to the individual subscriptions.
            return false;
        }

        /// <summary>
        /// Network, lookup and processing errors are caught here and reported as ServerUnavailable.
        /// The finally block stamps the attempt time, saves the subscription and notifies listeners
        /// on every path, so one failing subscription never stops the loop in PerformTask.
        /// </summary>
        void ProcessSubscription(SyncSubscription sub)
        {
            try
            {
                Server server = ServerState.Servers.FindServerByGuid(sub.ServerGUID);
                if (server != null)
                {
                    // The Synchronising status is saved and broadcast before any network work, so
                    // observers can see a sync in progress until the finally block records the
                    // final status.
                    sub.ErrorCode = SyncSubscriptionStatusCodes.Synchronising;
                    ServerState.Subscriptions.UpdateSubscription(sub);
                    WCF.HomeServerService.NotifySyncSubscriptionChanged(sub);

                    string wcfAddress = server.WCFAddress;

                    WCF.WCFConnector wcfc = new elnoTo.WCF.WCFConnector();
                    Logger.LogVerbose("Connecting to " + wcfAddress);
                    if (wcfc.Connect(ConfigurationStatic.WCFClientConnectionTimeout, wcfAddress, false, "RemoteServerLibrarySharing"))
                    {
                        try
                        {
                            ulong pID = sub.PlaylistPersistentID;
                            int totalTracks = 0;
                            Logger.LogVerbose("Connected");
                            //get the total number of tracks requested for the playlist
                            totalTracks = wcfc.wcfClient.GetTracksInPlaylistCountDelta(pID, DateTime.MinValue);
                            Logger.LogVerbose("Got " + totalTracks + " total tracks");



                            if (totalTracks == -1)
                            {
                                sub.ErrorCode = SyncSubscriptionStatusCodes.SharingDisabled;   //ERROR
                            }
                            else
                            {
                                Dictionary<string, CachedFile> filesForSubscription = new Dictionary<string, CachedFile>();
                                int pageSize = 250;
                                // Requests totalTracks/250 + 1 pages, each covering [i*250,
                                // i*250+250). For example, 600 tracks give 3 pages: 0-250, 250-500
                                // and 500-750. A count of 0 still asks for one page.
                                for (int i = 0; i < ((totalTracks / pageSize) + 1); i++)
                                {
                                    List<CachedFile> tracks = wcfc.wcfClient.GetTracksInPlaylistPagedDelta(pID, (i * pageSize), ((i * pageSize) + pageSize), DateTime.MinValue);
                                    Logger.LogVerbose("Got " + tracks.Count + " tracks.");
                                    foreach (CachedFile track in tracks)
                                    {
                                        // When two tracks share a DuplicateKey, the first one
                                        // received is kept and later ones are only logged.
                                        if (!filesForSubscription.ContainsKey(track.DuplicateKey))
                                        {
                                            filesForSubscription.Add(track.DuplicateKey, track);
                                        }
                                        else
                                        {
                                            Logger.LogVerbose("Filename: " + track.Filename + " is already in the list with key: " + track.DuplicateKey);
                                        }
                                    }
                                }
                                // Success and LastSynchronisation are set before the syndication
                                // step. If that step throws, the catch below replaces the status
                                // with ServerUnavailable.
                                sub.ErrorCode = SyncSubscriptionStatusCodes.AllSyncsSucceeded;

                                sub.LastSynchronisation = DateTime.Now;
                                if (filesForSubscription.Count > 0)
                                    ProcessSyndicationStateForSubscription(wcfc, sub, filesForSubscription);
                            }


                        }
                        catch (Exception e)
                        {
                            Logger.LogVerbose("Exception syncing: " + e.ToString());
                            sub.ErrorCode = SyncSubscriptionStatusCodes.ServerUnavailable;
                        }
                        finally
                        {
                            wcfc.Close();
                        }
                    }
                    else
                        sub.ErrorCode = SyncSubscriptionStatusCodes.ServerUnavailable;

                }
                else
                {
                    Logger.LogVerbose("Could not find server " + sub.ServerGUID + " for subscription");
                    sub.ErrorCode = SyncSubscriptionStatusCodes.ServerUnavailable;
                }

            }
            catch (Exception e)
            {
                Logger.LogVerbose("Exception syncing subscription " + sub.GUID + ": " + e.ToString());
                sub.ErrorCode = SyncSubscriptionStatusCodes.ServerUnavailable;
            }
            finally
            {
                sub.LastSynchronisationAttempt = DateTime.Now;
                ServerState.Subscriptions.UpdateSubscription(sub);
                WCF.HomeServerService.NotifySyncSubscriptionChanged(sub);
            }

        }

        /// <summary>
        /// Works out what to queue by comparing the remote DuplicateKeys with the keys of the files
        /// the local library agent already holds. The loop body runs once, because it ends with
        /// break.
        /// </summary>
        void ProcessSyndicationStateForSubscription(WCF.WCFConnector wcfc, SyncSubscription sub, Dictionary<string, CachedFile> subTracks)
        {
            Logger.LogVerbose("Processing Syndication State..");

            /*
            for each file on the remote server see if we already have it... 
            if we don't queue it for syncronisation
            iterate over the current queue and see if we have any files for this subscription that the remote server doesn't, delete them.
             */

            Logger.LogVerbose("Compiling local duplicate keys..");
            while (true)
            {
                #region FIND LOCAL FILES NOT STILL REQUIRED

                //compile a list of the duplicate keys we currently have...
                    List<string> localKeys = new List<string>();
                    // Only distinct keys are collected, so a file appearing twice locally adds its
                    // key once.
                    foreach (CachedFile file in ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().LibraryFiles.Values)
                    {
                        if (!localKeys.Contains(file.DuplicateKey))
                            localKeys.Add(file.DuplicateKey);
                    }

                    Logger.LogVerbose("Checking files we have to see if we export them anymore...");

                    Logger.LogVerbose("Checking local Syncronisations");
                    int syncsToQueue = 0;
                    List<SyncItem> filesToSync = new List<SyncItem>();
                foreach (string key in subTracks.Keys)
                {
                    if (!localKeys.Contains(key))
                    {
                        // Full remote details are fetched only for keys missing locally, which
                        // costs one remote call per missing track.
                        CachedFile df = wcfc.wcfClient.GetCachedFileDetails(subTracks[key].PersistentID, CachedFileDetailLevel.Full);
                        SyncItem si = new SyncItem();
                        si.SourceCachedFile = df;
                        si.SubscriptionGUID = sub.GUID;
                        si.ServerGUID = sub.ServerGUID;

                        FileInfo fi = new FileInfo(df.Filename);
                        // The remote path is kept as the destination only when
                        // PreserveSourceFilename is set and the full path already lies inside the
                        // subscription's destination folder. Otherwise it is rebuilt under that
                        // folder.
                        if (sub.Flags.BitCheck(SyncSubscriptionFlags.PreserveSourceFilename) && IsInFolder(df.Filename, sub.Destination))
                            si.Destination = df.Filename;
                        else
                            si.Destination = ResolveSyncItemPath(sub, fi, df);
                        si.BytesDownloaded = 0;
                        si.TotalBytes = (ulong)df.LastByteSize;
                        si.DestinationPersistentID = 0;
                        si.Enqueued = DateTime.Now;
                        si.Name = df.Name;
                        si.SourcePersistentID = df.PersistentID;
                        si.Status = SyncItemStatus.Queued;
            
                        si.TotalBytes = (ulong)df.LastByteSize;
                        
                        filesToSync.Add(si);
                        syncsToQueue++;
                    }
                }

                Logger.LogVerbose("Queuing " + syncsToQueue + " Syncs");
                // The merge returns the items it imported. Each of them is checked for a file that
                // already exists under an earlier name before new items are inserted.
                List<SyncItem> importedSyncs = ServerState.Sync.MergeSubscriptionItems(sub, filesToSync);
                Logger.LogVerbose("Imported " + importedSyncs.Count + " Queue Entries");
                foreach (SyncItem s in importedSyncs)
                {
                    ProcessSyncItemFileChange(wcfc, sub, s);
                }
                // Only items the queue does not already hold are inserted, so a repeat sync does
                // not queue a track twice.
                foreach (SyncItem s in ServerState.Sync.FilterOutExistingItems(filesToSync))
                {
                    ServerState.Sync.InsertItem(s);
                }

                // Removal is computed against this sync's new items for the subscription. Those
                // queue entries are deleted, and local files are not touched here.
                List<SyncItem> itemsToRemove = ServerState.Sync.GetRemovingSyncs(sub, filesToSync);
                Logger.LogVerbose("Removing " + itemsToRemove.Count + " queued tracks that are no longer present..");
                foreach (SyncItem sir in itemsToRemove)
                {
                    ServerState.Sync.DeleteItem(sir);
                }

                    Logger.LogVerbose("Removed " + itemsToRemove.Count + " local files no longer syndicated");

                #endregion

                break;
            }
            // Listeners are notified again after the queue changes, separately from the
            // notification in ProcessSubscription's finally block.
            WCF.HomeServerService.NotifySyncSubscriptionChanged(sub);


        }

        /// <summary>
        /// Acts only when the item's PreviousFilename exists on disk and a cached file record is
        /// found for that path. In that case it may move the file to its resolved path and rewrite
        /// its tags from the remote details and artwork. Any exception is logged and swallowed, so
        /// the other imported items are still processed.
        /// </summary>
        void ProcessSyncItemFileChange(WCF.WCFConnector wcfc,  SyncSubscription sub, SyncItem si)
        {
            try
            {
                // does the file already exist? i.e. have we moved a file and it needs renaming
                if (File.Exists(si.PreviousFilename))
                {
                    Logger.LogVerbose("----This watchfolder file has changed location: " + si.Destination);
                    CachedFile orig_file = ServerState.CachedFiles.GetFileByPath(si.PreviousFilename, CachedFileDetailLevel.LoadCachedFile);
                        if (orig_file != null)
                        {
                            ulong newPID = si.SourcePersistentID;
                            ulong oldPID = orig_file.PersistentID;
                            Logger.LogVerbose("FOUND ORIGINAL FILE TO MOVE: " + orig_file.PersistentID);
                            CachedFile newFile = new CachedFile();
                            newFile.PersistentID = newPID;
                            Logger.LogVerbose("In ProcessSyncItemFileChange, we will now fetch the new cached file details");
                            // Details and artwork are fetched by the item's source persistent ID,
                            // meaning the remote file's ID.
                            CachedFile df = wcfc.wcfClient.GetCachedFileDetails(newFile.PersistentID, CachedFileDetailLevel.Full);
                            if (df == null) Logger.LogVerbose("The new file context was null");
                            Logger.LogVerbose("In ProcessSyncItemFileChange, we will now fetch the remote artwork");
                            byte[] artwork = wcfc.wcfClient.GetCachedFileArtwork(newFile.PersistentID, false);

                            string destFilePath = ResolveSyncItemPath(sub, new FileInfo(si.Destination), df);

                            // A move happens only with AutoFileName set and when the resolved path
                            // differs from the previous one, ignoring case. A change in letter
                            // case alone does not trigger a move.
                            if (sub.Flags.BitCheck(SyncSubscriptionFlags.AutoFileName)==true && !si.PreviousFilename.Equals(destFilePath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Logger.LogVerbose("Prev filename: " + si.PreviousFilename + "-- new filename: " + destFilePath + "::");
                                // Creates the target directory chain before the move. Afterwards,
                                // the old directory is cleaned up relative to the subscription's
                                // watch folder.
                                SharePathUtils.CreateDirectoryPath(destFilePath);
                                WCF.HomeServerService service = new WCF.HomeServerService();
                                service.MoveFile(si.PreviousFilename, destFilePath);
                                Logger.LogVerbose("Move complete.");
                                SharePathUtils.RemoveEmptyDirectory(si.PreviousFilename, sub.WatchFolderLocation);
                            }

                            // The local path and persistent ID are put back onto the remote
                            // details, so the tags below are written to the local file using the
                            // remote metadata.
                            df.Filename = orig_file.Filename; //we dont actually change this cached entry, just reading it
                            df.PersistentID = orig_file.PersistentID;
                            Logger.LogVerbose("In ProcessSyncItemFileChange, we will now store the file details");
                            //sometimes picture files dont update...
                            if (df.FileType == FileType.Picture)
                                ITunesManager.TagMp4File(df, true, artwork, true);
                            else
                                ITunesManager.WriteTrackTags(df, true, artwork);
                        }
                        Logger.LogVerbose("Finished Proccessing Sync Item");
                
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("!!< ERROR>Stacktrace: " + e.ToString());
            }
        }

        /// <summary>
        /// Builds the local path for a synced file from the subscription's Destination and the
        /// remote file's name. With AutoFileName set, a folder prefix from ResolveVirtualFilename
        /// is inserted. For example, with Destination "D:\Sync", file "a.m4v", album artist "X" and
        /// album "Y", the result is "D:\Sync\X\Y\a.m4v". If the album artist were "..\..", the full
        /// path would leave D:\Sync, so the result falls back to "D:\Sync\a.m4v".
        /// </summary>
        string ResolveSyncItemPath(SyncSubscription sub, System.IO.FileInfo file, CachedFile df)
        {
            string dest;

            if (sub.Flags.BitCheck(SyncSubscriptionFlags.AutoFileName) == false)
            {
                //user specificed filenames
                dest = sub.Destination + ConfigurationStatic.OSDirectorySlash + file.Name;
            }
            else
            {
                //auto filenames
                dest = sub.Destination + ConfigurationStatic.OSDirectorySlash + ResolveVirtualFilename(df) + file.Name;
            }

            // the remote names must not lead out of the destination folder
            if (!IsInFolder(dest, sub.Destination))
                dest = sub.Destination + ConfigurationStatic.OSDirectorySlash + file.Name;

            // FileInfo.Name holds only the last path segment, so the fallback path always ends up
            // directly in Destination.
            return dest;
        }

        /// <summary>
        /// Both paths are made absolute, then the folder gets exactly one trailing separator before
        /// an ordinal, case-sensitive prefix test. For example, "D:\Sync2\a" is rejected for folder
        /// "D:\Sync" because the prefix tested is "D:\Sync\". The folder path on its own also
        /// returns false.
        /// </summary>
        static bool IsInFolder(string path, string folder)
        {
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gives the relative folder prefix for auto-named files, always either empty or ending
        /// with the directory separator. Movies become "AlbumArtist\Album\", with "Unknown Artist"
        /// and "Unknown Album" when the values are null or empty. TV shows become "Programme -
        /// EpisodeNumber\". Songs and clips, and any other kind, get no prefix.
        /// </summary>
        string ResolveVirtualFilename(CachedFile remoteFile)
        {
            switch (remoteFile.VideoKind)
            {
                case VideoKinds.Movie:
                    return ((remoteFile.AlbumArtist != null && remoteFile.AlbumArtist != "") ? remoteFile.AlbumArtist : "Unknown Artist") + ConfigurationStatic.OSDirectorySlash
                        + ((remoteFile.Album != null && remoteFile.Album != "") ? remoteFile.Album : "Unknown Album") + ConfigurationStatic.OSDirectorySlash;
                case VideoKinds.SongsAndClips:
                    return "";
                case VideoKinds.TVShow:
                    return ((remoteFile.Programme != null && remoteFile.Programme != "") ? remoteFile.Programme : "Unknown Programme") + " - " + remoteFile.EpisodeNumber + ConfigurationStatic.OSDirectorySlash;
            }
            return "";
        }
    }
}
