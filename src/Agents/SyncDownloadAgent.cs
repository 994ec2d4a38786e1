/*
 * Polls for one sync item at a time that belongs to a known server, preferring items on hold over
 * queued ones, and streams its file from that server's web address into the item's destination
 * path. Progress is saved to the item through ServerState.Sync and mirrored into the agent status.
 * It is also pushed to the owning subscription at ten-percent steps. An item on hold resumes by
 * appending to its existing partial file. When the transfer ends, the item is marked complete and
 * queued for metadata and thumbnailing, put back on hold for a retry, marked failed, or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Windows.Forms;

using elnoTo.Common;
using elnoTo.WCF;

namespace elnoTo.Agents
{
    class SyncDownloadAgent : AgentBase
    {

        #region AgentBase implementation

        public SyncDownloadAgent()
        {

        }


        protected override void InitProc()
        {
            Name = "Sync Download Agent";
            Description = "Downloads the queued sync items from the server which holds them";

            // Deferred start on a timer thread ticking every two seconds; each tick handles at
            // most one item.
            Stage = StartupStage.Deferred;
            PollInterval = new TimeSpan(0, 0, 2);
            Categories = AgentKind.TimerThread;
            Status.ProgressType = AgentStatus.ProgressTypes.Incremental;
            Status.DisplayOrder = 3;
        }

        /// <summary>
        /// The agent runs only when the license capabilities include the Foreground bit.
        /// </summary>
        public override bool IsLicensed
        {
            get
            {
                return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.Foreground);
            }
        }

        protected override bool PerformTask()
        {
            // Only items whose server GUID matches a currently known server are considered.
            string[] ServerGUIDs = ServerState.Servers.Select(server => server.GUID).ToArray();

            // Holding items are tried before Queued ones, so interrupted or retried transfers go
            // ahead of new work.
            SyncItem SI = ServerState.Sync.GetFirstItemByStatusAndNames(SyncItemStatus.Holding, ServerGUIDs);
            if (SI == null)
                SI = ServerState.Sync.GetFirstItemByStatusAndNames(SyncItemStatus.Queued, ServerGUIDs);

            // False means no work was found; true is returned whenever an item was picked, even if
            // downloadFile threw.
            if (SI == null)
                return false;

            try
            {
                this.downloadFile(SI);
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Exception while attempting to download item from server: " + SI.Destination + " Exception: " + e.ToString());
            }

            return true;
        }

        private void downloadFile(SyncItem thisItem)
        {
         
            // Only an item coming back from Holding tries to resume; a Queued item always starts a
            // new file.
            bool preserveBytesDownloaded = (thisItem.Status == SyncItemStatus.Holding);

            //first.. lets get the source server
            Server theSourceServer = ServerState.Servers.FindServerByGuid(thisItem.ServerGUID);

            // The status is left unchanged, so the next poll can pick the item up again.
            if (theSourceServer == null)
            {
                //file will be requeued next time.
                return;
            }

            // The completion check at the end requires this status; the catch block switches it to
            // Holding on any exception.
            thisItem.Status = SyncItemStatus.Downloading;
            thisItem.DownloadStartTime = DateTime.Now;

            SyncSubscription ssi = ServerState.Subscriptions.FindSubscription(thisItem.SubscriptionGUID);

            // A paused subscription cancels the item. A FromiPod queue entry naming the
            // destination is added, and the item is set to Removed and taken off the current
            // downloads. Both records are then saved and announced before returning, without
            // touching the file.
            if ((ssi != null) && (ssi.Flags.BitCheck(SyncSubscriptionFlags.Paused)))
            {
                Logger.LogVerbose("Cancelled download of item: " + thisItem.SourcePersistentID + " because the idevice is flagged as paused");

                //they want to cancel it -> remove it from the Queue
                QueueItem qi = new QueueItem();

                qi.Queue = QueueType.FromiPod;
                qi.Description = thisItem.Destination;
                ServerState.Queue.InsertItem(qi);

                // and remove it
                thisItem.Status = SyncItemStatus.Removed;

                ssi.CurrentDownloads.Remove(thisItem);

                ServerState.Sync.UpdateItem(thisItem);
                ServerState.Subscriptions.UpdateSubscription(ssi);
                HomeServerService.NotifySyncSubscriptionChanged(ssi);

                Logger.LogVerbose("Cancelled download of item: " + thisItem.SourcePersistentID + ", finished removing it from the queue");
                return;
            }


            string destinationFile = thisItem.Destination;
            // Creates the destination's folders before the file stream opens it.
            SharePathUtils.CreateDirectoryPath(destinationFile);


            if (ssi != null)
                ssi.CurrentDownloads.Add(thisItem);

            // Saves the Downloading status and start time before any bytes move.
            ServerState.Sync.UpdateItem(thisItem);

            try
            {
                ulong bytesDownloaded = 0;
                if (preserveBytesDownloaded)
                {

                    // The resume offset is the partial file's current length; if the file is gone,
                    // the download restarts from zero with a new file.
                    if (File.Exists(destinationFile))
                    {
                        FileInfo fi = new FileInfo(destinationFile);
                        fi.Refresh();
                        bytesDownloaded = (ulong)fi.Length;
                    }
                    else
                        preserveBytesDownloaded = false;

                }

                string sourceServerWebAddress = theSourceServer.WebAddress + @"/elnoTo_1_0/FilesByPersistentID/" + thisItem.SourcePersistentID;
               

                Status.Maximum = 100; //progres is 100%
                Status.Progress = 0;
                Status.Data = thisItem.Name;
                OnStatusChanged();
                Logger.LogVerbose("Transfer: " + sourceServerWebAddress + " to: " + destinationFile + " preserved: " + preserveBytesDownloaded + " USC: " + bytesDownloaded);



                // Append mode keeps the partial bytes; otherwise File.Create makes a new or
                // truncated file with a 16 KB buffer.
                using (FileStream writeStream = preserveBytesDownloaded ? new FileStream(destinationFile, FileMode.Append) : File.Create(destinationFile, 0x4000))
                {
                    WebRequest req = WebRequest.Create(sourceServerWebAddress);

                    // The total below treats the response as carrying only the bytes after this
                    // offset.
                    if (preserveBytesDownloaded)
                        req.Headers.Add("iHS_USC", bytesDownloaded.ToString());


                    using (WebResponse response = req.GetResponse())
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            const int bufferSize = 0x4000;
                            byte[] buffer = new byte[bufferSize];

                            int previousPercentage = -1;

                            thisItem.BytesDownloaded = bytesDownloaded;
                            // For example, 4000 bytes already on disk plus a ContentLength of 6000
                            // gives a TotalBytes of 10000.
                            thisItem.TotalBytes = bytesDownloaded + (ulong)response.ContentLength;
                            
                            int bytesRead;
                            do
                            {
                                // A zero-byte read marks the end of the response and ends the loop
                                // after an empty write. A stop request also ends it, leaving a
                                // partial file.
                                bytesRead = responseStream.Read(buffer, 0, bufferSize);

                                writeStream.Write(buffer, 0, bytesRead);

                                thisItem.BytesDownloaded += (ulong)bytesRead;

                                

                                // Saving, logging and status updates happen only when the
                                // whole-number percentage changes, not on every buffer.
                                // Subscription notifications are limited further to multiples of
                                // ten, such as 10, 20 and 100.
                                if (thisItem.PercentageComplete != previousPercentage)
                                {
                                    ServerState.Sync.UpdateItem(thisItem);
                                    if (thisItem.PercentageComplete % 10 == 0)
                                            if (ssi!=null)
                                                HomeServerService.NotifySyncSubscriptionChanged(ssi);
                                    Logger.LogVerbose("Percentage: " + thisItem.PercentageComplete + " -  Bytes: " + thisItem.BytesDownloaded + " / " + thisItem.TotalBytes);


                                    Status.Maximum = 100; //progres is 100%
                                    Status.Progress = thisItem.PercentageComplete;
                                    Status.Data = thisItem.Name;
                                    OnStatusChanged();
                                    previousPercentage = thisItem.PercentageComplete;
                                }
                            } while (bytesRead > 0 && !StopRequested);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("iPV::Exception: " + thisItem.Destination + " E: " + e.ToString());
                // Holding here counts as a failure below unless a stop was requested.
                thisItem.Status = SyncItemStatus.Holding;


            }

            // Completion needs no stop request, the Downloading status still in place, and
            // BytesDownloaded equal to TotalBytes. The finished path is then queued for metadata
            // and thumbnailing.
            if (!StopRequested && (thisItem.Status == SyncItemStatus.Downloading) && (thisItem.BytesDownloaded == thisItem.TotalBytes))
            {
                Logger.LogVerbose("Transfer: " + destinationFile + " is complete");
                thisItem.Status = SyncItemStatus.Transfer_Complete;

                QueueItem qi = new QueueItem();
                qi.Queue = QueueType.MetadataAndThumbnailing;
                qi.Description = destinationFile;
                ServerState.Queue.InsertItem(qi);
            }
            else if (StopRequested && (thisItem.Status == SyncItemStatus.Holding))
            {
                Logger.LogVerbose("Transfer: " + destinationFile + " was cancelled");
                thisItem.Status = SyncItemStatus.Removed;
            }
            else
            {
                Logger.LogVerbose("Transfer: " + destinationFile + " has failed");
                // With RetryCount at 0, 1 or 2, the item goes back to Holding and the count is
                // raised. The failure that finds RetryCount at 3 marks the item Failed.
                if (thisItem.RetryCount < 3)
                {
                    Logger.LogVerbose("Transfer retry count: " + thisItem.RetryCount + ", setting item back to holding - it'll be retried after an attempt");
                    thisItem.Status = SyncItemStatus.Holding;
                    thisItem.RetryCount++;
                }
                else
                {
                    Logger.LogVerbose("Transfer retry count: " + thisItem.RetryCount + ", setting item to the failed queue, it's been tried 3 times");
                    thisItem.Status = SyncItemStatus.Failed;

                }

            }
            // The item leaves the subscription's current downloads whatever the outcome, matching
            // the Add above.
            if (ssi != null)
                ssi.CurrentDownloads.Remove(thisItem);

            ServerState.Sync.UpdateItem(thisItem);


            if (ssi != null)
            {
                ServerState.Subscriptions.UpdateSubscription(ssi);
                HomeServerService.NotifySyncSubscriptionChanged(ssi);
            }


            // Clears the agent status so no transfer is shown as active.
            Status.Maximum = 0;
            Status.Progress = 0;
            Status.Data = "";
            OnStatusChanged();

        }

        #endregion
    }

}
