/*
 * Finishes queued video conversions by matching each queue item to its stored Conversion record,
 * tagging the converted file and then deciding whether to delete the source. Each item's
 * description carries the destination path and a persistent track ID separated by '#'. OnQueueItem
 * marks the record InProgress and looks up its watch folder and cached track. It then tags the
 * file as a TV episode or a movie, plus a DVD lookup when a DVD ID is present, and removes the
 * original if the folder's flags ask for it. Finally it stores Completed and removes the
 * destination from the folder watcher's excluded paths. Every status change is written back
 * through UpdateConversion straight away.
 */
using System;
using System.Collections.Generic;
using elnoTo.Conversions;
using elnoTo.Common;
using System.IO;
using elnoTo.Tagging;
using System.Diagnostics;

namespace elnoTo.Agents
{
    class ConversionAgent2 : AgentBase
    {

        #region AgentMethods

        /// <summary>
        /// Runs in the early startup stage, takes work from the storage agents queue and declares
        /// the iTunes and activation monitor agents as dependencies.
        /// </summary>
        protected override void InitProc()
        {
            this.Name = "Converter";
            this.Status.Data = "Waiting...";
            this.Stage = StartupStage.Early;
            this.QueueName = QueueType.StorageAgents;

            DependentAgents.Add(typeof(ITunesAgent));
            DependentAgents.Add(typeof(ActivationMonitorAgent));

            this.Categories = AgentKind.Background;
            this.Status.ProgressType = AgentStatus.ProgressTypes.Indefinate;
        }

        #endregion


        #region IAgent Members


        /// <summary>
        /// The agent is licensed only when the Converter bit is set in the server's capability
        /// flags.
        /// </summary>
        public override bool IsLicensed
        {
            get { return (ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.Converter)); }
        }

        #endregion

        protected override void OnQueueItem(QueueItem item)
        {
            Conversion conv = null;
            try
            {
                // For example "movie.m4v#42" gives destination "movie.m4v" and ID 42. If there is
                // no '#', parts[1] throws, and a non-numeric ID makes ToUInt64 throw. Both reach
                // the catch while conv is still null, so no record is touched.
                string[] parts = item.Description.Split('#');

                //First piece is the converted file
                string destination = parts[0];

                ulong persistantID = Convert.ToUInt64(parts[1]);

                Logger.LogVerbose("Converter Agent Found Item. (ID: " + item.Id + ",URL: " + item.Description + ")");


                //Grab the conversion object from the database
                conv = ServerState.Conversions.GetAllConversions().FindLast(c => c.Destination == destination);
                // When several records share a destination, FindLast takes the one latest in list
                // order. With no match, the item is dropped without any status change.
                if (conv == null)
                {
                    Logger.LogVerbose("Unable to retrieve Conversion Object from the Database.");
                    return;
                }


                // The persistent ID from the queue item is stored on the record before the first
                // update, so the InProgress write persists it as well.
                conv.TargetPersistentID = persistantID;


                conv.Status = Conversion.Statuses.InProgress;
                ServerState.Conversions.UpdateConversion(conv);

                WatchFolder f = ServerState.WatchFolders.GetWatchFolderByPath(conv.Source, true);
                // This failure and the missing-track one below return before RemoveExcludedPath,
                // so the destination stays excluded from folder watching.
                if (f == null)
                {
                    Logger.LogVerbose("Unable to find Watch Folder for Converstion.");
                    conv.Status = Conversion.Statuses.Failed;
                    ServerState.Conversions.UpdateConversion(conv);
                    Logger.LogVerbose("Conversion Failed");
                    return;
                }

                Logger.LogVerbose("About to call the IDSI attach metadata function");
                //Download the metadata for the cached file
                CachedFile track = ITunesManager.GetCachedFile(persistantID, CachedFileDetailLevel.Standard);
                
                // The cached track supplies the metadata that is later written into the converted
                // file, so a missing track fails the conversion.
                if (track == null)
                {
                    Logger.LogVerbose("Couldn't get the s file out of the database");
                    conv.Status = Conversion.Statuses.Failed;
                    ServerState.Conversions.UpdateConversion(conv);
                    Logger.LogVerbose("Conversion Failed");
                    return;
                }

                // TagConvertedFile catches and logs its own exceptions, so a tagging error still
                // lets the conversion continue to disposal and Completed.
                Logger.LogVerbose("Ready to convert");
                //Tag the converted file
                TagConvertedFile(conv, f.WatchFolderConversionSettings.ConversionFlags, conv.Source, track);


                Logger.LogVerbose("Conversion finished check to see if we should delete original");
                //Dispose of the original
                DisposeOldFile(conv);

                //Set the current status
                conv.Status = Conversion.Statuses.Completed;

                //Update the database
                ServerState.Conversions.UpdateConversion(conv);

                // Once the record is Completed, the folder watcher stops excluding the destination
                // path.
                ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(conv.Destination);
                Logger.LogVerbose("Conversion Completed");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Conversion Failed " + ex.ToString());
                // The status check keeps a record that already reached Completed or Failed from
                // being rewritten. For example, an exception from RemoveExcludedPath after the
                // Completed update leaves it Completed.
                if (conv != null && conv.Status == Conversion.Statuses.InProgress)
                {
                    conv.Status = Conversion.Statuses.Failed;
                    ServerState.Conversions.UpdateConversion(conv);
                    ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(conv.Destination);
                }
            }
        }

        #region Private Methods

        /// <summary>
        /// Remove the original file after conversion
        /// </summary>
        /// <param name="conv"></param>
        private void DisposeOldFile(Conversion conv)
        {
            //Grab any necessary variables

            WatchFolder folder = ServerState.WatchFolders.GetWatchFolderByPath(conv.Source, true);

            // Looks the watch folder up again from the source path. If it is not found, the record
            // is marked Failed here.
            if (folder == null)
            {
                Logger.LogVerbose("ERROR we can't find any suitable watch folders to track down the original file home.");
                conv.Status = Conversion.Statuses.Failed;
                ServerState.Conversions.UpdateConversion(conv);
                Logger.LogVerbose("Conversion Failed");
                return;
            }

            // Deletion is opt-in through the CompressedVideoDelete bit in the folder's conversion
            // flags.
            bool deleteFile = folder.WatchFolderConversionSettings.ConversionFlags.BitCheck(WatchFolderConversionFlags.CompressedVideoDelete);

            if (!deleteFile)
            {
                return;
            }

            // Only conversions whose source is a plain file have an original on disk to remove.
            if (conv.SourceType != Conversion.Sources.File)
            {
                return;
            }

            Logger.LogVerbose("Original file will be deleted");

            // The source is deleted only after confirming that the converted destination exists,
            // so the sole copy of the video is never removed. A delete error is logged and
            // otherwise ignored.
            if (File.Exists(conv.Destination))
            {
                try
                {
                    File.Delete(conv.Source);
                    Logger.LogVerbose("SUCCESS: File Deleted");
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("ERROR: " + ex.ToString());
                }
            }
            else
            {
                Logger.LogVerbose("Not deleting file because destination doesn't exist");
            }



        }

        /// <summary>
        /// Source is the original path that the TV/movie reader opens. The DVD lookup runs
        /// afterwards, so its tags are written after the TV or movie tags.
        /// </summary>
        private void TagConvertedFile(Conversion conv, WatchFolderConversionFlags flags, string Source, CachedFile Cache)
        {
            try
            {
                Logger.LogVerbose("Found conversion to do from " + Source +  " and the file im converting has file name " + Cache.Filename);
                string region = ServerState.Config.GetParameter(ParameterNames.Region);
                Logger.LogVerbose("Metadata region: " + region);

                // The region from configuration is passed to the TV series search, the artwork
                // lookup and the movie title search.
                TagAsTVShowOrMovie(region, Cache, Source);

                // An empty or null DVD ID skips the DVD lookup entirely.
                if (conv.DVDID != null && conv.DVDID != "")
                {
                    ProcessDVD(conv.DVDID, Cache);
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("ERROR CONVERTING METHOD " + e.ToString());
            }
        }

        /// <summary>
        /// Process the DVD.
        /// </summary>
        /// <param name="DVDID"></param>
        /// <param name="Cache"></param>
        private void ProcessDVD(string DVDID, CachedFile Cache)
        {

            // Looks the DVD ID up. On a hit, it applies the result to Cache by reference, so Cache
            // can be replaced, then writes the tags with Cache's own artwork.
            string msg = "Found DVD file: '" + Cache.Filename + "' with DVD ID: " + DVDID;
            Logger.LogVerbose(msg);

            try
            {
                SearchMetadataResponse response = ServerState.Tagger.SearchByDvdId(DVDID, 1);

                if (response.Tracks != null && response.Tracks.Count > 0)
                {
                    Logger.LogVerbose("Found match for DVD lookup");

                    Cache.VideoKind = VideoKinds.Movie;
                    ServerState.Tagger.ApplySearchResult(response, ref Cache);

                    MovieMetadata movieData = (response.Tracks[0] as MovieMetadata);

                    // The result counts as complete when the first track is not MovieMetadata, or
                    // when it has both cast and large cover art. Otherwise the file is tagged
                    // again by the movie's title.
                    bool complete = movieData == null
                        || (!String.IsNullOrEmpty(movieData.Cast) && !String.IsNullOrEmpty(movieData.CoverArtLargeURL));
                    if (!complete)
                    {
                        Logger.LogVerbose("Movie metadata incomplete, searching by title");
                        Cache = ServerState.Tagger.TagFileAsTitle(Cache, movieData.Title, "", EmbeddedResourceLoader.GetCachedString(22274));
                    }

                    // TagFileAsTitle may return null, in which case nothing is written to the
                    // file.
                    if (Cache != null)
                    {
                        ITunesManager.TagMp4File(Cache, true, Cache.Artwork, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Error processing DVD " + ex.ToString());
            }
        }

        /// <summary>
        /// Tries to detect if a video is a TV show and tags it using the remote metadata, otherwise tags it as a movie.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="Cache"></param>
        /// <param name="Source"></param>
        private void TagAsTVShowOrMovie(string region, CachedFile Cache, string Source)
        {
            // If the source can't be opened or its metadata can't be read into Cache, the method
            // returns and writes no tags at all.
            SourceMetadataReader reader = new SourceMetadataReader(Source);
            if (!reader.Open())
            {
                return;
            }

            Logger.LogVerbose("Source metadata available");

            if (!reader.ReadMetadata(Cache))
            {
                return;
            }

            Logger.LogVerbose("Looking up TV series for file");
            // The series lookup uses the programme name read from the source.
            SearchMetadataResponse response = ServerState.Tagger.SearchTVSeries(Cache.Programme, region, 1);
            CachedFile c = null;
            Logger.LogVerbose("Found " + response.Tracks.Count + " TV series results");

            if (response.Tracks.Count > 0)
            {
                Logger.LogVerbose("Found match for TV lookup - " + response.Tracks[0].Title + ".");
                Logger.LogVerbose("Current file - " + Cache.Programme + ".");
            }

            //Do a check on whats been set to see if its a TV show
            if (response.Tracks.Count > 0 && response.Tracks[0] is TVSeriesMetadata && (response.Tracks[0].Title.ToLower().Trim() == Cache.Programme.ToLower().Trim()))
            {
                Logger.LogVerbose("TV series matched for " + Cache.Programme.ToLower());
                TVSeriesMetadata seriesData = response.Tracks[0] as TVSeriesMetadata;

                //This means its a TV Program so were going to update it
                Cache.VideoKind = VideoKinds.TVShow;

                //Try and split it up
                try
                {
                    //Split this up into it's relevant details
                    string[] details = System.Text.RegularExpressions.Regex.Split(Cache.Programme, "-");
                    // Takes the text before the first '-'. For example, "Show - Part 2" gives
                    // "Show " with its trailing space kept.
                    Cache.Name = details[0];
                }
                catch (Exception)
                {
                }

                string episodeName = "";
                // A description such as "Pilot: Synopsis of the episode" renames the episode to
                // "Pilot", the trimmed text before the first colon. This overrides the name set
                // above.
                if (Cache.Description.Contains("Synopsis") && Cache.Description.Contains(":"))
                {
                    episodeName = Cache.Description.Substring(0, Cache.Description.IndexOf(':')).Trim();
                    Cache.Name = episodeName;
                }

                Logger.LogVerbose("New episode number is: " + Cache.EpisodeNumber);
                Logger.LogVerbose("New series number is:" + Cache.SeriesNumber);
                Logger.LogVerbose("Episode name is " + episodeName);

                string ArtURL = ServerState.Tagger.GetTVSeriesArtwork(seriesData.SeriesID, region);
                Logger.LogVerbose("Artwork url is ");

                byte[] art_buffer = null;
                // An empty artwork URL skips the download. A failed download leaves art_buffer
                // null, so the file is tagged without artwork.
                if (ArtURL != "")
                {
                    Logger.LogVerbose("ART URL: " + ArtURL);
                    try
                    {
                        art_buffer = ImageUtils.DownloadWebImage(ArtURL);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("DANGER DANGER - couldn't find url" + ex.ToString());
                    }
                }
                ITunesManager.TagMp4File(Cache, art_buffer != null, art_buffer, true);
            }
            //It should be able to be tagged as a movie if its not labeled as a TV show
            else
            {
                Logger.LogVerbose("Trying to find a metadata match for movie");
                Cache.VideoKind = VideoKinds.Movie;
                // Anything that isn't a matched TV series is treated as a movie and searched by
                // its programme name.
                c = ServerState.Tagger.TagFileAsTitle(Cache, Cache.Programme, "", region);

                //Check to see if we found the clip's data looked up. If not, then don't update the extended properties
                if (!(c != null && c.TagError == TaggingError.None))
                {
                    ITunesManager.TagMp4File(Cache, false, null, true);
                }
            }
        }

            #endregion
        private List<string> handled_dvds = new List<string>();
    }
}
