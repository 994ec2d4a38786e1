/*
 * Imports M3U playlist files taken from the playlist queue into the playlists reached through
 * ITunesLibraryAgent and ITunesManager. Each queued item's description is the playlist path; when
 * the import setting is off, the item is only logged. The playlist name is matched to an existing
 * playlist, or a new playlist is created. Each listed track that the file cache already knows is
 * added unless it is already there. Afterwards the playlist file is indexed and a track action is
 * sent, with status Failed if the import broke off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using elnoTo.Common;
using elnoTo.WCF;

namespace elnoTo.Agents
{
  class PlaylistImportAgent : AgentBase
  {
    protected override void InitProc()
    {
      Name = EmbeddedResourceLoader.GetCachedString(16617);
      Description = EmbeddedResourceLoader.GetCachedString(16389);
      Stage = StartupStage.Queue;
      QueueName = QueueType.Playlist;
      DependentAgents.Add(typeof(ITunesAgent));
      Categories = AgentKind.Standard;
    }

    public override bool IsLicensed
    {
      get
      {
        return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.PlaylistImport);
      }
    }

    protected override void OnQueueItem(QueueItem item)
    {
      Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16467) + item.Description + EmbeddedResourceLoader.GetCachedString(5933));
      FileInfo playlistFile = new FileInfo(item.Description);
      if (ServerState.Config.GetBoolParameter(ParameterNames.PlaylistImportEnabled))
        ImportPlaylist(playlistFile);
      else
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16490));
      Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16467) + item.Description + EmbeddedResourceLoader.GetCachedString(5278));
    }

    void ImportPlaylist(FileInfo playlistFile)
    {
      M3UParser parser = new M3UParser(playlistFile);

      try
      {
        // Any old index entry is removed first, so the insert at the end adds a fresh one. If this
        // lookup or removal throws, the import stops and nothing is indexed or sent.
        CachedFile existing = ServerState.CachedFiles.GetFileByPath(playlistFile.FullName, CachedFileDetailLevel.Basic);
        if (existing != null)
          ServerState.CachedFiles.RemoveFromIndex(playlistFile.FullName);
      }
      catch (Exception e)
      {
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(20441) + e.ToString());
        return;
      }

      CachedFile cachedPlaylist = new CachedFile(playlistFile, CachedFileStatus.Added);

      try
      {
        List<Playlist> playlists = ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetPlaylists(0);
        int playlistId = -1;
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(20281) + playlistFile.FullName + EmbeddedResourceLoader.GetCachedString(4988));

        foreach (Playlist playlist in playlists)
        {
          // Names are compared case-insensitively, so "Road Trip" matches "road trip". The first
          // match wins.
          if (playlist.Name.ToLower() == parser.PlaylistName.ToLower())
          {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(20303));
            playlistId = playlist.PlaylistId;
            break;
          }
        }

        if (playlistId == -1)
        {
          Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(20144));
          playlistId = ITunesManager.CreatePlaylist(parser.PlaylistName);
        }

        foreach (string entry in parser.PlaylistFiles)
        {
          try
          {
            // An entry is tried as written first, then resolved against the playlist's own folder.
            // For example, for a playlist in C:\Music\Lists, the entry ..\a.mp3 becomes
            // C:\Music\a.mp3. Entries that are still not in the file cache are logged and skipped.
            CachedFile track = ServerState.CachedFiles.GetFileByPath(entry, CachedFileDetailLevel.Basic);
            if (track == null)
            {
              string fullPath = Path.GetFullPath(Path.Combine(playlistFile.DirectoryName, entry));
              track = ServerState.CachedFiles.GetFileByPath(fullPath, CachedFileDetailLevel.Basic);
            }

            if (track != null)
            {
              // The membership check keeps a re-imported playlist from gaining the same track
              // twice.
              if (!ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().IsFileInPlaylist(playlistId, track))
              {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19970) + track.Filename + EmbeddedResourceLoader.GetCachedString(20043) + parser.PlaylistName + EmbeddedResourceLoader.GetCachedString(21911));
                ITunesManager.AddTrackToPlaylist(playlistId, track.PersistentID);
              }
            }
            else
            {
              Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(20091) + entry + EmbeddedResourceLoader.GetCachedString(20043) + parser.PlaylistName + EmbeddedResourceLoader.GetCachedString(19845));
            }
          }
          catch (Exception e)
          {
            // An error on one entry is logged and the loop goes on with the next. Only errors
            // outside the loop mark the playlist Failed.
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19930) + e.ToString());
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19728) + e.ToString());
        cachedPlaylist.Status = CachedFileStatus.Failed;
      }

      // This is reached after both success and failure of the import block, so the playlist is
      // indexed with either Added or Failed status.
      ServerState.CachedFiles.InsertFile(cachedPlaylist, null, 0UL);
      HomeServerService.NotifyTrackAction(elnoTo.Common.Action.Add, cachedPlaylist, ServerState.ServerStatus.TracksTotalAdded, cachedPlaylist.Status);
      Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19787) + playlistFile.FullName + EmbeddedResourceLoader.GetCachedString(4988));
    }
  }
}
