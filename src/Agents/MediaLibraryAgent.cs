using System;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// Restores the media library from an iTunes library XML file: works off the RestoreiTunesLibrary queue that WCF
    /// ImportiTunesXMLLibrary fills with "xmlPath,forceUpdate" (after ServerState.LibraryImporter has checked the file), reads
    /// the library (LibraryImporter.LoadLibrary), writes the track data (play counts, ratings) back to the library
    /// (WriteLibraryReport, which overwrites when forced) and restores the playlists (SyncPlaylists).
    /// </summary>
    class MediaLibraryAgent : AgentBase
    {
        #region AgentBase implementation

        protected override void InitProc()
        {
            Name = "Media Library";
            Description = "Restores the library from an iTunes library XML file";
            Stage = StartupStage.Queue;
            QueueName = QueueType.RestoreiTunesLibrary;
            DependentAgents.Add(typeof(ITunesAgent));
            DependentAgents.Add(typeof(ITunesLibraryAgent));
            Categories = AgentKind.MediaDatabase;
            Status.ProgressType = AgentStatus.ProgressTypes.Indefinate;
        }

        protected override void OnQueueItem(QueueItem item)
        {
            // LastIndexOf keeps commas inside the path, so "D:\a,b\lib.xml,true" gives the path
            // "D:\a,b\lib.xml" with forceUpdate true. With no comma the whole text is the path and
            // forceUpdate is false. Text after the last comma that is not a boolean makes
            // Convert.ToBoolean throw.
            int comma = item.Description.LastIndexOf(',');
            string xmlFile = comma < 0 ? item.Description : item.Description.Substring(0, comma);
            bool forceUpdate = comma >= 0 && Convert.ToBoolean(item.Description.Substring(comma + 1));

            Logger.LogVerbose("Restoring the library from " + xmlFile + (forceUpdate ? " (forced)" : ""));
            Status.Data = xmlFile;
            OnStatusChanged();
            // The importer is reset and the status cleared even when a step throws, so the next
            // item starts clean. The exception still propagates, and the "done" line is logged
            // only on success.
            try
            {
                ServerState.LibraryImporter.LoadLibrary(xmlFile);
                ServerState.LibraryImporter.WriteLibraryReport(forceUpdate);
                ServerState.LibraryImporter.SyncPlaylists();
            }
            finally
            {
                ServerState.LibraryImporter.Reset();
                Status.Data = "";
                OnStatusChanged();
            }
            Logger.LogVerbose("Library restore from " + xmlFile + " done");
        }

        #endregion
    }
}
