using System;
using System.Collections.Generic;
using System.Linq;
using elnoTo.Common;
using System.Diagnostics;
using System.IO;
using System.Threading;
using elnoTo.Tagging;

namespace elnoTo.Agents
{
    /// <summary>
    /// Turns a DVD image, folder or disc into Conversion jobs, one per title long enough to rip,
    /// and then hands those jobs on as Queued.
    /// </summary>
    internal class DvdConversionAgent : AgentBase
    {
        protected override void InitProc()
        {
            Name = EmbeddedResourceLoader.GetCachedString(2373);
            Description = EmbeddedResourceLoader.GetCachedString(2199);

            DependentAgents.Add(typeof(ActivationMonitorAgent));

            PollInterval = new TimeSpan(0, 0, 5);

            Stage = StartupStage.Expert;
            Categories = AgentKind.Good;
        }

        private bool inProcess = false;

        public override bool IsLicensed
        {
            get
            {
                // Check for the licensed function
                return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.DVDRipper);
            }
        }

        /// <summary>
        /// Each call moves at most one job. Cached files with status Added are picked up only when
        /// no job awaits preprocessing. The return value reports whether anything was done.
        /// </summary>
        protected override bool PerformTask()
        {
            // the scanned titles need no more preparation here: hand them on to the ConversionAgent
            Conversion queued = ServerState.Conversions.GetFirstConversionByStatus(Conversion.Statuses.Requested_RequirePreprocessing);
            if (queued != null)
            {
                // Jobs created by QueueDVDImage start as Requested_RequirePreprocessing and reach
                // the converter only after this step.
                queued.Status = Conversion.Statuses.Queued;
                ServerState.Conversions.UpdateConversion(queued);
                return true;
            }

            CachedFile cf = ServerState.CachedFiles.GetFirstByStatus(CachedFileStatus.Added);
            if (cf == null)
                return false;

            QueueCachedFile(cf);
            return true;
        }

        protected override bool StartProc()
        {
            // checked the parameter
            if (ServerState.Config.GetBoolParameter(ParameterNames.Rip_DestroyOpticalDrivers))
            {
                // store the location for this run.
                string setupLocation = Common.Install.Checks.AnyDVDInstallLocation;

                // An empty setup location skips the whole restart, and the agent still starts.
                if (setupLocation == null || setupLocation == "")
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(2257));
                    return true;
                }

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(2061) + ServerState.Config.GetParameter(ParameterNames.Rip_DestroyOpticalDrivers_ProcessName));
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(2121));

                // check for existence of processes
                Process[] procs = Process.GetProcessesByName(EmbeddedResourceLoader.GetCachedString(14224));

                // foundOne is set only when one of the two named processes runs in a session other
                // than this one. Instances in this session alone trigger nothing.
                bool foundOne = false;
                foreach (Process p in procs)
                {
                    if (p.SessionId != Process.GetCurrentProcess().SessionId)
                    {
                        foundOne = true;
                        break;
                    }
                }

                procs = Process.GetProcessesByName(EmbeddedResourceLoader.GetCachedString(14210));

                foreach (Process p in procs)
                {
                    if (p.SessionId != Process.GetCurrentProcess().SessionId)
                    {
                        foundOne = true;
                        break;
                    }
                }

                // processes were found, we are going to kill them.
                if (foundOne)
                {
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(14271));
                    // Once triggered, every instance of both names is killed, including any in
                    // this session. A failed kill is logged and the rest continue.
                    procs = Process.GetProcessesByName(EmbeddedResourceLoader.GetCachedString(14224));

                    foreach (Process p in procs)
                    {
                        try
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(14088) + p.Id + EmbeddedResourceLoader.GetCachedString(14172) + p.SessionId);
                            p.Kill();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(14159) + p.Id + EmbeddedResourceLoader.GetCachedString(14172) + p.SessionId + EmbeddedResourceLoader.GetCachedString(13967) + ex.ToString());
                        }
                    }

                    procs = Process.GetProcessesByName(EmbeddedResourceLoader.GetCachedString(14210));

                    foreach (Process p in procs)
                    {
                        try
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13959) + p.Id + EmbeddedResourceLoader.GetCachedString(14172) + p.SessionId);
                            p.Kill();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(14038) + p.Id + EmbeddedResourceLoader.GetCachedString(14172) + p.SessionId + EmbeddedResourceLoader.GetCachedString(13967) + ex.ToString());
                        }
                    }

                    // Waits five seconds after the kills before starting the program at the setup
                    // location. A start failure is only logged.
                    Thread.Sleep(5000);

                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13841));

                    try
                    {
                        Process p2 = new Process();
                        p2.StartInfo.FileName = setupLocation;
                        p2.StartInfo.UseShellExecute = true;
                        p2.Start();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13933) + ex.ToString());
                    }

                    // processes were found, we killed now restore.
                }
            }

            // Always true, so nothing above can stop the agent from starting.
            return true;
        }

        /// <summary>
        /// Adds a Cached DVD Image ready to rip
        /// </summary>
        /// <param name="cf"></param>
        public void QueueCachedFile(CachedFile cf)
        {
            // The name comes from cf.Filename and the settings from its watch folder, with no
            // duplicate check.
            QueueDVDImage(cf, "", null, false);
        }

        /// <summary>
        /// Adds a Cached DVD Image ready to rip
        /// </summary>
        /// <param name="cf"></param>
        /// <param name="wfcs"></param>
        public void QueueCachedFileWithSettings(CachedFile cf, WatchFolderConversionSettings wfcs)
        {
            QueueDVDImage(cf, "", wfcs, false);
        }

        /// <summary>
        /// Queues a DVD image that is not in the cache produce conversion jobs.
        /// </summary>
        /// <param name="folder"></param>
        public void QueuePath(string folder) { QueueDVDImage(null, folder, null, false); }

        /// <summary>
        /// check_existing skips disc titles already recorded; the drive arrival path uses this.
        /// </summary>
        public void QueuePathChecked(string folder, bool check_existing) { QueueDVDImage(null, folder, null, check_existing); }

        /// <summary>
        /// Queues a DVD image that is not in the cache produce conversion jobs.
        /// </summary>
        /// <param name="folder"></param>
        public void QueuePathWithSettings(string folder, WatchFolderConversionSettings wfcs) { QueueDVDImage(null, folder, wfcs, false); }

        public void QueuePathWithOptions(string folder, WatchFolderConversionSettings wfcs, bool check_existing)
        {
            QueueDVDImage(null, folder, wfcs, check_existing);
        }

        /// <summary>
        /// Queues a DVD Image ready to rip.
        /// </summary>
        /// <param name="cf"></param>
        /// <param name="wfcs"></param>
        private void QueueDVDImage(CachedFile cf, string folder, WatchFolderConversionSettings wfcs, bool check_existing)
        {
            // cf wins over folder when it is not null. A missing scanner location or watch folder
            // returns early and drops a cached file from the index. The finally block resets the
            // status display on every exit.
            try
            {
                // work out the name.
                string d = (cf != null ? cf.Filename : folder);
                string temp_filename = d;
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13744) + temp_filename);

                string title_name = "";
                string dvdid = "";

                // HandBrake must be installed
                if (Common.Install.Checks.HandbrakeInstallLocation == "") { Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13767)); if (cf != null) ServerState.CachedFiles.RemoveFromIndex(d); return; }


                // Loop it
                WatchFolder found = null;
                // Explicit settings bypass the path lookup; the new WatchFolder only carries them.
                if (wfcs != null)
                {
                    found = new WatchFolder();
                    found.WatchFolderConversionSettings = wfcs;
                }
                else
                    found = ServerState.WatchFolders.GetWatchFolderByPath(d, true);

                // something went wrong!
                if (found == null) { Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13570)); if (cf != null) ServerState.CachedFiles.RemoveFromIndex(d); return; }

                // set the progress
                Status.Maximum = 100;
                Status.Progress = 0;
                Status.Data = d;
                OnStatusChanged();

                // The scan runs the external scanner synchronously. An empty result is handled
                // only after the destination is worked out.
                List<TitleInfo> titles = PerformInitialStreamScan(d);

                // get the main title
                int mainTitle = -1;
                // If several titles claim to be primary, the last one wins; -1 means none did.
                foreach (TitleInfo ti in titles)
                {
                    if (ti.IsPrimary)
                        mainTitle = ti.TitleNumber;
                }

                inProcess = true;

                if (cf != null)
                {
                    // mark the file as being ripped
                    cf.Status = CachedFileStatus.InDVDRipProcess;
                    // Marking the file here stops PerformTask from picking it up again as Added.
                    ServerState.CachedFiles.UpdateFileStatus(cf);
                }

                List<Conversion> listOfConversionItems = new List<Conversion>();
                TimeSpan longest_time_span = new TimeSpan(0, 0, 0);
                TitleInfo longest_title = null;
                Conversion.Sources convsource = Conversion.Sources.Core;
                string destination = "";
                FileInfo fi = new FileInfo(d);

                // work out destination
                // By default we want the same name as the source
                if (fi.Extension == "" && new DirectoryInfo(d).Exists)
                {
                    // A path with no extension that is an existing directory counts as a disc.
                    // Anything else is ripped as a file source.
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13689));

                    convsource = Conversion.Sources.DVDRipper_Disk;

                    // we are ripping a disk, find out what volume name it is.
                    // attempt to get a volume name for the DVD.
                    DriveInfo drive = null;

                    // The last drive whose name starts with the directory's drive letter is taken.
                    foreach (DriveInfo di in DriveInfo.GetDrives())
                    {
                        if (di.Name.ToUpper().StartsWith(new DirectoryInfo(d).DriveLetter().ToUpper()))
                        {
                            drive = di;
                        }
                    }

                    // (Mono gives the mount point as the label: its last part names the disc)
                    if (drive != null && Path.GetFileName(drive.VolumeLabel.TrimEnd('/')) != "")
                    {
                        // For example, a label of "/media/MOVIE/" gives "MOVIE".
                        temp_filename = Path.GetFileName(drive.VolumeLabel.TrimEnd('/'));
                        title_name = temp_filename;
                    }
                    else
                    {
                        // make something up
                        temp_filename = EmbeddedResourceLoader.GetCachedString(13478) + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day + DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Second;
                    }

                    // attempt to find the movie name in our own records
                    try
                    {
                        // If no drive matched, drive is null here; the throw is caught below and
                        // the name chosen above is kept.
                        dvdid = VolumeHelper.GetDvdId(drive.RootDirectory.DriveLetter());
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13522) + dvdid);

                        // A DVD ID lookup whose first hit is a movie overrides the label-based
                        // name. A non-movie first hit is ignored.
                        if (dvdid != "" && dvdid != EmbeddedResourceLoader.GetCachedString(13342))
                        {


                            SearchMetadataResponse smr = ServerState.Tagger.SearchByDvdId(dvdid, 1);
                            if (smr.Tracks.Count > 0)
                            {
                                MovieMetadata mm = smr.Tracks[0] as MovieMetadata;

                                if (mm != null)
                                {
                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13330) + mm.Title);
                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13386) + mm.Cast);
                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13187) + mm.CoverArtLargeURL);

                                    temp_filename = mm.Title.MakeLegalFilename();

                                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13307) + temp_filename);
                                    // put it in the destination
                                    title_name = temp_filename;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13108) + ex.ToString()); }


                    try
                    {
                        // Volume information is read only when no usable DVD ID was found. Its
                        // title then overrides the label.
                        if (dvdid == null || dvdid == "" || dvdid == EmbeddedResourceLoader.GetCachedString(13155))
                        {
                            // look on the disc for volume information to base our name on.
                            VolumeHelper.VolumeInfo volume = VolumeHelper.ReadVolumeInfo(drive.RootDirectory.DriveLetter());
                            if (volume != null && volume.Title != "")
                            {
                                // Valid Title?
                                // clean the name.
                                temp_filename = volume.Title.MakeLegalFilename();
                                title_name = temp_filename;
                                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13159) + temp_filename);
                            }

                        }
                    }
                    catch (Exception ex) { Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(13049) + ex.ToString()); }
                    // add the extension on the end.
                    temp_filename += EmbeddedResourceLoader.GetCachedString(12840);

                    // We need to make the destination
                    if (found.WatchFolderConversionSettings.DestinationFolder == "")
                    {
                        // A disc rip needs a destination folder. Without one, a cached file is
                        // marked Problem and nothing is queued.
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12835));
                        if (cf != null)
                        {
                            cf.Status = CachedFileStatus.Problem;
                            ServerState.CachedFiles.UpdateFileStatus(cf);
                        }
                        return;
                    }

                    // Set this up straight away
                    destination = Path.Combine(found.WatchFolderConversionSettings.DestinationFolder, temp_filename);
                }
                else
                {
                    // We are are ripping a file, find the source filename without the extention and tag the new one

                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12757));

                    convsource = Conversion.Sources.Core;

                    // For a file source with no destination folder, the output sits beside the
                    // source with the output extension in place of the source's.
                    if (found.WatchFolderConversionSettings.DestinationFolder == "")
                        destination = d.Replace(fi.Extension, EmbeddedResourceLoader.GetCachedString(12840));
                    else
                        destination = Path.Combine(found.WatchFolderConversionSettings.DestinationFolder, fi.Name.Replace(fi.Extension, EmbeddedResourceLoader.GetCachedString(12840)));

                }

                // we have the titles now pick the biggest title.

                // quick sanity check
                if (titles == null || titles.Count == 0)
                {
                    // With no titles, the user gets an error message, a cached file is marked
                    // Problem, and no job is queued.
                    Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12554));
                    // If we cant find a length then do no more
                    try
                    {
                        ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(12666) + fi.Name, EmbeddedResourceLoader.GetCachedString(12442) + fi.FullName + EmbeddedResourceLoader.GetCachedString(12470), MessageSeverity.Error, MessageType.EventMessage));
                    }
                    catch (Exception )
                    {
                    }

                    if (cf != null)
                    {
                        cf.Status = CachedFileStatus.Problem;
                        ServerState.CachedFiles.UpdateFileStatus(cf);
                    }
                    return;
                }
                else
                {
                    foreach (TitleInfo ti in titles)
                    {
                        // Only titles strictly longer than MinimumTitleDuration become jobs. A
                        // title with no parsed duration stays at zero and is dropped unless the
                        // minimum is negative. The longest title is tracked among these only.
                        if (ti.Duration > found.WatchFolderConversionSettings.MinimumTitleDuration)
                        {
                            if (ti.Duration > longest_time_span)
                            {
                                longest_time_span = ti.Duration;
                                longest_title = ti;
                            }

                            Conversion c = new Conversion();
                            c.Source = d;
                            c.Destination = "";
                            c.Title = ti.TitleNumber;
                            c.Progress = 0;

                            c.SourceType = convsource;

                            if (title_name != "")
                                c.Comment = title_name + EmbeddedResourceLoader.GetCachedString(5725) + ti.Duration.ToReadableDuration() + (ti.IsPrimary ? "" : EmbeddedResourceLoader.GetCachedString(12303));
                            else
                                c.Comment = "";
                            // Add the DVD ID
                            c.DVDID = dvdid;

                            // mark for addtional processing to TS file if required.
                            c.Status = Conversion.Statuses.Requested_RequirePreprocessing;
                            // PerformTask later moves these jobs to Queued, one per call.
                            if (wfcs != null)
                            {
                                c.Profile = wfcs.ProfileName;
                            }

                            listOfConversionItems.Add(c);
                        }
                        else
                        {
                            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12288) + ti.TitleNumber + EmbeddedResourceLoader.GetCachedString(12357) + ti.Duration + EmbeddedResourceLoader.GetCachedString(12410) + found.WatchFolderConversionSettings.MinimumTitleDuration);
                        }
                    }

                    // Breadth search mode changes
                    if (found.WatchFolderConversionSettings.ConversionFlags.BitCheck(WatchFolderConversionFlags.BreadthFirstSearch))
                    {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16299));

                        // is the longest title just all the other titles joined together?
                        TimeSpan total_time = new TimeSpan(0, 0, 0);
                        // The sum covers every scanned title except the longest, including titles
                        // below the minimum.
                        foreach (TitleInfo ti in titles)
                        {
                            if (ti != longest_title)
                                total_time += ti.Duration;
                        }

                        // A longest title within one minute of that sum is taken as the others
                        // joined together. For example, titles of 20, 22 and 21 minutes sum to 63,
                        // so a longest title of 62 to 64 minutes is dropped.
                        if (longest_time_span >= total_time.Subtract(new TimeSpan(0, 1, 0)) && longest_time_span <= total_time.Add(new TimeSpan(0,1,0)))
                        {
                            string newfolder = EmbeddedResourceLoader.GetCachedString(16150) + longest_title.TitleNumber + EmbeddedResourceLoader.GetCachedString(16181);
                            Logger.LogVerbose(newfolder);
                            
                            ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(16237), newfolder, MessageSeverity.Information, MessageType.EventMessage));


                            // We must remove the title that joins the others together.
                            List<Conversion> remove = new List<Conversion>();
                            foreach (Conversion cremove in listOfConversionItems)
                            {
                                if (cremove.Title == longest_title.TitleNumber)
                                {
                                    remove.Add(cremove);
                                }
                            }

                            foreach (Conversion cremove in remove)
                            {
                                listOfConversionItems.Remove(cremove);
                            }
                        }

                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16010));
                    }

                    // ScanTimeTitleRange
                    foreach (Conversion c in listOfConversionItems)
                    {
                        // The name search starts empty so the loop runs at least once, then bumps
                        // postfix while the name exists on disk. The title number is added only
                        // when more than one job remains, and the postfix only from the second
                        // try.
                        int postfix = 1;
                        string final_destination = "";

                        // work out the storage path.
                        while (final_destination == "" || File.Exists(final_destination))
                        {
                            string append_name_postfix = "";
                            if (found.WatchFolderConversionSettings != null)
                            {
                                if (found.WatchFolderConversionSettings.ConversionFlags.BitCheck(WatchFolderConversionFlags.OnlyRipBestTitle))
                                {
                                    // Under OnlyRipBestTitle, titles other than the primary get an
                                    // extra marker. With no primary (-1), none do.
                                    if (mainTitle != -1 && mainTitle != c.Title)
                                    {
                                        append_name_postfix = EmbeddedResourceLoader.GetCachedString(16081);
                                    }
                                }
                            }

                            final_destination = destination.Replace(EmbeddedResourceLoader.GetCachedString(12840),
                                                                                   append_name_postfix +
                                                                                    (listOfConversionItems.Count > 1 ? (EmbeddedResourceLoader.GetCachedString(16072) + c.Title) : "")
                                                                                + (postfix > 1 ? (EmbeddedResourceLoader.GetCachedString(12357) + postfix + EmbeddedResourceLoader.GetCachedString(4988)) : "") +
                                                                                EmbeddedResourceLoader.GetCachedString(12840));

                            postfix++;
                        }

                        
                        // Scan time title range scan----------
                        if (c.SourceType == Conversion.Sources.DVDRipper_Disk)
                        {
                            if (ServerState.Config.GetBoolParameter(ParameterNames.Rip_UseScanTimeTitleRange))
                            {
                                // Only the last job in the list is flagged for ScanTimeTitleRange.
                                if (c == listOfConversionItems[listOfConversionItems.Count - 1])
                                {
                                    c.Flags |= Conversion.ConversionFlags.ScanTimeTitleRange;
                                }
                            }
                        }


                        // -------

                        c.Destination = final_destination;

                        if (c.SourceType == Conversion.Sources.DVDRipper_Disk && check_existing)
                        {
                            // Don't queue a disc job if there is already one in existance
                            bool flag_break = false;
                            // The lock serialises duplicate checks between concurrent callers of
                            // this agent.
                            lock (this)
                            {
                                List<Conversion> existing_items = ServerState.Conversions.GetAllConversions();
                                foreach (Conversion ct in existing_items)
                                {
                                    // A duplicate has the same source and title, and either the
                                    // same non-empty DVD ID or the same non-empty comment. A
                                    // failed job does not count, so a failed rip can be queued
                                    // again while a completed one cannot.
                                    if ((ct.Source == c.Source && 
                                         ct.Title == c.Title && 
                                         ((ct.DVDID == c.DVDID && c.DVDID != "") || 
                                            (ct.Comment == c.Comment && c.Comment != null && c.Comment != ""))) && ct.Status != Conversion.Statuses.Failed)
                                    {

                                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(16078) + c.Source + EmbeddedResourceLoader.GetCachedString(15877) + c.Title + EmbeddedResourceLoader.GetCachedString(15931) + c.DVDID + EmbeddedResourceLoader.GetCachedString(15922));
                                        ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(15972) + c.Source + EmbeddedResourceLoader.GetCachedString(15877) + c.Title + EmbeddedResourceLoader.GetCachedString(15639) + c.DVDID + EmbeddedResourceLoader.GetCachedString(15630), MessageSeverity.Information, MessageType.EventMessage));
                                        flag_break = true;
                                    }
                                }
                            }
                            if (flag_break)
                                continue;
                        }

                        ServerState.Conversions.InsertConversion(c);
                    }
                }
            }
            catch (Exception ex)
            {

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15676) + ex.ToString());
                if (cf != null)
                {
                    // On any exception the cached file leaves the index.
                    ServerState.CachedFiles.RemoveFromIndex(cf.Filename);
                }
            }
            finally
            {
                Status.Maximum = 0;
                Status.Progress = 0;
                Status.Data = "";
                OnStatusChanged();
            }
        }

        /// <summary>
        /// Runs the scanner to completion and reads the title list from its standard error. On any
        /// exception the scanner is closed and the titles parsed so far are returned.
        /// </summary>
        List<TitleInfo> PerformInitialStreamScan(string source)
        {
            List<TitleInfo> titles = new List<TitleInfo>();

            // We need to work out which titles we need to convert.

            // we need to do an initial read of the DVD to identify the disc.
            Process p = new Process();

            try
            {
                ProcessStartInfo info = p.StartInfo;
                info.FileName = Common.Install.Checks.HandbrakeInstallLocation;
                info.Arguments = EmbeddedResourceLoader.GetCachedString(15743) + source + EmbeddedResourceLoader.GetCachedString(15723) + EmbeddedResourceLoader.GetCachedString(12204);
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15724) + info.Arguments);
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                p.EnableRaisingEvents = true;
                // Standard output is drained asynchronously while standard error is read on this
                // thread. Reading both keeps either pipe from filling and stalling the scanner.
                p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                info.RedirectStandardError = true;
                info.CreateNoWindow = true;
                p.Start();
                // If the scanner has already exited, this throws and ends the scan.
                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                p.BeginOutputReadLine();

                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15576));

                TitleInfo current_title = null;
                string line;

                while ((line = p.StandardError.ReadLine()) != null)
                {
                    // A title marker line starts a new TitleInfo, and later duration and
                    // main-feature lines apply to it until the next marker. Lines before the first
                    // marker are ignored.
                    if (line.Trim().StartsWith(EmbeddedResourceLoader.GetCachedString(15371)))
                    {
                        string test = line.Trim().Replace(EmbeddedResourceLoader.GetCachedString(15877), "").Substring(8);

                        if (test != "")
                        {
                            int number = -1;

                            // A non-numeric title number is skipped, and the lines that follow
                            // still go to the previous title.
                            if (int.TryParse(test, out number))
                            {
                                // found a title
                                current_title = new TitleInfo();
                                current_title.TitleNumber = number;
                                titles.Add(current_title);
                            }
                        }
                    }

                    // is the current title valid?
                    if (current_title != null)
                    {
                        // Parse the duration and length.
                        string val = ParsePostfixOnLine(line, EmbeddedResourceLoader.GetCachedString(15362));

                        // The value needs two-digit fields at fixed places, e.g. "01:37:13" gives
                        // 1 h 37 min 13 s. A value that does not fit throws and ends the scan.
                        if (val != "")
                        {
                            //0:37:13
                            current_title.Duration = new TimeSpan(Convert.ToInt16(val.Substring(0, 2)), Convert.ToInt16(val.Substring(3, 2)), Convert.ToInt16(val.Substring(6, 2)));
                        }

                        // is the main feature?
                        if (line.Contains(EmbeddedResourceLoader.GetCachedString(15417)))
                        {
                            current_title.IsPrimary = true;
                        }
                    }
                }
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15402) + ex.ToString());
                try
                {
                    // HasExited throws InvalidOperationException when the process never started,
                    // and that case is caught below.
                    if (p != null && !p.HasExited)
                        ITunesController.CloseProcessGracefully(p);
                }
                catch (InvalidOperationException)
                {
                    // the scanner never started
                }
            }
            p.Dispose();

            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15462));
            foreach (TitleInfo ti in titles)
            {
                Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15317) + ti.TitleNumber + EmbeddedResourceLoader.GetCachedString(15309) + ti.Duration);
            }

            return titles;
        }

        void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(15296) + e.Data);
        }


        /// <summary>
        /// Returns the text on a line that follows the given prefix, or an empty string.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pre"></param>
        /// <returns></returns>
        string ParsePostfixOnLine(string line, string pre)
        {
            // The line is trimmed before matching, and pre is trimmed before being wrapped in the
            // fixed strings.
            string pretext = EmbeddedResourceLoader.GetCachedString(15132) + pre.Trim() + EmbeddedResourceLoader.GetCachedString(15121);
            
            if (line.Trim().StartsWith(pretext))
            {
                return line.Trim().Substring(pretext.Length);
            }

            return "";
        }

        private class TitleInfo
        {
            public string Label = "";
            public bool IsPrimary = false;
            public TimeSpan Duration = new TimeSpan(0, 0, 0);
            public int TitleNumber = 0;
            public Dictionary<int, string> Chapters = new Dictionary<int, string>();
        }
    }
}
