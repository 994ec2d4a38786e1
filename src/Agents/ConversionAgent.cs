/*
 * Runs queued video conversions one at a time by launching the executable at
 * Checks.HandbrakeInstallLocation, following its progress and writing the outcome to the
 * Conversion and CachedFile records in ServerState. On start, RecoverStaleConversions marks
 * conversions left unfinished as Softfail. On each poll, PerformTask takes the first Queued
 * conversion and passes it to ConvertFile. ConvertFile builds the command line and reads
 * HandBrake's standard output until the output ends, the agent stops running or a cancel arrives,
 * then handles the result as a cancel, a stop, a missing output file or a success. ConvertFile and
 * RequestCancel share activeConversion and the abortConversion flag. On success it runs an
 * optional post-conversion command, notifies plugins and inserts a queue item bound for the Upload
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using elnoTo.Common;
using elnoTo.Common.Install;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Linq;
using System.ComponentModel;

namespace elnoTo.Agents
{

	internal class ConversionAgent : AgentBase
	{
		#region IAgent implementation

		/// <summary>
		/// Declares the agent to the host: it starts at the late stage, polls every five seconds,
		/// depends on ActivationMonitorAgent and reports progress as a percentage.
		/// </summary>
		protected override void InitProc()
		{
			Name = EmbeddedResourceLoader.GetCachedString(9897);
			Description = EmbeddedResourceLoader.GetCachedString(9925);
			Stage = StartupStage.Late;
			PollInterval = new TimeSpan(0, 0, 5);
			DependentAgents.Add(typeof(ActivationMonitorAgent));
			Categories = AgentKind.Automatic;
			Status.ProgressType = AgentStatus.ProgressTypes.Percent;
			Status.DisplayOrder = 4;
		}

		public override bool IsLicensed
		{
			// The agent counts as licensed when the Conversions bit is set in the license
			// capabilities.
			get { return(ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.Conversions)); }
		}

		public bool IsHandbrakeInstalled
		{
			// An empty location string is treated as "not installed"; any other value counts as
			// installed, and the code does not check that the file exists.
			get { return(Checks.HandbrakeInstallLocation != ""); }
		}

		/// <summary>
		/// Cache filled by ListPresets. While it is empty, each call queries HandBrake again, so a
		/// query that finds no matching lines is repeated on the next call.
		/// </summary>
		private List<string> presets = new List<string>();
		/// <summary>
		/// Returns null when HandBrake is missing. Otherwise it returns the cached list, running
		/// HandBrake with a preset-listing argument the first time to fill it.
		/// </summary>
		public List<string> ListPresets()
		{
			//List the presets once
			if(presets.Count <= 0)
			{
				string handBrake = Checks.HandbrakeInstallLocation;

				//Check to see if HandBrake is installed
				if(handBrake == "")
				{
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9787));
					return(null);
				}

				//Setup to use handbrake to list its presets
				Process p = new Process();
				p.StartInfo.FileName = handBrake;
				p.StartInfo.Arguments = EmbeddedResourceLoader.GetCachedString(9827);
				p.StartInfo.UseShellExecute = false;
				// Only standard error is redirected, because the preset lines are read from that
				// stream.
				p.StartInfo.RedirectStandardError = true;
				p.StartInfo.CreateNoWindow = true;
				p.Start();

				lock (presets)
				{
					presets.Clear();

					// ReadLine blocks until HandBrake writes the next line, and the loop ends when
					// HandBrake closes its error stream.
					while (!p.StandardError.EndOfStream)
					{
						string line = p.StandardError.ReadLine();

						//List preset as possible profile: names are indented once, their descriptions twice
						if (line.StartsWith(EmbeddedResourceLoader.GetCachedString(9629)) && !line.StartsWith(EmbeddedResourceLoader.GetCachedString(9629) + " "))
						{
							// Trim removes the surrounding whitespace, so the stored preset name
							// has no indentation.
							string preset = line.Trim();

							presets.Add(preset);
						}//end-line
					}//end-while
				}//end-lock
			}//end-if

			return (presets);

		}//end-func

		protected override bool StartProc()
		{
			// Stale records are fixed before the first PerformTask poll, so leftovers from an
			// earlier run are not mistaken for live work; returning true lets the agent start.
			RecoverStaleConversions();

			return(true);
		}

		/// <summary>
		/// Two passes: every cached file in status In is set to Error and its filename is kept.
		/// Then each conversion that is Started, Remotequeued, Retry or Postprocessing, or whose
		/// Source equals one of those filenames, becomes Softfail. Example: a Queued conversion
		/// whose source file was In turns Softfail, while a Queued conversion with any other source
		/// stays Queued for PerformTask.
		/// </summary>
		public void RecoverStaleConversions()
		{
			//Clear queued items that have missing sources
			List<CachedFile> existingcf = ServerState.CachedFiles.GetAllByStatus(CachedFileStatus.In);
			List<string> removed = new List<string>();
			foreach (CachedFile cf in existingcf)
			{
				cf.Status = CachedFileStatus.Error;
				ServerState.CachedFiles.UpdateFileStatus(cf);
				// removed is matched against Conversion.Source with List.Contains, which compares
				// strings exactly and is case-sensitive.
				removed.Add(cf.Filename);
			}

			List<Conversion> clist = ServerState.Conversions.GetAllConversions();

			foreach (Conversion c in clist)
			{

				//Check to see if it is queued or partial
				bool transistion = false;
				if (c.Status == Conversion.Statuses.Started || c.Status == Conversion.Statuses.Remotequeued || c.Status == Conversion.Statuses.Retry || c.Status == Conversion.Statuses.Postprocessing)
					transistion = true;
				else if (removed.Contains(c.Source))
					transistion = true;

				if (!transistion)
					continue;

				c.Status = Conversion.Statuses.Softfail;
				ServerState.Conversions.UpdateConversion(c);
			}
		}

		/// <summary>
		/// Returns false when no conversion is Queued. Otherwise it runs one whole conversion
		/// synchronously and returns true, so a single poll lasts as long as that conversion.
		/// </summary>
		protected override bool PerformTask()
		{
			Conversion c = ServerState.Conversions.GetFirstConversionByStatus(Conversion.Statuses.Queued);

			if (c == null)
				return(false);

			ConvertFile(c);
			return(true);
		}
		/// <summary>
		/// Set through RequestCancel and read on each pass of ConvertFile's read loop. It is
		/// cleared when a conversion starts and after a cancel has been handled.
		/// </summary>
		private bool abortConversion = false;
		public bool CancelRequested
		{
			get { return(abortConversion); }
			set { abortConversion = value; }
		}
		/// <summary>
		/// Does nothing when idle or when the guid does not match the running conversion, so a
		/// request can only stop the conversion it names.
		/// </summary>
		public void RequestCancel(string guid)
		{
			if (activeConversion == null || activeConversion.Guid != guid)
				return;

			CancelRequested = true;
		}

		/// <summary>
		/// HandBrake process for the running conversion; it is null between conversions.
		/// </summary>
		private Process activeprocess = null;

		/// <summary>
		/// Set when ConvertFile starts and cleared when it ends; RequestCancel compares guids
		/// against it.
		/// </summary>
		private Conversion activeConversion = null;

		/// <summary>
		/// Reset to false at the end of every ConvertFile call.
		/// </summary>
		private bool duringEjection = false;
		/// <summary>
		/// Drives one conversion from Started to Completed or Softfail. Every path, failure or
		/// success, resets the status display and clears activeConversion at the end.
		/// </summary>
		private void ConvertFile(Conversion c)
		{
			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9619) + c.Source + EmbeddedResourceLoader.GetCachedString(15877) + c.Title + EmbeddedResourceLoader.GetCachedString(14725) + c.Destination + EmbeddedResourceLoader.GetCachedString(2622));

			activeConversion = c;
			c.Status = Conversion.Statuses.Started;
			c.StartTime = DateTime.Now;
			ServerState.Conversions.UpdateConversion(c);
			// Clears any earlier request, so only a cancel made for this conversion can stop it.
			CancelRequested = false;

			// The watch folder may be null. In that case its profile, decomb and quality settings
			// are all skipped below.
			WatchFolder f = ServerState.WatchFolders.GetWatchFolderByPath(c.Source, true);
			if (f == null)
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9601));

			// The destination is excluded from FolderWatchAgent while converting. Each failure
			// path removes the exclusion again; the success path leaves it in place.
			ServerState.AgentHost.GetAgent<FolderWatchAgent>().AddExcludedPath(c.Destination);

			// The conversion's own profile wins. A null or empty profile falls back to the watch
			// folder's ProfileName, and stays empty when there is no watch folder.
			string profile = c.Profile;
			if (f != null && (c.Profile == null || c.Profile == ""))
				profile = f.WatchFolderConversionSettings.ProfileName;

			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9530) + c.Source + EmbeddedResourceLoader.GetCachedString(14725) + c.Destination + EmbeddedResourceLoader.GetCachedString(2622));
			ServerState.Messages.AddMessage(new Common.Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(9526) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(9553), MessageSeverity.Standard, MessageType.Conversion));
			// cf may be null, so every later status write to it is guarded.
			CachedFile cf = ServerState.CachedFiles.GetFileByPath(c.Source, CachedFileDetailLevel.Basic);

			this.Status.Maximum = 100;
			this.Status.Progress = 0;
			this.Status.Data = c.Destination;
			OnStatusChanged();

			try
			{
				// Plugins hear about the conversion before the process is built. An exception
				// thrown here goes to the catch below and marks the conversion Softfail.
				ServerState.Plugins.OnAboutToConvertFile(c);

				//Set up and start the HandBrake process
				#region Set StartInfo
				activeprocess = new Process();
				activeprocess.StartInfo.FileName = Checks.HandbrakeInstallLocation;
				// Title, source, destination and profile form the base arguments. After that come
				// the optional decomb flag and at most one of the size or quality values, because
				// QualitySetting can match only one of them.
				activeprocess.StartInfo.Arguments = EmbeddedResourceLoader.GetCachedString(9550) + c.Title + EmbeddedResourceLoader.GetCachedString(9539) + c.Source + EmbeddedResourceLoader.GetCachedString(15723) + c.Destination + EmbeddedResourceLoader.GetCachedString(9541) + profile + EmbeddedResourceLoader.GetCachedString(9584);

				if (f != null && f.WatchFolderConversionSettings.ConversionFlags.BitCheck(WatchFolderConversionFlags.Decomb))
					activeprocess.StartInfo.Arguments += EmbeddedResourceLoader.GetCachedString(9581);

				//Size mode
				if (f != null && f.WatchFolderConversionSettings.QualitySetting == QualitySettings.Size)
					activeprocess.StartInfo.Arguments += EmbeddedResourceLoader.GetCachedString(9371) + f.WatchFolderConversionSettings.QualityValue;
				//Quality mode
				if (f != null && f.WatchFolderConversionSettings.QualitySetting == QualitySettings.Quality)
					activeprocess.StartInfo.Arguments += EmbeddedResourceLoader.GetCachedString(9367) + f.WatchFolderConversionSettings.QualityValue;

				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9352) + activeprocess.StartInfo.Arguments);
				activeprocess.StartInfo.UseShellExecute = false; // Redirect
				activeprocess.StartInfo.RedirectStandardOutput = true; // Redirect
				activeprocess.StartInfo.CreateNoWindow = true;
				activeprocess.Start();
				#endregion

				// The priority can only be set once the process has started, which is why this
				// follows Start.
				activeprocess.PriorityClass = ProcessPriorityClass.BelowNormal;
				// The running PID is stored in the config. It is overwritten after the loop and in
				// the catch block.
				ServerState.Config.SetParameter(ParameterNames.CONVERSION_ACTIVE_PID, activeprocess.Id.ToString());
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9399));

				// MinValue makes the first line read pass the 10-second check at once.
				DateTime time = DateTime.MinValue;
				// The loop stops when the output ends, the agent leaves Running, or a cancel is
				// requested. The branches below tell these three cases apart.
				while (!activeprocess.StandardOutput.EndOfStream && this.Status.State == AgentStatus.AgentStates.Running && !CancelRequested)
				{
					//Read HandBrake line
					string line = activeprocess.StandardOutput.ReadLine();

					//Only update the progress every 10 seconds
					if ((DateTime.Now - time) > new TimeSpan(0, 0, 10))
					{
						// A progress line is split on spaces, and the token just before the marker
						// token is parsed as the percentage. time is reset only after a value is
						// found, so later lines stay eligible until one parses.
						if (line.Contains(EmbeddedResourceLoader.GetCachedString(9434)))
						{
							//Get progress percentage
							string[] sections = line.Split(' ');

							for (int i = 0; i < sections.Length; i++)
							{
								if (sections[i] == EmbeddedResourceLoader.GetCachedString(9424))
								{
									// Example: the tokens "42.57" followed by the marker give
									// Progress 42, because the cast truncates. Invariant culture
									// reads '.' as the decimal point whatever the system locale
									// is.
									c.Progress = (int)Convert.ToDouble(sections[i - 1], System.Globalization.CultureInfo.InvariantCulture);
									ServerState.Conversions.UpdateConversion(c);

									this.Status.Maximum = 100;
									this.Status.Progress = c.Progress;
									OnStatusChanged();

									time = DateTime.Now;

									break;
								}
							}
						}

						//Write progress to Logger
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9430) + line);

					}//end-if DateTime check
					else // just log the line and move on, skipping progress lines
					{
						// Between progress updates, progress lines are left out of the log and all
						// other lines are still logged.
						if (!line.Contains(EmbeddedResourceLoader.GetCachedString(9434)))
							Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9430) + line);
					}

				} // end conversion loop

				ServerState.Config.SetParameter(ParameterNames.CONVERSION_ACTIVE_PID, EmbeddedResourceLoader.GetCachedString(9410));
				// Progress is set to 100 on every path, including cancel and failure. It is stored
				// only by the later UpdateConversion calls.
				c.Progress = 100;

				// Cancel path: kill HandBrake, delete the partial output, mark the conversion
				// Softfail and the source Error, and drop the exclusion. A failed Kill or Delete
				// is only logged, and the remaining cleanup still runs.
				if (CancelRequested)
				{
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9408));

					try
					{
						activeprocess.Kill();
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9252));
						// Kill returns without waiting for the process to exit; the one-second
						// pause comes before the output file is deleted.
						Thread.Sleep(1000);
					}
					catch (Exception e)
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9116) + e.ToString());
					}

					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9155));
					try
					{
						System.IO.File.Delete(c.Destination);
					}
					catch (Exception e)
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9054) + c.Destination + EmbeddedResourceLoader.GetCachedString(15121) + e.ToString());
					}

					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8837) + c.Destination + EmbeddedResourceLoader.GetCachedString(8947));
					ServerState.Messages.AddMessage(new Common.Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(9526) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(8723), MessageSeverity.Standard, MessageType.Conversion));

					c.Status = Conversion.Statuses.Softfail;
					c.EndTime = DateTime.Now;
					ServerState.Conversions.UpdateConversion(c);

					//Set the status of the source to error
					if (cf != null)
					{
						cf.Status = CachedFileStatus.Error;
						ServerState.CachedFiles.UpdateFileStatus(cf);
					}

					ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Destination);

					CancelRequested = false;

				}//End-conversion
				else if (this.Status.State != AgentStatus.AgentStates.Running)
				{
					// The agent left Running mid-conversion. The conversion becomes Softfail and
					// the source Error, but unlike the cancel path the destination file is not
					// deleted.
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8760) + c.Destination + EmbeddedResourceLoader.GetCachedString(8947));
					ServerState.Messages.AddMessage(new Common.Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(9526) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(8585), MessageSeverity.Warning, MessageType.Conversion));

					c.Status = Conversion.Statuses.Softfail;
					c.EndTime = DateTime.Now;
					ServerState.Conversions.UpdateConversion(c);

					//Set the status of the source to error
					if (cf != null)
					{
						cf.Status = CachedFileStatus.Error;
						ServerState.CachedFiles.UpdateFileStatus(cf);
					}

					ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Destination);
				}
				else
				//Check if Completed
				{

					//Check this specific conversion exited
					if (!System.IO.File.Exists(c.Destination))
					{
						// The output ended without a destination file, so the conversion is
						// treated as failed and a warning is posted.
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8656) + c.Destination + EmbeddedResourceLoader.GetCachedString(8506));
						ServerState.Messages.AddMessage(new Common.Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(9526) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(8532), MessageSeverity.Warning, MessageType.Conversion));

						c.Status = Conversion.Statuses.Softfail;
						c.EndTime = DateTime.Now;
						ServerState.Conversions.UpdateConversion(c);

						//Set the status of the source to error
						if (cf != null)
						{
							cf.Status = CachedFileStatus.Error;
							ServerState.CachedFiles.UpdateFileStatus(cf);
						}

						ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Destination);

					}
					else
					{
						#region Success, Acquired x File:
						// Success is judged only by whether the destination file exists;
						// HandBrake's exit code is not read.
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8556) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(8367));
						ServerState.Messages.AddMessage(new Common.Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(9526) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(8367), MessageSeverity.Standard, MessageType.Conversion));
						//Update the source to converted.

						if (cf != null)
						{
							cf.Status = CachedFileStatus.Converted;
							ServerState.CachedFiles.UpdateFileStatus(cf);
						}

						#endregion

						//Check for postprocessing
						PostProcessConversion(c);

						// Plugins are notified after post-processing returns. The Completed status
						// then replaces the Postprocessing status that PostProcessConversion may
						// have saved.
						ServerState.Plugins.OnFinishedConversion(c);

						//Update Conversion to completed.
						c.Status = Conversion.Statuses.Completed;
						ServerState.Conversions.UpdateConversion(c);

						// Hands the destination on from the Conversion queue to the Upload queue.
						QueueItem qi = new QueueItem();
						qi.Queue = QueueType.Conversion;
						qi.NextQueue = QueueType.Upload;
						qi.Description = c.Destination;
						ServerState.Queue.InsertItem(qi);


						// check if its a disc conversion job, if so release the media
						if (c.Flags.BitCheck(Conversion.ConversionFlags.Eject))
						{
							Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8410));
							// For disc jobs, the drive letter is taken from the source path and
							// that drive is ejected after a successful conversion.
							EjectMedia.Eject(new System.IO.DirectoryInfo(c.Source).DriveLetter());
							Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8422));
						}

					}//End-Success
				}//End-Completed

				activeConversion = null;
			}// end try of conversion
			catch (Exception e)
			{
				// Any exception from the plugins, process start, output reading or progress
				// parsing ends here. HandBrake is killed if it is still running, the PID parameter
				// is reset and the conversion becomes Softfail; the cached file's status is left
				// unchanged.
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8237));
				//Stop HandBrake if it still runs
				try
				{
					if (activeprocess != null && !activeprocess.HasExited)
						activeprocess.Kill();
				}
				catch (Exception ex)
				{
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(9116) + ex.ToString());
				}
				ServerState.Config.SetParameter(ParameterNames.CONVERSION_ACTIVE_PID, EmbeddedResourceLoader.GetCachedString(9410));
				//Update Entry as failure.
				c.Status = Conversion.Statuses.Softfail;
				c.EndTime = DateTime.Now;
				ServerState.Messages.AddMessage(new Common.Message(EmbeddedResourceLoader.GetCachedString(15983), EmbeddedResourceLoader.GetCachedString(9526) + c.Source + EmbeddedResourceLoader.GetCachedString(9560) + c.Destination + EmbeddedResourceLoader.GetCachedString(8279) + e.ToString(), MessageSeverity.Warning, MessageType.Conversion));
				ServerState.Conversions.UpdateConversion(c);

				ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Destination);

			}


			// Runs after both the try and the catch, clearing the process reference and blanking
			// the progress display for the next poll.
			activeprocess = null;

			this.Status.Data = "";
			this.Status.Maximum = 0;
			this.Status.Progress = 0;
			OnStatusChanged();

			activeConversion = null;
			duringEjection = false;
		}

		/// <summary>
		/// A blank command returns with no status change. Otherwise the status Postprocessing is
		/// saved, two placeholders are replaced by the source and destination paths (each wrapped
		/// in the same string on both sides), and the result is started through ProcessHelper.
		/// ConvertFile sets Completed only after this method returns.
		/// </summary>
		private void PostProcessConversion(Conversion c)
		{
			string command = ServerState.Config.GetParameter(ParameterNames.POST_CONVERSION_COMMAND);

			if (command.Trim() == "")
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(8259));
				return;
			}

			c.Status = Conversion.Statuses.Postprocessing;
			ServerState.Conversions.UpdateConversion(c);

			string expanded = command.Replace(EmbeddedResourceLoader.GetCachedString(12221), EmbeddedResourceLoader.GetCachedString(12204) + c.Source + EmbeddedResourceLoader.GetCachedString(12204));
			expanded = expanded.Replace(EmbeddedResourceLoader.GetCachedString(12194), EmbeddedResourceLoader.GetCachedString(12204) + c.Destination + EmbeddedResourceLoader.GetCachedString(12204));

			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12246));
			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12045) + command);
			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12102) + expanded);
			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(11965));

			// A 24-hour TimeSpan is passed along with the expanded command, keyed by the config
			// parameter name.
			ProcessHelper.StartProcesses(ParameterNames.POST_CONVERSION_COMMAND, true, new TimeSpan(24, 0, 0), expanded);

			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(12018));
		}

		#endregion
	}
}
