/*
 * Imports media files taken from a work queue into the iTunes library through its COM interface,
 * and records them in the server's file index. OnQueueItem reads the file path from a queue item
 * and hands it to ProcessItem. ProcessItem adds or converts the file through the shared iTunes
 * instance, polls the returned operation until iTunes finishes, and then fills a CachedFile from
 * the resulting track. On success the record is indexed, announced to clients and plugins, and
 * forwarded to the item's next queue. Refused files are stored with a not-processed status. Once
 * the CachedFile exists, the finally block counts the item as processed whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Management;
using System.Xml.XPath;
using System.ServiceModel;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// Agent that drains the MetadataAndThumbnailing queue; its settings are all assigned in
    /// InitProc.
    /// </summary>
    class ITunesImportAgent : AgentBase
    {
        /// <summary>
        /// Only assigns identity, dependency, stage, queue and progress settings; it does no work
        /// with iTunes itself.
        /// </summary>
        protected override void InitProc()
        {
            Name = "MetadataAndThumbnailing";
            Description = "Metadata And Thumbnail Generating Agent";
            this.Status.DisplayOrder = 1;
            // Both agents are recorded as dependencies, but ProcessItem reaches iTunes through
            // ITunesManager rather than through either agent.
            this.DependentAgents.Add(typeof(ActivationMonitorAgent));
            this.DependentAgents.Add(typeof(ITunesAgent));
            Stage = StartupStage.Incoming;
            Categories = AgentKind.Multiple;
            QueueName = elnoTo.Common.QueueType.MetadataAndThumbnailing;
            this.Status.ProgressType = AgentStatus.ProgressTypes.Incremental;
        }

        /// <summary>
        /// Handles one queued file whose Description holds its full path. The item is marked
        /// Complete before the result is checked, so a failed import still leaves it Complete.
        /// </summary>
        protected override void OnQueueItem(QueueItem q)
        {
            FileInfo f = new FileInfo(q.Description);
            CachedFile cf = ProcessItem(f);
            ServerState.Queue.UpdateStatus(q, QueueItem.QueueItemStatus.Complete);
            // Forwarding stops when there is no next queue or when the import returned no
            // CachedFile.
            if (q.NextQueue == elnoTo.Common.QueueType.None || cf == null)
            {
                return;
            }
            // The forwarded key is the filename and persistent ID joined by '#', for example
            // D:\In\song.mp3#42. When ProcessItem returned a clone from the move-back path, the
            // filename here is iTunes' location, not the original one.
            ServerState.Queue.AddItemIfMissing(q.NextQueue, cf.Filename + "#" + cf.PersistentID, true);
        }

        /// <summary>
        /// Returns the CachedFile for the imported track. On a successful recovery it returns the
        /// existing database record. On the move-back path it returns a clone pointing at iTunes'
        /// copy. It returns null when iTunes is unavailable, the CachedFile cannot be built, iTunes
        /// refuses the file, or an exception reaches the outer catch.
        /// </summary>
        private CachedFile ProcessItem(FileInfo f)
        {
            iTunesLib.iTunesApp itApp = ITunesManager.ITunesApp;
            // With no iTunes instance nothing is imported, and the try/finally below is never
            // entered, so QueueProcessed is not incremented for this item.
            if (itApp == null)
            {
                Common.Logger.LogVerbose("Could not start iTunes, skipping item");
                return null;
            }
            CachedFile cf = null;
            try
            {
                // The record starts with Deleted status and is set to NotMetadataProcessed or
                // Complete later, depending on the outcome. If construction throws, null is
                // returned outside the try/finally, so this case also skips the processed counter.
                cf = new CachedFile(f, CachedFileStatus.Deleted);
            }
            catch (Exception e)
            {
                Common.Logger.LogVerbose("   > Could not create CachedFile from " + "path: the file probably doesn't exist anymore if this a delete event. Stack was:" + e.ToString());
                return null;
            }
            try
            {
                try
                {
                    Common.Logger.LogVerbose("new cachedFile properties:" + "\n			Filename: " + f.FullName + "\n			LastWrittenDate: " + cf.LastWrittenDate.ToShortDateString() + "\n			LastWrittenTime: " + cf.LastWrittenDate.ToLongTimeString() + "\n			CreatedDate: " + cf.CreatedDate.ToShortDateString() + "\n			CreatedTime: " + cf.CreatedDate.ToLongTimeString() + "\n			LastByteSize:" + cf.LastByteSize + "\n			");
                    bool needsProcessing = false;
                    bool isNewFile = false;
                    // Looks up any earlier index entry for the same path. A Complete entry is
                    // reused only when DoRecovery is on and UpdateTrackFromFile succeeds; every
                    // other case falls through to a fresh import.
                    CachedFile dbCachedFile = ServerState.CachedFiles.GetFileByPath(cf.Filename, CachedFileDetailLevel.Basic);
                    // isNewFile becomes true only when no Complete record exists. A Complete
                    // record whose recovery is off or fails is re-imported, but the watch-folder
                    // playlist, tagging and cover steps are skipped for it.
                    if (dbCachedFile != null && dbCachedFile.Status == CachedFileStatus.Complete)
                    {
                        if (ServerState.Config.GetBoolParameter(ParameterNames.DoRecovery))
                        {
                            if (ITunesManager.UpdateTrackFromFile(dbCachedFile.PersistentID, f))
                            {
                                return dbCachedFile;
                            }
                        }
                    }
                    else isNewFile = true;
                    // Any existing record, complete or not, is removed from the index first. The
                    // path is then indexed again only by AddTrack on failure or by InsertFile at
                    // the end.
                    if (dbCachedFile != null)
                    {
                        ServerState.CachedFiles.RemoveFromIndex(f.FullName);
                    }
                    // First loop: submits the file to iTunes, and repeats only after the COM error
                    // code checked below has triggered a recovery of the connection.
                    bool retry = true;
                    iTunesLib.IITOperationStatus trackList = null;
                    iTunesLib.IITFileOrCDTrack itdbTrack = null;
                    while (retry == true)
                    {
                        retry = false;
                        try
                        {
                            // Refresh makes Length report the file's current size instead of the
                            // value cached when the FileInfo was built.
                            f.Refresh();
                            // An empty file leaves trackList null, which sends it to the
                            // not-processed path after the loop.
                            if (f.Length == 0)
                            {
                                Common.Logger.LogVerbose("    Curiously the opened file is 0 bytes. Hmm?");
                                trackList = null;
                            }
                            else if (!ServerState.AgentHost.GetAgent<FolderWatchAgent>().IsOutsideAcceptList(f))
                            {
                                // Files inside FolderWatchAgent's accept list are added directly
                                // to the library playlist. This returns an operation status that
                                // is polled in the second loop.
                                Common.Logger.LogVerbose("Adding File: " + f.FullName + " - as compatible!");
                                trackList = itApp.LibraryPlaylist.AddFile(f.FullName);
                            }
                            else if (ServerState.AgentHost.GetAgent<FolderWatchAgent>().IsOutsideAcceptList(f))
                            {
                                // Files outside the accept list are converted with ConvertFile2
                                // instead. needsProcessing later bypasses the size check and
                                // selects the ForceMoveCopiedFilesBack setting.
                                Common.Logger.LogVerbose("Adding File: " + f.FullName + " - as music!");
                                // A configured MusicEncoder name replaces iTunes' current encoder
                                // before conversion. A missing or empty setting leaves the encoder
                                // unchanged, and a failed lookup is only logged, so conversion
                                // still runs with the current encoder.
                                string encoder = ServerState.Config.GetParameter(ParameterNames.MusicEncoder);
                                if (encoder != null && encoder != "")
                                {
                                    try
                                    {
                                        iTunesLib.IITEncoder itEncoder = ITunesManager.ITunesApp.Encoders.get_ItemByName(encoder);
                                        Common.Logger.LogVerbose("Got encoder es ref " + encoder + " - setting it as current encoder.");
                                        itApp.CurrentEncoder = itEncoder;
                                        Common.Logger.LogVerbose(" Setting done.");
                                    }
                                    catch (Exception e)
                                    {
                                        Common.Logger.LogVerbose("Failed while trying to look up encoder by name and preparing for it being used. Workaround: Doing nothing. Exception is:" + e.ToString());
                                    }
                                }
                                trackList = itApp.ConvertFile2(f.FullName);
                                needsProcessing = true;
                            }
                            else Common.Logger.LogVerbose("Not adding/transcoding file " + f.FullName + " because it is not actual audio/video");
                        }
                        catch (System.Runtime.InteropServices.COMException rpcException)
                        {
                            // Only a COM exception whose text contains this code triggers a
                            // recovery and another attempt after a 2 second pause. Any other COM
                            // error leaves retry false and trackList null, ending the loop.
                            if (rpcException.ToString().Contains("0x800706BE"))
                            {
                                Common.Logger.LogVerbose("iTunes has fail&retry fail fail fail fail fail. This is not good.");
                                ComRecovery.Recover(true);
                                Thread.Sleep(2000);
                                retry = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Common.Logger.LogVerbose("Failed while adding " + f.FullName + ". Exception is: " + e.ToString());
                            trackList = null;
                        }
                    }
                    // iTunes returned no operation. The file is indexed with NotMetadataProcessed
                    // status and no track, clients are notified, and null stops forwarding in
                    // OnQueueItem.
                    if (trackList == null)
                    {
                        Common.Logger.LogVerbose("  Probably itunes refused file - recycling it to library.");
                        cf.Status = CachedFileStatus.NotMetadataProcessed;
                        ServerState.CachedFiles.AddTrack(cf, null);
                        WCF.HomeServerService.NotifyTrackAction(Common.Action.Changed, cf, ServerState.ServerStatus.TracksTotalAdded, cf.Status);
                        return null;
                    }
                    // Second loop: polls the operation every 250 ms until InProgress is false,
                    // then walks the tracks it produced.
                    retry = true;
                    while (retry)
                    {
                        retry = true;
                        try
                        {
                            if (trackList.InProgress == false)
                            {
                                // A finished operation without a Tracks collection is handled like
                                // the refusal above.
                                if (trackList.Tracks == null)
                                {
                                    Common.Logger.LogVerbose("    Failed to add to iTunes (LibraryPlaylist.AddFile) - recycling file to library.");
                                    trackList = null;
                                    cf.Status = CachedFileStatus.NotMetadataProcessed;
                                    ServerState.CachedFiles.AddTrack(cf, null);
                                    WCF.HomeServerService.NotifyTrackAction(Common.Action.Changed, cf, ServerState.ServerStatus.TracksTotalAdded, cf.Status);
                                    return null;
                                }
                                // The iTunes track collection is 1-based, so x runs from 1 to
                                // Count inclusive; for two tracks it visits indexes 1 and 2.
                                int x = 1;
                                while (x <= trackList.Tracks.Count)
                                {
                                    // Only file-kind tracks are cast and processed. If several
                                    // come back, itdbTrack keeps the last one, and that track is
                                    // the one indexed after the loop.
                                    if (trackList.Tracks[x].Kind == iTunesLib.ITTrackKind.ITTrackKindFile)
                                    {
                                        try
                                        {
                                            itdbTrack = (iTunesLib.IITFileOrCDTrack)trackList.Tracks[x];

                                            Common.Logger.LogVerbose("Got a track. Details follow.");
                                            Common.Logger.LogVerbose("itdbTrack.trackID: " + itdbTrack.trackID);
                                            // A null Location is only logged; the track still
                                            // receives the metadata update below.
                                            if (itdbTrack.Location == null) Common.Logger.LogVerbose(" Oh wait.. itdbTrack.Location is null (so likely something didn't go well).");
                                            else
                                            {
                                                Common.Logger.LogVerbose("Location is: " + itdbTrack.Location);
                                                // The relocation branch runs only when the source
                                                // lies in a watch folder and iTunes reports a
                                                // different location. The paths are compared
                                                // case-insensitively after trimming.
                                                if (ServerState.WatchFolders.GetWatchFolder(cf.Filename) != null && itdbTrack.Location.ToLower().Trim() != cf.Filename.ToLower().Trim())
                                                {
                                                    Common.Logger.LogVerbose("   Oh.. LibraryPlaylist.AddFile copied the original file somewhere else. Lemme get it back. We need to delete the copied File.");
                                                    FileInfo iTunesFile = new FileInfo(itdbTrack.Location);
                                                    iTunesFile.Refresh();
                                                    // iTunes' file is accepted when its byte count
                                                    // equals the size recorded in the CachedFile, or
                                                    // without the check for a converted file. A
                                                    // 5,000,000-byte source with a 5,000,000-byte copy
                                                    // passes; a 4,999,000-byte copy only reaches the log
                                                    // in the else branch.
                                                    if (iTunesFile.Length == cf.LastByteSize || needsProcessing)
                                                    {
                                                        if (needsProcessing) Common.Logger.LogVerbose("    File requires processing/writing.");
                                                        else Common.Logger.LogVerbose("    Good - it's the same size. Moving on.");
                                                        Common.Logger.LogVerbose("Deleting original File: " + cf.Filename);
                                                        try
                                                        {
                                                            // ApplyTrackMetadata receives the track and the
                                                            // original path. iTunesFile is then rebuilt from the
                                                            // track's Location, so the existence check below
                                                            // uses the location reported after that call.
                                                            ITunesManager.ApplyTrackMetadata(itdbTrack, cf.Filename);
                                                            iTunesFile = new FileInfo(itdbTrack.Location);
                                                            Common.Logger.LogVerbose("   File is deleted now: " + cf.Filename);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Common.Logger.LogVerbose("    Unable to delete source dir at: " + e.ToString());
                                                        }
                                                        Common.Logger.LogVerbose("  Recycling file to library");
                                                        // && binds tighter than ||, so this reads:
                                                        // MoveCopiedFilesBack for an added file, or
                                                        // ForceMoveCopiedFilesBack for a converted one.
                                                        if (ServerState.Config.GetBoolParameter(ParameterNames.MoveCopiedFilesBack) && needsProcessing == false || ServerState.Config.GetBoolParameter(ParameterNames.ForceMoveCopiedFilesBack) && needsProcessing)
                                                        {
                                                            Common.Logger.LogVerbose("    Performing copy/move after: " + cf.Filename + " from ");
                                                            try
                                                            {
                                                                // The original is first renamed with a .tmp suffix
                                                                // rather than deleted, so it can be restored if
                                                                // iTunes' file turns out to be missing.
                                                                string tempMovedPath = cf.Filename + ".tmp";
                                                                File.Move(cf.Filename, tempMovedPath);
                                                                // If iTunes' file is absent, the rename is undone
                                                                // and enumeration continues with the original path.
                                                                if (!(File.Exists(iTunesFile.FullName)))
                                                                {
                                                                    Common.Logger.LogVerbose("Destination file did NOT exist. Moving back.");
                                                                    File.Move(tempMovedPath, cf.Filename);
                                                                }
                                                                else
                                                                {
                                                                    // With iTunes' file present, the renamed original is
                                                                    // removed and clients are told the original was
                                                                    // deleted. A clone carrying iTunes' location and the
                                                                    // track's persistent ID is then returned. The clone
                                                                    // keeps cf's current status, which is still Deleted
                                                                    // at this point. This return skips the indexing,
                                                                    // playlist and notification steps after the loops,
                                                                    // but the finally block still runs.
                                                                    File.Delete(tempMovedPath);
                                                                    Common.Logger.LogVerbose("  Recycling file to library");
                                                                    WCF.HomeServerService.NotifyTrackAction(Common.Action.Deleted, cf, 0, CachedFileStatus.Deleted);
                                                                    CachedFile cfcopy = (CachedFile)cf.Clone();
                                                                    cfcopy.Filename = iTunesFile.FullName;
                                                                    cfcopy.PersistentID = ITunesMapper.GetPersistentId(itApp, itdbTrack);
                                                                    return cfcopy;
                                                                }
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                Common.Logger.LogVerbose("Could not perform copy move back. Exception is " + e.ToString());
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Common.Logger.LogVerbose("     Not doing copy/move after as option is disabled");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Common.Logger.LogVerbose(" Filesize of copied file (" + iTunesFile.Length + ") differs from Filesize of original file (" + cf.LastByteSize + ")");
                                                    }
                                                }
                                            }
                                            // Every file track, relocated or not, gets its
                                            // metadata updated and is refreshed from its file. A
                                            // failure on one track is logged, and the loop moves
                                            // on to the next.
                                            ITunesManager.UpdateTrackMetadata(itdbTrack);
                                            itdbTrack.UpdateInfoFromFile();
                                        }
                                        catch (Exception e)
                                        {
                                            Common.Logger.LogVerbose("Failed while enumerating child tracks. Exception is: " + e.ToString());
                                        }
                                    }
                                    x++;
                                }

                                // A fully enumerated operation ends polling. An operation still
                                // InProgress sets retry and sleeps 250 ms before the next poll.
                                retry = false;
                            }
                            else
                            {
                                retry = true;
                            }

                            if (retry) System.Threading.Thread.Sleep(250);
                        }
                        catch (System.Runtime.InteropServices.COMException rpcException)
                        {
                            // This matches the recovery in the first loop. Here, though, any other
                            // COM error ends polling and keeps whatever itdbTrack was set so far.
                            if (rpcException.ToString().Contains("0x800706BE"))
                            {
                                Common.Logger.LogVerbose("iTunes has fail&retry fail fail fail fail fail. This is not good.");
                                ComRecovery.Recover(true);
                                Thread.Sleep(2000);
                                retry = true;
                            }
                            else
                            {
                                retry = false;
                                Common.Logger.LogVerbose("Unhandled exception=" + rpcException.ToString());
                            }
                        }
                    }
                    // No file-kind track was obtained, either because none came back or because a
                    // COM error ended polling first. This is handled like a refusal.
                    if (itdbTrack == null)
                    {
                        Common.Logger.LogVerbose("    Failed to add to iTunes (no file track came back) - recycling file to library.");
                        cf.Status = CachedFileStatus.NotMetadataProcessed;
                        ServerState.CachedFiles.AddTrack(cf, null);
                        WCF.HomeServerService.NotifyTrackAction(Common.Action.Changed, cf, ServerState.ServerStatus.TracksTotalAdded, cf.Status);
                        return null;
                    }
                    // Count is read from the operation again only for this log line.
                    Common.Logger.LogVerbose("   > done - (Ident method generic) Track: " + trackList.Tracks.Count);
                    // Only here does the record become Complete, with its persistent ID and all
                    // fields copied from the iTunes track.
                    cf.Status = CachedFileStatus.Complete;
                    ulong persistentId = ITunesMapper.GetPersistentId(itApp, itdbTrack);
                    cf.PersistentID = persistentId;
                    ITunesMapper.FetchFieldsForTrack(itdbTrack, cf, CachedFileDetailLevel.All);
                    // Watch-folder extras apply only to files that had no earlier Complete record
                    // and that lie in a known watch folder.
                    if (isNewFile)
                    {
                        WatchFolder wf = ServerState.WatchFolders.GetWatchFolder(f.FullName);
                        if (wf != null)
                        {
                            // AutoAddToPlaylist holds a playlist identifier, with 0 meaning none.
                            // The playlist is resolved through ITunesLibraryAgent and the track is
                            // added by persistent ID; failures are only logged.
                            if (wf.AutoAddToPlaylist != 0)
                            {
                                Common.Logger.LogVerbose("   Watch Folder has AutoAddToPlaylistID set. Adding to selected playlist. ID of playlist is" + wf.AutoAddToPlaylist);
                                try
                                {
                                    iTunesLib.IITPlaylist plToAdd = ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetITunesPlaylist(wf.AutoAddToPlaylist);
                                    ITunesManager.AddTrackToPlaylist(plToAdd.playlistID, persistentId);
                                }
                                catch (Exception e)
                                {
                                    Common.Logger.LogVerbose("    Unable to add to playlist. Exception is:" + e.ToString());
                                }
                            }
                            // Autotagging applies only to movie tracks. AutoDetectImdb always
                            // tags, AutoDetectImdbIfEmpty tags only when the description is empty
                            // or null, and any other mode except None is just logged.
                            if (itdbTrack.VideoKind == iTunesLib.ITVideoKind.ITVideoKindMovie)
                            {
                                if (wf.AutoTaggingMode == Common.AutoTaggingMode.AutoDetectImdb || (wf.AutoTaggingMode == Common.AutoTaggingMode.AutoDetectImdbIfEmpty && (itdbTrack.Description == "" || itdbTrack.Description == null)))
                                {
                                    Common.Logger.LogVerbose("Video + Autotagging needed.");
                                    ServerState.Tagger.TagFileFromFileName(cf, "", ServerState.Config.GetParameter(ParameterNames.MetadataLanguage));
                                    Common.Logger.LogVerbose(" Autotag exited.");
                                }
                                else if (wf.AutoTaggingMode != Common.AutoTaggingMode.None)
                                {
                                    Common.Logger.LogVerbose("Autotagging setting set to: " + wf.AutoTaggingMode.ToString());
                                }
                            }
                            // cover.jpg takes precedence over cover.png in the file's own
                            // directory. When neither exists, imagePath stays empty and nothing is
                            // set.
                            if (wf.UseFolderImage)
                            {
                                DirectoryInfo di = f.Directory;
                                string imagePath = "";
                                bool sourceIsJpeg = false;
                                if (File.Exists(Path.Combine(di.FullName, "cover.jpg")))
                                {
                                    imagePath = Path.Combine(di.FullName, "cover.jpg");
                                    sourceIsJpeg = true;
                                }
                                else if (File.Exists(Path.Combine(di.FullName, "cover.png")))
                                {
                                    imagePath = Path.Combine(di.FullName, "cover.png");
                                    sourceIsJpeg = false;
                                }
                                if (imagePath != "")
                                {
                                    Common.Logger.LogVerbose("Folder Image mode enabled and cover found at " + imagePath);
                                    try
                                    {
                                        Image x = Image.FromFile(imagePath);
                                        byte[] newData = null;
                                        using (MemoryStream s = new MemoryStream())
                                        {
                                            // The image is saved in its source format to memory,
                                            // so ToArray yields a complete encoded JPEG or PNG
                                            // that is then set as the track's artwork.
                                            x.Save(s, sourceIsJpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
                                            newData = s.ToArray();
                                        }
                                        if (newData != null)
                                        {
                                            ITunesManager.SetTrackArtwork(cf.PersistentID, newData);
                                            Common.Logger.LogVerbose("Folder Image set.");
                                        }
                                        else Common.Logger.LogVerbose("New Folder Image Data was NULL.");
                                    }
                                    catch (Exception e)
                                    {
                                        Common.Logger.LogVerbose("  Failed to set Folder Image for " + f.FullName + "   - exception: " + e.ToString());
                                    }
                                }
                            }
                        }
                    }
                    // The final steps run in this order: import the track's playlists, index the
                    // file under its persistent ID, notify clients, run plugin hooks, and bump the
                    // added count. Clients receive TracksTotalAdded before the increment; with 10
                    // earlier additions they see 10, and the counter becomes 11 afterward.
                    ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().ImportTrackPlaylists(itdbTrack);
                    ServerState.CachedFiles.InsertFile(cf, itdbTrack, persistentId);
                    WCF.HomeServerService.NotifyTrackAction(Common.Action.Changed, cf, ServerState.ServerStatus.TracksTotalAdded, cf.Status);
                    ServerState.Plugins.OnFileIndexed(cf);
                    ServerState.ServerStatus.TracksTotalAdded++;
                    // Only this success path releases the operation's COM object.
                    if (trackList != null)
                        ITunesManager.ReleaseComObject(trackList);
                    return cf;
                }
                catch (Exception e)
                {
                    // Any other exception is logged as a warning, and the method falls through to
                    // the final null return.
                    Common.Logger.Log(1031, "Agent failed for file " + f.FullName + ". Details:" + e.ToString(), EventLogEntryType.Warning);
                }
            }
            finally
            {
                try
                {
                    // Runs for every outcome once the CachedFile exists, including the returns
                    // inside the try. A failed status push is logged and not rethrown.
                    ServerState.ServerStatus.QueueProcessed++;
                    WCF.HomeServerService.NotifyCurrentStatus();
                }
                catch (Exception e)
                {
                    Common.Logger.LogVerbose("Posting _ChangedState failed : " + e.ToString());
                }
            }
            // Reached only after the outer catch has logged an exception.
            return null;
        }
    }
}
