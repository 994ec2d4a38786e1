/*
 * Drives the iTunes COM application for the server: playback control, library search, track
 * statistics and metadata, MP4 tagging, artwork, playlists, podcasts, format conversion and iPod
 * sources. Most public members first read IsConnected, which can reconnect, and then work on the
 * shared static itunesApp reference. They catch and log exceptions and return a neutral value such
 * as null, 0, false or -1. Tracks are located by 64-bit persistent IDs through FindTrack, and
 * changes are mirrored into ServerState's file cache, the library agent's playlist data and client
 * notifications through HomeServerService. Work that rewrites a file or makes iTunes reread it
 * runs under a lock on typeof(ITunesManager), and the file's path is excluded from the folder
 * watch agent meanwhile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using iTunesLib;

using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.MP4;
using elnoTo.Tagging;
using elnoTo.WCF;

namespace elnoTo
{
	/// <summary>
	/// Provides static methods for iTunes.
	/// </summary>
	static internal partial class ITunesManager
	{
		#region Public Static Fields

		/// <summary>
		/// Counter of processed items.
		/// </summary>
		public static int ItemsProcessed;

		/// <summary>
		/// Counter of failed items.
		/// </summary>
		public static int ItemsFailed;

		/// <summary>
		/// Counter of skipped items.
		/// </summary>
		public static int ItemsSkipped;

		/// <summary>
		/// The bound iTunes application.
		/// </summary>
		private static iTunesApp itunesApp;

		/// <summary>
		/// List of messages.
		/// </summary>
		public static List<string> Messages = new List<string>();

		/// <summary>
		/// Counter used to refresh the number of connected iPods every 20 status updates.
		/// </summary>
		static int statusUpdateCount;

		#endregion

		#region Public Static Properties

		/// <summary>
		/// The bound iTunes application.
		/// </summary>
		public static iTunesApp ITunesApp
		{
			get
			{
				// Returns the field as it is, without the connection check or reconnect that
				// IsConnected performs; AddTrackToPlaylist uses it only after IsConnected has
				// already succeeded.
				return itunesApp;
			}
		}

		#endregion

		#region Public Static Methods

		/// <summary>
		/// Wraps CoWaitForMultipleHandles.
		/// </summary>
		[DllImport("ole32.dll")]
		static extern int CoWaitForMultipleHandles(uint dwFlags, uint timeout, uint nHandles, IntPtr[] pHandles, out uint dwIndex);

		/// <summary>
		/// Waits 100 ms while pumping COM messages.
		/// </summary>
		private static void WaitForComMessages()
		{
			// The event is created unsignalled and never set, so the call returns at its 100 ms
			// timeout, dispatching incoming COM calls on this thread while it waits.
			ManualResetEvent WaitHandle = new ManualResetEvent(false);
			IntPtr[] WaitHandles = new IntPtr[] { WaitHandle.SafeWaitHandle.DangerousGetHandle() };
			uint Index;
			CoWaitForMultipleHandles(0, 100, (uint)WaitHandles.Length, WaitHandles, out Index);
		}

		/// <summary>
		/// Returns true when iTunes is bound and its player is not stopped.
		/// </summary>
		private static bool IsPlayerActive()
		{
			// Goes through IsConnected, so asking for the player state can itself trigger a
			// reconnect attempt.
			if (!IsConnected) // Not bound yet
				return false;

			try
			{
				// Any state other than stopped counts as active.
				return itunesApp.PlayerState != ITPlayerState.ITPlayerStateStopped;
			}
			catch (Exception e)
			{
				Logger.LogVerbose("Exception caught: " + e.ToString());
			}
			// A COM failure while reading the state is treated the same as a stopped player.
			return false;
		}

		/// <summary>
		/// Public static property for accessing the version of iTunes.
		/// </summary>
		/// <returns>Version (string)</returns>
		public static string ITunesVersion
		{
			get
			{
				// No connection yields an empty string, whereas a failing COM call falls through
				// to the resource string below.
				if (!IsConnected)
					return "";

				try
				{
					return itunesApp.Version;
				}
				catch (Exception ex)
				{
					Logger.LogVerbose("GetVersion Exception: " + ex.ToString());
				}
				return EmbeddedResourceLoader.GetCachedString(63219);
			}
		}

		/// <summary>
		/// Public static property for accessing the path of the iTunes library.
		/// </summary>
		/// <returns>Path (string)</returns>
		public static string LibraryXmlPath
		{
			get
			{
				// Both the unconnected case and a COM failure yield an empty string, so the caller
				// cannot tell them apart from the result.
				if (!IsConnected)
					return "";

				try
				{
					return itunesApp.LibraryXMLPath;
				}
				catch (Exception ex)
				{
					Logger.LogVerbose("GetLibraryPath Exception: " + ex.ToString());
				}
				return "";
			}
		}

		/// <summary>
		/// Search the entire iTunes library
		/// </summary>
		/// <param name="pszSearchTerm"></param>
		/// <param name="pszSearchOptions"></param>
		/// <returns>The number of matches.</returns>
		public static int CountSearchResults(string pszSearchTerm, iTunesSearch pszSearchOptions)
		{
			// The iTunesSearch value is cast straight to ITPlaylistSearchField, so its numeric
			// values must match the iTunes enumeration. Any failure, including a missing
			// connection, returns 0, the same as a search with no hits.
			try
			{
				if (!IsConnected)
					return 0;

				IITTrackCollection tracks = itunesApp.LibraryPlaylist.Search(pszSearchTerm, (ITPlaylistSearchField)pszSearchOptions);
				return tracks.Count;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Performs a search over the iTunes library
		/// </summary>
		/// <param name="pszSearchTerm">The term to search for</param>
		/// <param name="pszSearchOptions">Options for the search</param>
		/// <param name="iStartResult">The start position for the result set</param>
		/// <param name="iMaximumResults">The maximum number of results to return</param>
		/// <returns>The tracks that match the asked criteria.</returns>
		public static List<CachedFile> SearchFiles(string pszSearchTerm, iTunesSearch pszSearchOptions, int iStartResult, int iMaximumResults)
		{
			CachedFile tempCF;

			// Returns null when not connected or on any exception, but an empty list when iTunes
			// returns no collection; callers need to handle both.
			try
			{
				if (!IsConnected)
					return null;

				List<CachedFile> tracks = new List<CachedFile>();

				try
				{
					IITTrackCollection itrackcoll;
					itrackcoll = itunesApp.LibraryPlaylist.Search(pszSearchTerm, (ITPlaylistSearchField)pszSearchOptions);

					int i;

					if (itrackcoll != null)
					{
						// iMaximumResults works as an exclusive end position rather than a count
						// and is clamped to the number of hits. Example: start 0, maximum 10, 4
						// hits: the end becomes 4 and positions 0 to 3 are read.
						if (iMaximumResults > itrackcoll.Count) iMaximumResults = itrackcoll.Count;

						for (i = iStartResult; i < iMaximumResults; i++)
						{
							{
								// iStartResult is 0-based here while the iTunes collection indexer
								// is 1-based, hence the +1; ListPlaylistTracks instead takes
								// 1-based positions.
								IITTrack track = itrackcoll[i + 1];
								tempCF = new CachedFile();

								// Only BasicMetadata is fetched for each hit, unlike
								// SearchAllFiles, which requests FullDesc.
								ITunesMapper.FetchFieldsForTrack(track, tempCF, CachedFileDetailLevel.BasicMetadata);
								// The persistent ID is set separately so that FindLibraryTrack,
								// PlayTrack and the other PID-based calls can locate the track
								// again.
								tempCF.PersistentID = ITunesMapper.GetPersistentId(itunesApp, track);
								tracks.Add(tempCF);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogVerbose("LibrarySearch Exception: " + ex.ToString());
					return null; // Exception while searching
				}

				return tracks;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("LibrarySearch Exception: " + ex.ToString());
				return null; // Exception while assigning new collection
			}
		}

		/// <summary>
		/// Searches the song names of the entire iTunes library.
		/// </summary>
		/// <param name="pszSearchTerm"></param>
		/// <returns>The matching tracks.</returns>
		public static List<CachedFile> SearchAllFiles(string pszSearchTerm)
		{
			if (!IsConnected)
				return null;

			// Searches song names only and returns every hit without paging, each with FullDesc
			// fields; null means not connected or a failure.
			try
			{
				List<CachedFile> tracks = new List<CachedFile>();

				IITTrackCollection itrackcoll;
				itrackcoll = itunesApp.LibraryPlaylist.Search(pszSearchTerm, ITPlaylistSearchField.ITPlaylistSearchFieldSongNames);
				if (itrackcoll != null)
				{
					foreach (IITTrack track in itrackcoll)
					{
						CachedFile cf = new CachedFile();
						ITunesMapper.FetchFieldsForTrack(track, cf, CachedFileDetailLevel.FullDesc);
						cf.PersistentID = ITunesMapper.GetPersistentId(itunesApp, track);
						tracks.Add(cf);
					}
				}

				return tracks;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("LibrarySearch2 Exception: " + ex.ToString());
				return null; // Exception when searching
			}
		}

		/// <summary>
		/// Writes the rating straight to the library track found by persistent ID; a missing track
		/// or connection is silently ignored and COM failures are only logged. NewValue is not
		/// range-checked here; iTunes ratings use a 0 to 100 scale.
		/// </summary>
		public static void SetTrackRating(ulong PID, int NewValue)
		{
			if (!IsConnected)
				return;

			try
			{
				IITTrack track = FindLibraryTrack(PID);
				if (track != null)
				{
					track.Rating = NewValue;
					// The rating is read back from the track for the log, so the entry shows what
					// iTunes actually stored.
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(63091) + PID + EmbeddedResourceLoader.GetCachedString(62869) + track.Rating);
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("SetRating Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Changes the video kind both in iTunes and in the cache, has iTunes reread the file and
		/// then refreshes playlists and clients. The path is excluded from the folder watch agent
		/// for the duration, and the exclusion is removed on the exception path as well.
		/// </summary>
		public static void SetVideoKind(ulong PID, VideoKinds videoKind)
		{
			if (!IsConnected)
				return;
			CachedFile c = null;
			try
			{
				IITTrack track = FindLibraryTrack(PID);
				// Only file-backed tracks carry a VideoKind; other track kinds are left alone
				// without a log entry.
				if ((track != null) && (track is IITFileOrCDTrack))
				{
					// The cached entry supplies the filename; without it the method stops before
					// anything in iTunes is changed.
					c = ServerState.CachedFiles.GetFileByPersistentId(PID, CachedFileDetailLevel.Identification);
					if (c == null)
					{
						Logger.LogVerbose("Unable to find file with persistent ID " + PID + " in DB.");
						return;
					}
					ServerState.AgentHost.GetAgent<FolderWatchAgent>().AddExcludedPath(c.Filename);
					IITFileOrCDTrack fileTrack = (track as IITFileOrCDTrack);
					// The track is first set to music video and only then to the requested kind,
					// so the final assignment is a change whenever the requested kind is not music
					// video.
					fileTrack.VideoKind = ITVideoKind.ITVideoKindMusicVideo;
					// VideoKinds is cast directly, so its numeric values must match ITVideoKind.
					fileTrack.VideoKind = (ITVideoKind)videoKind;
					c.VideoKind = videoKind;
					// UpdateTrackFromFile makes iTunes reread the file, reapplies the watch folder
					// settings and saves the track to the cache under the manager lock.
					UpdateTrackFromFile(c.PersistentID, new FileInfo(c.Filename));
					ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().UpdateFileInPlaylists(c);
					// The entry is looked up again by path after the reread so the notification
					// carries the refreshed status.
					CachedFile c2 = ServerState.CachedFiles.GetFileByPath(c.Filename, CachedFileDetailLevel.Identification);
					HomeServerService.NotifyTrackAction(Common.Action.Imported, c2, 1, c2.Status);
					ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);
					Logger.LogVerbose("SetFile: " + PID + " to VideoKind " + videoKind);
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("SetFile Exception: " + ex.ToString());
				// c is still null if the failure happened before the cache lookup, in which case
				// no exclusion had been added.
				if (c != null)
					ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);
			}
		}

		/// <summary>
		/// Updates play counter for PID
		/// </summary>
		/// <param name="PID"></param>
		/// <returns>The new play count, 0 on failure.</returns>
		public static int IncrementPlayedCount(ulong PID)
		{
			// Returns 0 when not connected, when the track is missing and on failure; a successful
			// increment returns at least 1.
			if (!IsConnected)
				return 0;

			try
			{
				IITTrack track = FindLibraryTrack(PID);
				if (track != null)
				{
					track.PlayedCount++;
					// The last played date is set to local time together with the count.
					track.PlayedDate = DateTime.Now;
					Logger.LogVerbose("SetPlayCount: " + PID + ", " + track.PlayedCount);
					return track.PlayedCount;
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("SetPlayCount Exception: " + ex.ToString());
			}

			return 0;
		}

		/// <summary>
		/// Merges externally known statistics into the iTunes track. A zero rating or album rating
		/// means leave unchanged, and the play count and last played date are only raised unless
		/// forced is true, which overwrites them. Example: iTunes count 5, ProperPlaycount 3:
		/// unchanged when not forced, set to 3 when forced.
		/// </summary>
		public static void UpdateTrackInfo(CachedFile file, int ProperRating, int ProperAlbumRating, bool AlbumMustContainTitledTracks, int ProperPlaycount, DateTime ProperLastPlayed, bool forced)
		{
			if (!IsConnected)
				return;

			try
			{
				IITTrack track = FindLibraryTrack(file.PersistentID);
				if (track != null)
				{
					if(ProperRating != 0)
						track.Rating = ProperRating;

					if (track is IITFileOrCDTrack)
					{
						IITFileOrCDTrack trackFile = (IITFileOrCDTrack)track;

						// The album rating is skipped entirely when AlbumMustContainTitledTracks
						// is set, whatever its value.
						if ((ProperAlbumRating != 0) && (!AlbumMustContainTitledTracks))
							trackFile.AlbumRating = ProperAlbumRating;
					}

					if ((forced == true) || (ProperPlaycount > track.PlayedCount))
						track.PlayedCount = ProperPlaycount;

					if ((forced == true) || (ProperLastPlayed > track.PlayedDate))
						track.PlayedDate = ProperLastPlayed;
				}
				else
				{
					Logger.LogVerbose("Unable to find PID in iTunes Library: " + file.PersistentID);
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("UpdateTrackStats Exception: " + ex.ToString());
			}			
		}

		/// <summary>
		/// Resets the item counters.
		/// </summary>
		public static void ResetCounters()
		{
			ItemsProcessed = 0;
			ItemsSkipped = 0;
			ItemsFailed = 0;
		}

		/// <summary>
		/// Passes an empty path, which makes ApplyTrackMetadata look up the watch folder by the
		/// track's own location.
		/// </summary>
		public static bool UpdateTrackMetadata(IITFileOrCDTrack track)
		{
			return ApplyTrackMetadata(track, "");
		}

		/// <summary>
		/// Applies the settings of the watch folder of the track (video kind, forced genre) to the track.
		/// </summary>
		/// <param name="track">The track to update.</param>
		/// <param name="path">Path used to find the watch folder; the track's location when empty.</param>
		/// <returns>False when an exception occurred.</returns>
		public static bool ApplyTrackMetadata(IITFileOrCDTrack track, string path)
		{
			// Returns true both after applying settings and when no watch folder matches; only an
			// exception from the outer block yields false, while failures in the video kind or
			// genre steps are logged and still return true.
			try
			{
				VideoKinds videoKind = VideoKinds.None;
				// An empty path selects the track's location; any other path is used only for the
				// folder lookup, while the suffix checks below still use the track's location.
				WatchFolder folder = ServerState.WatchFolders.GetWatchFolder(path == "" ? track.Location : path);

				if (folder == null)
				{
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62527));
					return true;
				}

				// The video kind is only considered when the lowered location ends with one of
				// three resource-defined suffixes.
				if (track.Location.ToLower().EndsWith(EmbeddedResourceLoader.GetCachedString(62364)) ||
					track.Location.ToLower().EndsWith(EmbeddedResourceLoader.GetCachedString(62359)) ||
					track.Location.ToLower().EndsWith(EmbeddedResourceLoader.GetCachedString(12840)))
				{
					if ((folder != null) && (folder.VideoKind != VideoKinds.None))
						videoKind = folder.VideoKind;

					if (videoKind != VideoKinds.None)
					{
						try
						{
							Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62346) + videoKind.ToString() + EmbeddedResourceLoader.GetCachedString(62387) + track.Name + EmbeddedResourceLoader.GetCachedString(2622));

							// A file that is in use is not touched; a manual-action error message
							// is queued instead and the genre step still runs.
							if (ITunesMapper.IsFileInUse(track))
							{
								Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62389) + track.Location);
								ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(62456), EmbeddedResourceLoader.GetCachedString(62436) + track.Location + EmbeddedResourceLoader.GetCachedString(62216), MessageSeverity.Error, MessageType.ManualActionRequired));
							}
							else
							{
								Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62293));
								// The lock serialises this file work with the tagging, artwork and
								// reread code that use the same lock object; Monitor locks are
								// reentrant, so a call from UpdateTrackFromFile that already holds
								// it proceeds.
								lock (typeof(ITunesManager))
								{
									Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62308));
									// Clearing the content ID is skipped when reading the MP4
									// resolution triggered a tagger log; after clearing, iTunes
									// rereads the file.
									if (ServerState.Config.GetBoolParameter(ParameterNames.ClearContentId))
									{
										Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62129));
										MP4Tagger tagger = new MP4Tagger();
										CachedFile file = new CachedFile();
										file.Filename = track.Location;
										tagger.ResetLogTriggered();
										tagger.GetMP4Resolution(file);
										if (tagger.IsLogTriggered())
										{
											Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61976));
										}
										else
										{
											tagger.ClearContentId(track.Location);
											track.UpdateInfoFromFile();
										}
									}

									try
									{
										bool toggleVideoKind = ServerState.Config.GetBoolParameter(ParameterNames.ToggleVideoKind);
										// With ToggleVideoKind on and the track already at the
										// target kind (and not a TV show), the kind is flipped
										// away and then set back below, so the target kind is
										// assigned afresh. Example: target Movie, track Movie: it
										// becomes MusicVideo, then differs from the target and is
										// set to Movie again.
										if (toggleVideoKind && (track.VideoKind != ITVideoKind.ITVideoKindTVShow) && ((int)track.VideoKind == (int)videoKind))
										{
											if (track.VideoKind != ITVideoKind.ITVideoKindMusicVideo)
												track.VideoKind = ITVideoKind.ITVideoKindMusicVideo;
											else
												track.VideoKind = ITVideoKind.ITVideoKindMovie;
										}

										// The casts between VideoKinds and ITVideoKind rely on
										// both enums sharing numeric values.
										if ((int)track.VideoKind != (int)videoKind)
											track.VideoKind = (ITVideoKind)videoKind;
									}
									catch (Exception ex)
									{
										Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(62020) + ex.ToString());
									}
								}
							}
						}
						catch (Exception ex)
						{
							Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61596) + ex.ToString());
						}
					}
				}

				// ForceGenre applies to every track in the folder, not only to the suffix-matched
				// files; the comparison ignores case, and a track without a genre always counts as
				// different.
				if ((folder.ForceGenre != null) && (folder.ForceGenre != ""))
				{
					string genre = track.Genre;
					if ((genre == null) || (genre.ToLower() != folder.ForceGenre.ToLower()))
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61625) + folder.ForceGenre + EmbeddedResourceLoader.GetCachedString(61600) + genre.ToNVLString() + EmbeddedResourceLoader.GetCachedString(61656));
						try
						{
							track.Genre = folder.ForceGenre;
						}
						catch (Exception ex)
						{
							Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61661) + ex.ToString());
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61639) + ex.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// True when iTunes is bound. When not bound while the iTunes agent runs, a reconnect is attempted.
		/// </summary>
		public static bool IsConnected
		{
			get
			{
				// Fast path: with the controller reporting Running and an app reference present,
				// no lock is taken.
				bool connected = (ITunesController.CurrentStatus == ITunesStatus.Running) ? (itunesApp != null) : false;
				if (connected)
					return true;

				// Locks on typeof(ServerState), so reconnects are serialised with other code using
				// that lock object; the recheck inside returns early if another thread set the
				// reference meanwhile.
				lock (typeof(ServerState))
				{
					// This recheck returns true whenever a reference exists, even if the
					// controller status is not Running.
					if (itunesApp != null)
						return true;

					// A reconnect through ConnectToITunes is attempted only while the iTunes agent
					// runs; otherwise the property reports false. Because most public methods
					// start with this property, any of them can trigger a reconnect.
					if (ServerState.AgentHost.GetAgent<ITunesAgent>().Status.State == AgentStatus.AgentStates.Running)
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61471));
						ConnectToITunes();
						if (itunesApp != null)
							return true;
					}
					return false;
				}
			}
		}

		/// <summary>
		/// Checks whether any process with name = iTunes and SessionId = our current SessionId (so in-user), if so kill it.
		/// </summary>
		public static void KillITunesProcesses()
		{
			// The loop body runs once because of the final break. Processes are matched by name,
			// and only those in the same Windows session as this process are killed; a failure on
			// one process is logged and the others are still killed.
			try
			{
				Process[] iTunesProcesses;

				// Only the name is logged; the search below uses the name without extension, as
				// Process.GetProcessesByName expects.
				var pname = "iTunes.exe";
				Logger.LogVerbose(pname);

				while (true)
				{
					iTunesProcesses = Process.GetProcessesByName("iTunes");
					if ((iTunesProcesses == null) || (iTunesProcesses.Length == 0))
						Logger.LogVerbose("No iTunes processes are found...");

					foreach (Process p in iTunesProcesses)
						if (p.SessionId == Process.GetCurrentProcess().SessionId)
						{
							try
							{
								Logger.LogVerbose("Found running iTunes, ID=" + p.Id);
								p.Kill();
								Logger.LogVerbose("killed");
							}
							catch (Exception e)
							{
								Logger.LogVerbose("Exception caught: " + e.ToString());
							}
						}
					break;
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Exception caught: " + ex.ToString());
			}
		}
		#endregion

		#region Private Static Methods

		/// <summary>
		/// Recovers after the iTunes process has gone: it marks the server as restarting, restarts
		/// the iTunes agent in the Windows app or testing mode, drops the COM reference and kills
		/// leftover iTunes processes in this session. Outside the Windows app a started process
		/// watcher then reloads its configuration; inside it, an upgrade that is not an update ends
		/// the whole process.
		/// </summary>
		static void OnITunesTerminated()
		{
			Logger.LogVerbose("iTunes Process disappeared, restarting it in a few seconds...");
			ServerState.IsRestartingITunes = true;

			// The agent restart happens before the stale COM reference is released below.
			if ((ServerState.RunMode == elnoToRunMode.WindowsApp) || (Common.Install.Checks.Mode == Common.Install.Checks.Modes.Testing))
			{
				Logger.LogVerbose("Killing (remaning) iTunes Processes");
				ServerState.AgentHost.StopAgent(ServerState.AgentHost.GetAgent<ITunesAgent>(), true);
				Logger.LogVerbose("Starting iTunesProcessChecker");
				ServerState.AgentHost.ActivateAgent<ITunesAgent>(true);
			}
			// After this, IsConnected no longer sees the old reference and reports false or
			// reconnects.
			ReleaseITunesApp();
			KillITunesProcesses();

			if (ServerState.RunMode != elnoToRunMode.WindowsApp)
			{
				AgentBase watcher = ServerState.AgentHost.GetAgent<ProcessWatcherAgent>();
				if (watcher.Status.State == AgentStatus.AgentStates.Started)
					watcher.ReloadConfig();
			}
			else
			{
				// Environment.Exit ends the process here, so IsRestartingITunes is never reset on
				// this path.
				if (ServerState.IsUpgrading && !ServerState.IsUpdating)
				{
					Logger.LogVerbose("iTunes exited and user manually closed the Windows App, stopping Service...");
					ServerState.AgentHost.DisableAllAgents();
					Logger.LogVerbose("Exiting.");
					Environment.Exit(0);
					return;
				}
			}

			// Cleared only at the end, so code checking the flag sees true throughout the
			// recovery.
			ServerState.IsRestartingITunes = false;
			Logger.LogVerbose("Done.");
		}

		/// <summary>
		/// Timer callback: refreshes the server status from iTunes first and then pushes it to
		/// clients, so clients receive the fresh values.
		/// </summary>
		private static void StatusTimerTick(object state)
		{
			UpdatePlayerStatus();
			HomeServerService.NotifyCurrentStatus();
		}
		#endregion

		#region Public Static Methods

		/// <summary>
		/// Releases the COM reference, clears the shared field and forces a garbage collection.
		/// Release failures are ignored, the field is cleared regardless, and with no app the call
		/// does nothing.
		/// </summary>
		public static void ReleaseITunesApp()
		{
			if (itunesApp != null)
			{
				try
				{
					Marshal.ReleaseComObject(itunesApp);
				}
				catch (Exception)
				{
				}

				itunesApp = null;
				GC.Collect(3, GCCollectionMode.Forced);
			}
		}

		/// <summary>
		/// Asks iTunes to quit without releasing or clearing the reference, which is
		/// ReleaseITunesApp's job; it does not go through IsConnected, so no reconnect is
		/// attempted.
		/// </summary>
		public static void QuitITunes()
		{
			try
			{
				if (itunesApp != null)
					itunesApp.Quit();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(64188) + ex.ToString());
			}
		}

		/// <summary>
		/// Moves a file and updates the stored data and the iTunes location of its track.
		/// </summary>
		/// <param name="sourcePath">Current path of the file.</param>
		/// <param name="destinationPath">New path of the file.</param>
		public static void MoveCachedFile(string sourcePath, string destinationPath)
		{
			// Files unknown to the cache are only moved on disk, and that move sits outside the
			// try, so its exceptions reach the caller.
			if (!IsConnected)
				return;

			CachedFile c = ServerState.CachedFiles.GetFileByPath(sourcePath, CachedFileDetailLevel.Identification);
			if (c == null)
			{
				File.Move(sourcePath, destinationPath);
				return;
			}

			try
			{
				// Order: the artwork key in the cache, then the file on disk, then the track
				// location in iTunes, so iTunes is pointed at the new path only after the file has
				// moved.
				ServerState.CachedFiles.MoveArtworkKey(sourcePath, destinationPath);
				File.Move(sourcePath, destinationPath);
				IITTrack track = FindLibraryTrack(c.PersistentID);
				if ((track != null) && (track is IITFileOrCDTrack))
				{
					IITFileOrCDTrack fileTrack = (IITFileOrCDTrack)track;
					fileTrack.Location = destinationPath;
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(64212) + ex.ToString());
			}
		}

		/// <summary>
		/// Removes the file from the stored data and deletes its track from iTunes when the track refers to that file.
		/// </summary>
		public static void DeleteTrack(CachedFile c)
		{
			if (!IsConnected)
				return;

			// The file is removed from the cache index before iTunes is touched, and the deleted
			// counter and notifications run even when no iTunes track was found.
			try
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(36046) + c.Name + EmbeddedResourceLoader.GetCachedString(64248));
				ServerState.CachedFiles.RemoveFromIndex(c.Filename);
				IITTrack track = FindLibraryTrack(c.PersistentID);
				if (track != null)
				{
					bool deleteTrack = false;
					if (!(track is IITFileOrCDTrack))
					{
						deleteTrack = true;
					}
					else
					{
						IITFileOrCDTrack fileTrack = track as IITFileOrCDTrack;
						// A file track is deleted unless it points at a different, non-empty
						// location, compared without case. Example: c.Filename C:\a.m4v and
						// location c:\A.M4V: deleted; location C:\b.m4v: kept; empty location:
						// deleted.
						if (!((fileTrack.Location != null) && (fileTrack.Location != "") && (fileTrack.Location.ToLower() != c.Filename.ToLower())))
							deleteTrack = true;
					}

					if (deleteTrack)
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(64229));
						track.Delete();
						// Released right after Delete; the track object is not used afterwards.
						ReleaseComObject(track);
					}
					else
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(64055));
					}
				}
				else
				{
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(63876) + c.Filename + EmbeddedResourceLoader.GetCachedString(63954) + c.PersistentID + EmbeddedResourceLoader.GetCachedString(63938));
				}

				ServerState.ServerStatus.TracksTotalDeleted++;
				HomeServerService.NotifyTrackActionWithReason(Common.Action.Deleted, c, ServerState.ServerStatus.TracksTotalDeleted, c.Status, DeleteReason.None);
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(63985) + ex.ToString());
			}
		}

		/// <summary>
		/// Converts a persistent ID into an iTunesLib.IITTrack
		/// </summary>
		/// <param name="PID"></param>
		/// <param name="playlistPID"></param>
		/// <returns>An iTunesLib.IITTrack representing the file with the specified PID. Null when not found in Library</returns>
		public static IITTrack FindTrack(ulong PID, ulong playlistPID)
		{
			// Does not check IsConnected, so no reconnect is attempted; with no app the null
			// reference throws, is logged and the result is null.
			IITPlaylist inThisPlaylist = null;

			try
			{
				// A playlist PID of 0 means the library playlist. The 64-bit persistent ID is
				// passed as the two ints get_ItemByPersistentID takes, high part first.
				if (playlistPID != 0)
					inThisPlaylist = itunesApp.LibrarySource.Playlists.get_ItemByPersistentID((int)playlistPID.HighInt(), (int)playlistPID.LowInt());
				else
					inThisPlaylist = itunesApp.LibraryPlaylist;

				// A track missing from the chosen playlist ends as null for the caller, whether
				// iTunes returns nothing or throws.
				return inThisPlaylist.Tracks.get_ItemByPersistentID((int)PID.HighInt(), (int)PID.LowInt());
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("TrackFromPersistentID Exception: " + ex.ToString());
			}

			return null;
		}

		public static IITTrack FindLibraryTrack(ulong PID)
		{
			// Shorthand for a lookup in the library playlist, used by most track operations here.
			return FindTrack(PID, 0);
		}

		/// <summary>
		/// Plays file
		/// </summary>
		/// <param name="PID"></param>
		/// <returns>True on success. False on failure</returns>
		public static bool PlayTrack(ulong PID, ulong playlistID)
		{
			// A missing track makes Play throw on the null reference, which is logged and returns
			// false. Plugins and clients are notified only after Play succeeds, and the track is
			// released in every case.
			if (!IsConnected)
				return false;

			IITTrack track = null;
			bool returnvalue = false;

			try
			{
				track = FindTrack(PID, playlistID);
				track.Play();
				returnvalue = true;
				ServerState.Plugins.OnPlay(PID);
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("PlayFileWithPID Exception: " + ex.ToString());
			}
			finally
			{
				if (track != null)
					ReleaseComObject(track);
			}

			return returnvalue;
		}

		/// <summary>
		/// Plays/Pauses current song
		/// </summary>
		public static void TogglePlayPause()
		{
			if (!IsConnected)
				return;

			try
			{
				// During rewind or fast-forward PlayPause is issued twice rather than once;
				// clients are notified afterwards in both cases.
				if (itunesApp.PlayerState == ITPlayerState.ITPlayerStateRewind || itunesApp.PlayerState == ITPlayerState.ITPlayerStateFastForward)
				{
					itunesApp.PlayPause();
					itunesApp.PlayPause();
				}
				else
				{
					itunesApp.PlayPause();
				}
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("PlayOrPauseSong Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Forwards song
		/// </summary>
		public static void FastForward()
		{
			if (!IsConnected)
				return;

			try
			{
				itunesApp.FastForward();
				// Sets the reported state directly before notifying; UpdatePlayerStatus overwrites
				// it with the state iTunes reports on its next run.
				ServerState.ServerStatus.iTunesPlayerStatus = iTunesPlayerState.FastForward;
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Forward Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Rewinds song
		/// </summary>
		public static void Rewind()
		{
			if (!IsConnected)
				return;

			try
			{
				itunesApp.Rewind();
				// As in FastForward, the reported state is set here and later replaced by
				// UpdatePlayerStatus.
				ServerState.ServerStatus.iTunesPlayerStatus = iTunesPlayerState.Rewind;
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Rewind Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Skips to next song.
		/// </summary>
		public static void NextTrack()
		{
			if (!IsConnected)
				return;

			try
			{
				itunesApp.NextTrack();
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("NextSong Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Skips to position in current song.
		/// </summary>
		public static void SetPlayerPosition(int playerpos)
		{
			if (!IsConnected)
				return;

			try
			{
				// The position is passed to iTunes unchecked; iTunes measures it in seconds.
				itunesApp.PlayerPosition = playerpos;
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("NextSong Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Skips to previous song.
		/// </summary>
		public static void PreviousTrack()
		{
			if (!IsConnected)
				return;

			try
			{
				itunesApp.PreviousTrack();
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("PreviousSong Exception: " + ex.ToString());
			}
		}
		#endregion

		#region Media-/Tagging-related methods
		/// <summary>
		/// Gets file with specified ID.
		/// </summary>
		/// <param name="PID"></param>
		/// <param name="detailLevel">The level of detail to fetch from the file.</param>
		/// <returns>CachedFile. Null if failed.</returns>
		public static CachedFile GetCachedFile(ulong PID, CachedFileDetailLevel detailLevel)
		{
			// A playlist PID of 0 makes BuildCachedFile search the library only.
			return BuildCachedFile(0, PID, detailLevel);
		}

		/// <summary>
		/// Finds, fetches and returns a CachedFile for the specified PID in the playlistPID playlist.
		/// If not explicitly given, the playlist is set to the iTunes MusicLibrary.
		/// </summary>
		/// <param name="playlistPID">Playlist PID (optional)</param>
		/// <param name="PID"></param>
		/// <param name="detailLevel">The level of detail to fetch from the file.</param>
		/// <returns>CachedFile. Null if failed.</returns>
		public static CachedFile BuildCachedFile(ulong playlistPID, ulong PID, CachedFileDetailLevel detailLevel)
		{
			// Returns null when not connected, when the track is in neither the library nor the
			// given playlist, and on any exception.
			if (!IsConnected)
				return null;

			CachedFile returnFile;
			bool IsPlaylistTrack = false;

			try
			{
				IITTrack LibTrack = FindTrack(PID, 0);

				if ((LibTrack == null) && (playlistPID != 0)) // The first search will either return the MusicLib file, or null if not added there...
				{
					// Only tracks found through the playlist get PlaylistPersistentID set, which
					// lets WriteTrackTags fall back to the same playlist lookup later.
					LibTrack = FindTrack(PID, playlistPID);
					IsPlaylistTrack = true;
				}

				if (LibTrack == null)
					return null;

				returnFile = new CachedFile();
				returnFile.PersistentID = PID;
				if (IsPlaylistTrack)
					returnFile.PlaylistPersistentID = playlistPID;

				ITunesMapper.FetchFieldsForTrack(LibTrack, returnFile, detailLevel);

				// Fetch Status:
				CachedFile c = ServerState.CachedFiles.GetFileByPath(returnFile.Filename, CachedFileDetailLevel.Identification);

				// Status comes from the cache entry with the same filename; without one the new
				// object keeps its default status.
				if (c != null)
					returnFile.Status = c.Status;

				// Fetch LMD:
				var libraryFiles = ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().LibraryFiles;
				// The library agent's last modified date wins only when it is newer. Example:
				// iTunes reports 10:00 and the agent holds 10:05: 10:05 is kept; if the agent
				// holds 09:55, 10:00 stays.
				if ((libraryFiles != null) && libraryFiles.ContainsKey(returnFile.PersistentID))
				{
					if (libraryFiles[returnFile.PersistentID].LastModifiedDate > returnFile.LastModifiedDate)
						returnFile.LastModifiedDate = libraryFiles[returnFile.PersistentID].LastModifiedDate;
				}
				ReleaseComObject(LibTrack);

				return returnFile;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("GetFile Exception: " + ex.ToString());
			}

			return null;
		}

		/// <summary>
		/// Updates rating and video kind of the iTunes track with the values of the CachedFile.
		/// Returns true on success, false on failure.
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public static bool UpdateTrackFromCache(CachedFile c)
		{
			// The rating is written only when it differs; video kind failures are caught
			// separately and logged, so the method still returns true.
			if (!IsConnected)
				return false;

			IITTrack LibTrack = null;

			try
			{
				LibTrack = FindLibraryTrack(c.PersistentID);

				if (LibTrack == null)
				{
					Logger.LogVerbose("Unable to get Track with iTheme PID: " + c.PersistentID);
					return false;
				}

				// Update Rating:
				if ((LibTrack.Rating != c.Rating))
					LibTrack.Rating = c.Rating;

				// Set video kind:
				if (LibTrack is IITFileOrCDTrack)
				{
					try
					{
						(LibTrack as IITFileOrCDTrack).VideoKind = ((ITVideoKind)c.VideoKind);
					}
					catch (Exception)
					{
						Logger.LogVerbose("UpdateFile Exception setting HDVideo flags on file: " + c.Filename + ": ");
					}
				}

				ReleaseComObject(LibTrack);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("UpdateFile Exception: " + ex.ToString());
				return false;
			}
		}

		public static bool PrepareMp4Tagger(string path)
		{
			// Builds the tagger path from path plus a resource suffix under the manager lock and
			// only logs it; nothing is written to disk here. False is returned only if something
			// in the block throws.
			try
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59389) + path + EmbeddedResourceLoader.GetCachedString(2622));

				lock (typeof(ITunesManager))
				{
					MP4Tagger tagger = new MP4Tagger();
					string taggerPath = path + EmbeddedResourceLoader.GetCachedString(59367);
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59165) + taggerPath + EmbeddedResourceLoader.GetCachedString(2622));
				}

				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59193));
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59173) + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Fetches tags from file, and returns a cachedfile with these tags.
		/// </summary>
		/// <param name="c">Cachedfile to identify the file with.</param>
		/// <returns>The same cachedfile, but then updated.</returns>
		public static CachedFile FetchFileTags(CachedFile c)
		{
			// Works on c in place and returns the same object. Only HD is taken from the tagger's
			// result, and only when it is not null; the content rating and the XML extra info come
			// from two freeform MP4 fields and are read even when that fetch returned null.
			MP4Tagger tagger = new MP4Tagger();
			CachedFile returnCF = tagger.FetchTagsFromFile(c);

			if (returnCF != null)
				c.HD = returnCF.HD;

			c.ContentRating = tagger.GetMetadataFreeForm(c, "iThemeContentRatingName");
			CachedFileXml.FillFromXml(ref c, tagger.GetMetadataFreeForm(c, "iThemeExtraInfo"));

			return c;
		}

		/// <summary>
		/// Tags file with medadata provided in cachedfile.
		/// </summary>
		/// <param name="c">Cacheadfile, Filename is used to find the file to write to. Needs 
		/// the following fields filled to be able to tag: Name, Album, Time, Year, Genre, HD, Width, Height, ContentRating</param>
		/// <param name="updateContentInfo"></param>
		/// <param name="artwork"></param>
		/// <param name="updateExtraInfo"></param>
		/// <returns>Result</returns>
		public static TaggingError TagMp4File(CachedFile c, bool updateContentInfo, byte[] artwork, bool updateExtraInfo)
		{
			// The checks run in a fixed order: empty filename, a pending resolution change, a
			// missing file. A read-only file is only logged at first; tagging still proceeds and
			// the result becomes NoEqualAccess at the end.
			Logger.LogVerbose("c.Filename: " + c.Filename + "\r\n");

			MP4Tagger writer;
			bool resolutionchanged = false;
			bool itunesIsUpdated = false;

			if (c.Filename == "")
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59034));
				return TaggingError.FileNotFound;
			}

			// ServerState.IsResolutionChanged is global: once any tagging run sets it below, every
			// later call returns ResolutieChange right here until other code clears it.
			if (ServerState.IsResolutionChanged)
			{
				Logger.LogVerbose("Application busy. Retrying tagging.");
				return TaggingError.ResolutieChange;
			}

			FileInfo fileInfo = new FileInfo(c.Filename);
			if (!fileInfo.Exists)
			{
				Logger.LogVerbose("Unable to tag as " + c.Filename + " does not exist!");
				return TaggingError.FileNotFound;
			}

			if (fileInfo.IsReadOnly)
			{
				Logger.LogVerbose("Unable to tag as " + c.Filename + EmbeddedResourceLoader.GetCachedString(58987));
			}

			c.Artwork = artwork;

			writer = new MP4Tagger();

			Logger.LogVerbose("Assure SubMW Removed?");

			// Everything that rewrites the file or makes iTunes reread it runs under the manager
			// lock; it is reentrant, so the nested locks in UpdateTrackFromFile and
			// ApplyTrackMetadata do not block.
			lock (typeof(ITunesManager))
			{
				Logger.LogVerbose("Reset logtriggers");
				Logger.LogVerbose("MP4Resolution before");

				writer.ResetLogTriggered();
				FileInfoMP4 beforeMP4Resolution = writer.GetMP4Resolution(c);

				// A 0 by 0 resolution is taken as an unreadable file; the method stops before the
				// path is excluded from the folder watch agent, so nothing needs undoing.
				if ((beforeMP4Resolution.Width == 0) && (beforeMP4Resolution.Height == 0))
				{
					Logger.LogVerbose("GetMP4Resolution went wrong before tagging!");
					ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(58749), EmbeddedResourceLoader.GetCachedString(58722) + c.Filename + EmbeddedResourceLoader.GetCachedString(58548), MessageSeverity.Error, MessageType.ManualActionRequired));

					return TaggingError.TaggingFailed;
				}
				ServerState.AgentHost.GetAgent<FolderWatchAgent>().AddExcludedPath(c.Filename);
				// UpdateMP4's result is only logged at the end and does not affect the returned
				// code.
				itunesIsUpdated = writer.UpdateMP4(c, updateContentInfo);

				Logger.LogVerbose("Setting Free Form field: iThemeContentRatingName");
				// A null content rating leaves the field as it is; an empty one is written as an
				// empty string rather than skipped.
				if ((c.ContentRating != null) && (c.ContentRating != ""))
					writer.SetMetadataFreeForm(c.Filename, "iThemeContentRatingName", c.ContentRating);
				else if (c.ContentRating == "") // MUST be set to zero length string, or iTunes goes back to Unrated (MW).
					writer.SetMetadataFreeForm(c.Filename, "iThemeContentRatingName", "");

				if (updateExtraInfo)
				{
					Logger.LogVerbose("Set MetaData Free Form field: iThemeExtraInfo");

					// A failure building or writing the XML is logged and tagging continues.
					try
					{
						string metadata = CachedFileXml.ToXml(c);
						if (metadata != null)
							writer.SetMetadataFreeForm(c.Filename, "iThemeExtraInfo", metadata);
					}
					catch (Exception ex2)
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38993) + ex2.ToString());
					}
					Logger.LogVerbose("...Successful!");
				}

				Logger.LogVerbose("MP4Resolution after");

				FileInfoMP4 afterMP4Resolution = writer.GetMP4Resolution(c);

				// Both width and height must change to count as a resolution change. Example:
				// 1280x720 to 1920x1080 triggers it; 1280x720 to 1280x544 does not, as only the
				// height differs.
				if ((beforeMP4Resolution.Width != afterMP4Resolution.Width) && (beforeMP4Resolution.Height != afterMP4Resolution.Height))
				{
					ServerState.IsResolutionChanged = true;
					resolutionchanged = true;
					Logger.LogVerbose("Resolution Reset Triggered!");
					ServerState.Messages.AddMessage(new Message(EmbeddedResourceLoader.GetCachedString(58149), EmbeddedResourceLoader.GetCachedString(58199) + c.Filename + EmbeddedResourceLoader.GetCachedString(58003), MessageSeverity.Warning, MessageType.ManualActionRequired));
				}

				Logger.LogVerbose("UpdateiTunesFileProperties");

				// The cached values are written to the track before and again after iTunes rereads
				// the file, so c's rating and video kind are applied again after the reread.
				UpdateTrackFromCache(c);
				UpdateTrackFromFile(c.PersistentID, new FileInfo(c.Filename));
				UpdateTrackFromCache(c);
			}

			// Playlist sync, the import notification and the removal of the watch exclusion happen
			// after the lock is released.
			ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().UpdateFileInPlaylists(c);
			CachedFile cf = ServerState.CachedFiles.GetFileByPath(c.Filename, CachedFileDetailLevel.Identification);

			if (cf != null) HomeServerService.NotifyTrackAction(Common.Action.Imported, cf, 1, cf.Status);
			ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);

			Logger.LogVerbose("Properties? " + itunesIsUpdated);

			// Result precedence: read-only beats a resolution change, which beats success;
			// FileInfo keeps the attributes it read before tagging, as it does not refresh them by
			// itself.
			if (fileInfo.IsReadOnly)
			{
				Logger.LogVerbose("Tagging done!");
				return TaggingError.NoEqualAccess;
			}

			if (resolutionchanged)
				return TaggingError.ResolutieChange;

			return TaggingError.Success;
		}

		/// <summary>
		/// Turns byte-based metadata into a string.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public static string RoundTripUtf8(string input)
		{
			// Each char is cut to its low byte and the bytes are decoded as UTF-8, turning UTF-8
			// bytes that were read as one char per byte back into text. Example: the chars U+00C3
			// U+00A9 become bytes C3 A9, which decode to é. Chars above U+00FF lose their high
			// byte.
			List<byte> rawdata = new List<byte>(input.Length);
			foreach (char c in input)
			{
				rawdata.Add((byte)c);
			}

			return UTF8Encoding.UTF8.GetString(rawdata.ToArray());
		}

		public static byte[] GetUtf8Bytes(string input)
		{
			return Encoding.UTF8.GetBytes(input);
		}

		/// <summary>
		/// Writes the metadata provided in cachedfile to the iTunes track.
		/// </summary>
		/// <param name="c">Cacheadfile, Persistent ID is used to find the track to write to.</param>
		/// <param name="updateTags">Whether the artwork is set as well.</param>
		/// <param name="artwork"></param>
		/// <returns>Result</returns>
		public static TaggingError WriteTrackTags(CachedFile c, bool updateTags, byte[] artwork)
		{
			// Not connected maps to ErrorCheckingATL, distinct from the FileNotFound returned for
			// a missing track.
			if (!IsConnected)
				return TaggingError.ErrorCheckingATL;

			IITTrack LibTrack = null;

			try
			{
				LibTrack = FindLibraryTrack(c.PersistentID);

				// Falls back to the playlist only when the file is not in the library and c names
				// a playlist.
				if ((LibTrack == null) && (c.PlaylistPersistentID != 0))
					LibTrack = FindTrack(c.PersistentID, c.PlaylistPersistentID);

				if (LibTrack == null)
				{
					Logger.LogVerbose("Unable to get Track with iTheme PID: " + c.PersistentID);
					return TaggingError.FileNotFound;
				}

				// The path stays excluded from the folder watch agent while iTunes writes the
				// fields, and each exit below, including both catch blocks, removes the exclusion
				// again.
				ServerState.AgentHost.GetAgent<FolderWatchAgent>().AddExcludedPath(c.Filename);

				// A file that does not exist on disk skips the read-only check and the write goes
				// ahead.
				if (File.Exists(c.Filename))
				{
					FileInfo fi = new FileInfo(c.Filename);
					if (fi.IsReadOnly)
					{
						Logger.LogVerbose("We want to update this track, but the file is readonly: " + c.Filename);
						ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);
						return TaggingError.NoEqualAccess;
					}
				}

				// Set properties of track.
				ITunesMapper.SetFieldsForTrack(LibTrack, c);

				// Artwork is only written when updateTags is set; SetTrackArtwork looks the track
				// up again in the library by persistent ID.
				if (updateTags)
					SetTrackArtwork(c.PersistentID, artwork);

				if (LibTrack is IITFileOrCDTrack)
				{
					IITFileOrCDTrack fileTrack = LibTrack as IITFileOrCDTrack;
					// The cache is refreshed from the track after its fields were set.
					ServerState.CachedFiles.SaveTrack(fileTrack);
				}

				ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().UpdateFileInPlaylists(c);
				ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);

				ReleaseComObject(LibTrack);

				return TaggingError.Success;
			}
			catch (COMException ce)
			{
				Logger.LogVerbose("TagFileOnPID COM Exception: " + (uint)ce.ErrorCode + ": " + ce.ToString());
				ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);
				// This one COM error code is reported as NoEqualAccess, the same result as a
				// read-only file; any other COM error becomes PropertiesExceptionOccured.
				if (ce.ErrorCode == -1610350077)
				{
					return TaggingError.NoEqualAccess; 
				}
				return TaggingError.PropertiesExceptionOccured;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("TagFileOnPID Exception: " + ex.ToString());
				ServerState.AgentHost.GetAgent<FolderWatchAgent>().RemoveExcludedPath(c.Filename);
				return TaggingError.UnknownError;
			}
		}

		public static void StopPlayback()
		{
			if (!IsConnected)
				return;

			try
			{
				// Only PlayPause is used, so a playing track is toggled rather than stopped;
				// plugins get OnStop even when the player was already stopped.
				if (itunesApp.PlayerState != ITPlayerState.ITPlayerStateStopped)
					itunesApp.PlayPause();
				ServerState.Plugins.OnStop();
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(57370) + ex.ToString());
			}
		}

		public static void Pause()
		{
			if (!IsConnected)
				return;

			try
			{
				// Unlike StopPlayback, plugins are not told about a pause.
				itunesApp.Pause();
				HomeServerService.NotifyCurrentStatus();
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(57350) + ex.ToString());
			}
		}

		/// <summary>
		/// Stores the number of connected iPods in the server status.
		/// </summary>
		public static void CountIPodSources()
		{
			if (!IsConnected)
				return;

			try
			{
				// Counts sources that implement IITIPodSource; on failure the previous count in
				// the server status is kept.
				int count = 0;
				foreach (IITSource source in itunesApp.Sources)
				{
					if (source is IITIPodSource)
						count++;
				}
				ServerState.ServerStatus.iPodSourcesConnected = count;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(57377) + ex.ToString());
			}
		}

		/// <summary>
		/// Copies the player state and the current track of iTunes into the server status.
		/// </summary>
		public static void UpdatePlayerStatus()
		{
			// The same check as IsConnected's fast path, but it never reconnects, so a timer tick
			// with iTunes gone just returns.
			bool connected = (ITunesController.CurrentStatus == ITunesStatus.Running) ? (itunesApp != null) : false;
			if (!connected)
				return;

			try
			{
				// The cast assumes iTunesPlayerState shares ITPlayerState's numeric values.
				// CurrentTrack is fetched again for each field; null means nothing is loaded and
				// the fields get 0 or empty strings.
				ServerState.ServerStatus.iTunesPlayerStatus = (iTunesPlayerState)itunesApp.PlayerState;
				ServerState.ServerStatus.PlayerPosition = (itunesApp.CurrentTrack != null) ? itunesApp.PlayerPosition : 0;
				ServerState.ServerStatus.iTunesNowPlaying = (itunesApp.CurrentTrack != null) ? itunesApp.CurrentTrack.Name : "";
				ServerState.ServerStatus.iTunesNowPlayingArtist = (itunesApp.CurrentTrack != null) ? itunesApp.CurrentTrack.Artist : "";
				ServerState.ServerStatus.iTunesNowPlayingPersistentID = (itunesApp.CurrentTrack != null) ? ITunesMapper.GetPersistentId(itunesApp, itunesApp.CurrentTrack) : 0UL;
				ServerState.ServerStatus.CurrentTrackDuration = (itunesApp.CurrentTrack != null) ? itunesApp.CurrentTrack.Duration : 0;

				// statusUpdateCount starts at 0, so iPods are counted on the first call and then
				// on every twentieth: calls 1, 21, 41 and so on. The reset to 0 followed by the
				// increment keeps the counter between 1 and 20.
				if (statusUpdateCount % 20 == 0)
				{
					CountIPodSources();
					statusUpdateCount = 0;
				}
				statusUpdateCount++;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(57377) + ex.ToString());
			}
		}

		/// <summary>
		/// Lets iTunes reread the file of the track and updates the stored data.
		/// </summary>
		/// <param name="PID">Persistent ID of the track.</param>
		/// <param name="fileInfo">The file of the track.</param>
		/// <returns>True when the track was updated.</returns>
		public static bool UpdateTrackFromFile(ulong PID, FileInfo fileInfo)
		{
			// Does not check IsConnected; with no app FindLibraryTrack returns null and the method
			// returns false. fileInfo only supplies the path for the cache; the track itself is
			// found by PID.
			IITTrack track = FindLibraryTrack(PID);
			if (track == null)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61293));
				return false;
			}

			if (track is IITFileOrCDTrack)
			{
				IITFileOrCDTrack fileTrack = (IITFileOrCDTrack)track;
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(57458));
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61427));
				// Under the manager lock: iTunes rereads the file, the watch folder settings are
				// applied again, then the cache adds the file and saves the track, so the saved
				// state includes the folder's video kind and genre.
				lock (typeof(ITunesManager))
				{
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61186));
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61279));
					fileTrack.UpdateInfoFromFile();
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61253));
					UpdateTrackMetadata(fileTrack);
					ServerState.CachedFiles.AddFile(fileInfo.FullName);
					ServerState.CachedFiles.SaveTrack(fileTrack);
				}
				return true;
			}

			// Non-file tracks, such as URL tracks, have no file to reread and return false.
			return false;
		}

		/// <summary>
		/// Rates track with PID. 
		/// </summary>
		#endregion

		#region Podcasts

		public static void UpdatePodcastFeeds()
		{
			// Failures are only logged; the caller gets no result either way.
			if (!IsConnected)
				return;
			Logger.LogVerbose("execute UpdateAllPodcastFeeds");
			try
			{
				itunesApp.UpdatePodcastFeeds();
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61094));
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38993) + ex.ToString());
			}
		}

		public static void OpenUrl()
		{
			// The URL comes from resources and is read before the connection check.
			string url = EmbeddedResourceLoader.GetCachedString(61151);

			if (!IsConnected)
				return;
			Logger.LogVerbose("execute UpdateAndDownloadAllPodcasts");
			try
			{
				itunesApp.OpenURL(url);
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61094));
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38993) + ex.ToString());
			}
		}
		#endregion

		#region Device Management
		public static void EjectIPods()
		{
			if (!IsConnected)
				return;

			IITSource lt;
			IITIPodSource lp;
			Logger.LogVerbose("execute EjectAllConnectedPods");
			try
			{
				// One try covers the whole loop, so a failure ejecting one iPod stops the
				// remaining ones.
				foreach (IITSource p in itunesApp.Sources)
				{
					lt = p;
					if (lt is IITIPodSource)
					{
						lp = lt as IITIPodSource;
						Logger.LogVerbose("Ejecting " + lp.Name + " V" + lp.SoftwareVersion);
						lp.EjectIPod();
						Logger.LogVerbose("...Successful!");
					}
				}
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61094));
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38993) + ex.ToString());
			}
		}
		#endregion

		#region ULONG<-->IITObject converters
		public static ulong GetPersistentId(IITTrack track)
		{
			// Returns 0 when not connected; SetTrackArtwork and GetTrackArtwork treat a PID of 0
			// as no track.
			if (!IsConnected)
				return 0UL;

			return ITunesMapper.GetPersistentId(itunesApp, track);
		}

		public static ulong GetPersistentIdFromObject<T>(T o)
		{
			if (!IsConnected)
				return 0UL;

			// Generic counterpart for playlists and other iTunes objects, with the same 0 result
			// when not connected.
			return ITunesMapper.GetPersistentId(itunesApp, o);
		}
		#endregion

		#region Device Management
		public static void UpdateIPods()
		{
			if (!IsConnected)
				return;

			IITSource lt;
			IITIPodSource lp;
			Logger.LogVerbose("execute UpdateAllConnectedPods");
			try
			{
				// As in EjectIPods, one failure stops the update of the remaining iPods.
				foreach (IITSource p in itunesApp.Sources)
				{
					lt = p;
					if (lt is IITIPodSource)
					{
						lp = lt as IITIPodSource;
						Logger.LogVerbose("Updating " + lp.Name + " V" + lp.SoftwareVersion);
						lp.UpdateIPod();
						Logger.LogVerbose("...Successful!");
					}
				}
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(61094));
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38993) + ex.ToString());
			}
		}
		#endregion

		#region playlist Management
		public static int CountPlaylistTracks(int playlistID)
		{
			if (!IsConnected)
				return 0;

			// Matches by the numeric playlistID, not the persistent ID, by scanning all library
			// playlists. A missing playlist, no connection and a failure all return 0, as does an
			// empty playlist.
			try
			{
				IITSource source = itunesApp.LibrarySource;
				foreach (IITPlaylist playlist in source.Playlists)
				{
					if (playlist.playlistID == playlistID)
						return playlist.Tracks.Count;
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60816) + ex.ToString());
			}

			return 0;
		}

		/// <summary>
		/// Creates a playlist in iTunes and registers it.
		/// </summary>
		/// <returns>The ID of the new playlist, -1 on failure.</returns>
		public static int CreatePlaylist(string name)
		{
			if (!IsConnected)
				return -1;

			try
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60832) + name + EmbeddedResourceLoader.GetCachedString(2622));
				// The new playlist is registered with the library agent right after creation; -1
				// signals failure.
				IITPlaylist playlist = itunesApp.CreatePlaylist(name);
				ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().AddPlaylistFromITunes(playlist);
				Logger.LogVerbose("...Successful!");
				return playlist.playlistID;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60885) + ex.ToString());
				return -1;
			}
		}

		/// <summary>
		/// Replaces the temporary playlist by a new one that holds the given tracks.
		/// </summary>
		/// <param name="PIDs">Persistent IDs of the tracks to add.</param>
		/// <returns>The new playlist, null on failure.</returns>
		public static IITPlaylist CreatePlaylistWithTracks(ulong[] PIDs)
		{
			if (!IsConnected)
				return null;

			try
			{
				string playlistName = "Tempo Playlist";
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60676) + playlistName + EmbeddedResourceLoader.GetCachedString(2622));
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60794));
				// Forced deletion removes every playlist named Tempo Playlist, even the one
				// playing, so only the new one exists under that name.
				DeleteNamedPlaylists(true);
				IITPlaylist playlist = itunesApp.CreatePlaylist(playlistName);
				// The persistent ID is only used in the log lines.
				ulong playlistPID = ITunesMapper.GetPersistentId(itunesApp, playlist);
				ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().AddPlaylistFromITunes(playlist);
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60631) + playlistPID + EmbeddedResourceLoader.GetCachedString(40966) + playlist.playlistID);
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60438) + playlistPID + EmbeddedResourceLoader.GetCachedString(40966) + playlist.playlistID);

				// AddTrackToPlaylist scans all library playlists again for each PID, and its false
				// results are ignored, so tracks that cannot be added are simply missing from the
				// playlist.
				foreach (ulong pid in PIDs)
					AddTrackToPlaylist(playlist.playlistID, pid);

				return playlist;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60502) + ex.ToString());
				return null;
			}
		}

		public static void RemoveTemporaryPlaylists()
		{
			// Not forced, so a temporary playlist that is currently playing is kept.
			DeleteNamedPlaylists(false);
		}

		public static void DeleteNamedPlaylists(bool forced)
		{
			if (!IsConnected)
				return;

			List<IITPlaylist> tbRemovedList = new List<IITPlaylist>();
			IITPlaylist r;
			// Matching playlists are collected during enumeration and deleted afterwards, so the
			// collection is not changed while it is being enumerated.
			IEnumerator it = itunesApp.LibrarySource.Playlists.GetEnumerator();
			try
			{
				while (it.MoveNext())
				{
					r = (IITPlaylist)it.Current;
					if (r.Name == "Tempo Playlist")
					{
						// Non-forced runs keep the playlist whose ID matches the current playlist;
						// with no current playlist every match is deleted.
						if ((forced || (itunesApp.CurrentPlaylist == null) || (r.playlistID != itunesApp.CurrentPlaylist.playlistID)))
							tbRemovedList.Add(r);
					}
				}
			}
			finally
			{
				IDisposable disposable;
				if ((disposable = it as IDisposable) != null)
					disposable.Dispose();
			}

			foreach (IITPlaylist pl in tbRemovedList)
			{
				Logger.LogVerbose("Scheduled playlist for removal, ID: " + pl.playlistID);
				// Each deletion has its own try, so one failure does not stop the others.
				try
				{
					pl.Delete();
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Exception caught: " + e.ToString());
				}
			}
		}
		#endregion

		#region iTunes API Methods

		public static void ReleaseComObject(object obj)
		{
			try
			{
				// Non-COM objects are ignored. Setting obj to null affects only this parameter;
				// callers still hold their reference, which must not be used after the release.
				if (Marshal.IsComObject(obj))
					Marshal.ReleaseComObject(obj);
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("ReleaseCOMObject Exception: " + ex.ToString());
			}

			obj = null;
		}

		/// <summary>
		/// Sets the artwork of the track with PID. 
		/// </summary>
		/// <param name="PID">ID of track requested. </param>
		/// <param name="artwork">Image bytes, null removes the artwork.</param>
		/// <returns>true on success</returns>
		public static bool SetTrackArtwork(ulong PID, byte[] artwork)
		{
			// A PID of 0 is rejected before any COM call.
			if (PID == 0)
				return false;

			if (!IsConnected)
				return false;

			IITTrack LibTrack;

			try
			{
				LibTrack = FindLibraryTrack(PID);

				if (LibTrack == null)
					return false;

				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(60199));
				// The artwork write and the cache save run under the manager lock shared with
				// tagging and file rereads.
				lock (typeof(ITunesManager))
				{
					Logger.LogVerbose("Setting Artwork...");
					// null deletes the artwork; otherwise the bytes are converted to an image
					// first.
					if(artwork == null)
						ITunesMapper.SetArtwork(LibTrack, null); // Delete artwork
					else
						ITunesMapper.SetArtwork(LibTrack, artwork.ToImage());

					if (LibTrack is IITFileOrCDTrack)
					{
						Logger.LogVerbose("Updating c...");
						IITFileOrCDTrack updateTrack = LibTrack as IITFileOrCDTrack;
						ServerState.CachedFiles.SaveTrack(updateTrack);
					}
				}
				// The library agent is told about the change after the lock is released.
				ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().TouchFile(PID);

				ReleaseComObject(LibTrack);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("UpdateArtworkWithDataOnPID Exception: " + ex.ToString());
			}

			return false;
		}

		/// <summary>
		/// Obtains artwork of track with PID. Returns null on failure.
		/// </summary>
		/// <param name="PID">ID of track requested. </param>
		/// <param name="GetThumbnail">Whether the thumbnail is returned instead of the full artwork.</param>
		/// <returns>Artwork if success, null on error</returns>
		public static byte[] GetTrackArtwork(ulong PID, bool GetThumbnail)
		{
			if (PID == 0)
				return null;

			if (!IsConnected)
				return null;

			IITTrack LibTrack;
			CachedFile cF;
			try
			{
				LibTrack = FindLibraryTrack(PID);

				if (LibTrack == null)
					return null;

				cF = new CachedFile();
				// Both the full artwork and the thumbnail are fetched in one call, and
				// GetThumbnail only picks which to return; the track is released before returning.
				ITunesMapper.FetchFieldsForTrack(LibTrack, cF, CachedFileDetailLevel.Artwork | CachedFileDetailLevel.ArtworkThumbnail);
				ReleaseComObject(LibTrack);

				if (GetThumbnail) return cF.ArtworkThumbnail;
				return cF.Artwork;
			}
			catch (Exception)
			{
				Logger.LogVerbose("Unable to get artwork for: " + PID);
				return null;
			}
		}

		/// <summary>
		/// Downloads the podcast episode of the CachedFile.
		/// </summary>
		/// <param name="c">CachedFile (with Application-ID)</param>
		/// <returns>Success</returns>
		public static bool DownloadPodcastEpisode(CachedFile c)
		{
			if (!IsConnected)
				return false;

			IITObject Track;

			try
			{
				Logger.LogVerbose("GetITObjectByIDPersistentId: ");

				// The track is addressed by the library source ID plus the playlist, object and
				// database IDs stored in c, not by persistent ID. Only URL tracks can download an
				// episode; any other object returns false.
				Track = itunesApp.GetITObjectByID(itunesApp.LibrarySource.sourceID, c.PlaylistID, (int)c.ObjectID, (int)c.DatabaseID);

				if (Track is IITURLTrack)
				{
					IITURLTrack t = Track as IITURLTrack;
					Logger.LogVerbose("Requested to download podcast episode...");
					t.DownloadPodcastEpisode();
					Logger.LogVerbose("...Successful!");
					return true;
				}

				return false;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Download Exception: " + ex.ToString());
				return false;
			}
		}

		public static bool SubscribeToPodcast(string Feed)
		{
			if (!IsConnected)
				return false;

			try
			{
				// The do-while(false) body runs exactly once; a failure from iTunes is logged and
				// returns false.
				do
				{
					string url = Feed;

					Logger.LogVerbose("Subscribing to the Feed over here: " + url + "");
					itunesApp.SubscribeToPodcast(url);
					Logger.LogVerbose("...Successful!");
					break;
				} while (false);

				return true;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Unable to subscribe to Podcast Feed " + Feed + " with exception: " + ex.ToString());
				return false;
			}
		}

		public static ulong ConvertTrack(ulong PID, string encoderName)
		{
			if (!IsConnected)
				return 0UL;

			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59701) + PID);

			string currentEncoderName;
			// An empty encoderName selects the encoder named AAC Encoder; any other name must
			// match an iTunes encoder name.
			if (encoderName == "")
				currentEncoderName = "AAC Encoder";
			else
				currentEncoderName = encoderName;

			// The current encoder is saved before the try and restored in the finally block on
			// each exit, including the early returns.
			IITEncoder previousEncoder = itunesApp.CurrentEncoder;
			try
			{
				IITEncoder chosenEncoder = ITunesApp.Encoders.get_ItemByName(currentEncoderName);
				Logger.LogVerbose("Setting currentEncoder to: " + currentEncoderName + "...");
				itunesApp.CurrentEncoder = chosenEncoder;
				IITTrack track = FindLibraryTrack(PID);
				// A missing track returns 0 once the finally block has restored the encoder.
				if (track == null) return 0;

				if (track is IITFileOrCDTrack)
				{
					IITFileOrCDTrack fileTrack = track as IITFileOrCDTrack;

					Logger.LogVerbose("Starting Conversion by API call for file at location: " + fileTrack.Location);
					// ConvertFile2 starts the conversion and returns a status object; the loop
					// polls it every 250 ms until it is no longer in progress.
					IITConvertOperationStatus Status = itunesApp.ConvertFile2(fileTrack.Location);
					bool convertingInProgress = true;
					while (convertingInProgress)
					{
						convertingInProgress = true;
						try
						{
							if (Status.InProgress != true)
							{
								// A finished conversion without tracks returns 0.
								if (Status.Tracks == null)
								{
									return 0UL;
								}

								Logger.LogVerbose("Converting progress is done, notifying...");
								// Tracks is 1-based. Only the first file-kind result is used: its
								// name gets a suffix, its comment a fixed text, and its persistent
								// ID is returned.
								for (int i=1; i<=Status.Tracks.Count; i++)
								{
									if (Status.Tracks[i].Kind == ITTrackKind.ITTrackKindFile)
									{
										try
										{
											IITFileOrCDTrack t = ((IITFileOrCDTrack)Status.Tracks[i]);
											t.Name += " (320kbps AAC)";
											t.Comment = "deiBlaDiebla786";
											ulong retPID = ITunesMapper.GetPersistentId(itunesApp, t);
											Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(59643) + retPID);
											return retPID;
										}
										catch (Exception logEx2)
										{
											Logger.LogVerbose("Conversion done: " + logEx2.ToString());
										}
									}
								}
								// No usable file track among the results ends the loop and the
								// method returns 0.
								convertingInProgress = false;
							}
							else
							{
								convertingInProgress = true;
							}

							if (convertingInProgress)
								Thread.Sleep(250);
						}
						catch (COMException cex)
						{

							// When the COM exception text contains that code, iTunes is recovered
							// through ComRecovery, the method waits 2 s and keeps polling the same
							// status object; any other COM error ends the loop.
							if (cex.ToString().Contains("0x8004020C"))
							{
								Logger.LogVerbose("Conversion stuck:\r\nRestarting iTunes.");
								ComRecovery.Recover(true);
								Thread.Sleep(2000);

								convertingInProgress = true;
							}
							else
							{
								convertingInProgress = false;
								Logger.LogVerbose("\r\nConvert Exception: " + cex.ToString());
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Conversion Exception: " + ex.ToString());
			}
			finally
			{
				if (previousEncoder != null)
					itunesApp.CurrentEncoder = previousEncoder;
			}

			return 0UL;
		}

		public static bool AddUrlToPlaylist(ulong playlistPID, string url)
		{
			// The playlist comes from the library agent by persistent ID; only user playlists
			// accept URLs, anything else returns false. Unlike AddTrackToPlaylist, the added track
			// is not recorded in the library agent.
			if (!IsConnected)
				return false;

			IITPlaylist p = null;
			IITUserPlaylist t = null;

			try
			{
				Logger.LogVerbose("Adding URL: " + url + " to playlist with PID: " + playlistPID + "...");
				p = ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().GetITunesPlaylist(playlistPID);
				if (p == null)
				{
					Logger.LogVerbose("Unable to find playlist.");
				}
				else
				{
					if (p is IITUserPlaylist)
					{
						t = p as IITUserPlaylist;
						try
						{
							IITURLTrack track = t.AddURL(url);
							return true;
						}
						catch (Exception ex)
						{
							Logger.LogVerbose("Adding exception: " + ex.ToString());
							return false;
						}
						finally
						{
							// Releases the playlist after both success and failure of the add;
							// playlists that are not user playlists are not released here.
							ReleaseComObject(p);
						}
					}

					Logger.LogVerbose("We got a brain-dead scenario here...");
					return false;
				}

				Logger.LogVerbose("Danger Will Robinson: destPlaylistFound still false!!!");
				return false;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Could not find the given playlist, " + ex.ToString());
				return false;
			}
		}

		public static bool AddTrackToPlaylist(int playlistid, ulong pid)
		{
			if (!IsConnected)
				return false;

			IITSource source;
			IITPlaylist t;
			IITTrack trackToAdd, trackAdded;
			IITUserPlaylist UserPlaylist;
			int addedSourceId, addedTrackId;
			int addedPlaylistId, addedDatabaseId;

			try
			{
				// Finds the playlist by numeric playlistID, scanning all library playlists and
				// releasing each non-matching one. Returns true once the playlist is found, even
				// if the track was not in the library; false when the playlist is missing or not a
				// user playlist.
				Logger.LogVerbose("Adding track with PID: " + pid + " to playlist with id: " + playlistid + "...\r\n");
				source = itunesApp.LibrarySource;
				IEnumerator enumerator = source.Playlists.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						t = (IITPlaylist)enumerator.Current;
						if (t.playlistID == playlistid)
						{
							if (!(t is IITUserPlaylist))
							{
								Logger.LogVerbose("We got a brain-dead scenario here...");
								return false;
							}

							trackToAdd = FindLibraryTrack(pid);
							UserPlaylist = t as IITUserPlaylist;

							if ((trackToAdd != null) && (UserPlaylist != null))
							{
								// AddTrack takes the track by reference as an object, hence the
								// separate object variable.
								object trackObject = trackToAdd;
								trackAdded = UserPlaylist.AddTrack(ref trackObject);
								// Only the source ID from these IDs is used; together with the
								// playlist's persistent ID and the new play order index it lets
								// the library agent copy its cached entry for pid into that
								// playlist.
								trackAdded.GetITObjectIDs(out addedSourceId, out addedPlaylistId, out addedTrackId, out addedDatabaseId);
								ulong newPID = ITunesMapper.GetPersistentId(ITunesApp, UserPlaylist);
								ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().CopyFileToPlaylist(pid, addedSourceId, trackAdded.PlayOrderIndex, newPID);

								ReleaseComObject(trackToAdd);
							}
							else
							{
								Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(71439) + pid);
							}
							return true;
						}

						ReleaseComObject(t);
					}
				}
				finally
				{
					IDisposable disposable;
					if ((disposable = enumerator as IDisposable) != null)
					{
						disposable.Dispose();
					}
				}
				Logger.LogVerbose("Danger Will Robinson: destPlaylistFound still false!!!");

				return false;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Could not find the given playlist, " + ex.ToString());
				return false;
			}
		}

		public static bool RemoveTrackFromPlaylist(ulong playlistPID, ulong pid)
		{
			if (!IsConnected)
				return false;

			IITSource source;
			IITPlaylist t;

			try
			{
				Logger.LogVerbose("Removing track: " + pid + " from playlist with id: " + playlistPID + "...\r\n");

				source = itunesApp.LibrarySource;

				// The playlist is found by persistent ID and the track is deleted from that
				// playlist's track list; a track not found there is not an error.
				t = itunesApp.LibrarySource.Playlists.get_ItemByPersistentID((int)playlistPID.HighInt(), (int)playlistPID.LowInt());

				if (t != null)
				{
					IITTrack trackToRemove = t.Tracks.get_ItemByPersistentID((int)pid.HighInt(), (int)pid.LowInt());
					if (trackToRemove != null)
						trackToRemove.Delete();

					ulong parentPlaylistId = playlistPID;
					// For the library playlist, 0 is passed to the library agent as the parent
					// instead of its PID.
					if (t.playlistID == itunesApp.LibraryPlaylist.playlistID)
					{
						Logger.LogVerbose("We don't want to delete something from MediaLibrary, that would be silly.");
						parentPlaylistId = 0;
					}
					ServerState.AgentHost.GetAgent<ITunesLibraryAgent>().RemoveFileFromPlaylists(pid, parentPlaylistId, true);

					// Returns true whenever the playlist exists, whether or not a track was
					// deleted.
					return true;
				}
				Logger.LogVerbose("Dunno what is going on dude, destPlaylistFound still false!!!");

				return false;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("Could not find the given playlist, " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Retrieves the tracks in playlist with ID 'playlistID'. If 'maximumResults' is -1, all tracks will be returned
		/// </summary>
		/// <param name="playlistID">PlaylistID to retrieve tracks from</param> 
		/// <param name="startResultSet">Position of the first track (1-based)</param> 
		/// <param name="maximumResults">Position of the last track</param> 
		/// <returns>The tracks, null if the playlist was not found or on failure.</returns>
		public static List<CachedFile> ListPlaylistTracks(int playlistID, int startResultSet, int maximumResults)
		{
			// Positions are 1-based and inclusive, unlike SearchFiles, and maximumResults is
			// clamped to the playlist size. Example: 50 tracks, start 11, maximum 20: tracks 11 to
			// 20; maximum 100: tracks 11 to 50; maximum -1: all 50 whatever the start.
			if (!IsConnected)
				return null;

			IITSource source;
			List<CachedFile> cfList;
			try
			{
				source = itunesApp.LibrarySource;
				cfList = new List<CachedFile>();
				IEnumerator enumer = source.Playlists.GetEnumerator();
				try
				{
					IITPlaylist playlist;
					while (enumer.MoveNext())
					{
						playlist = (IITPlaylist)enumer.Current;
						if (playlist.playlistID == playlistID)
						{
							// add 'em all 
							if (maximumResults == -1)
							{
								maximumResults = playlist.Tracks.Count;
								startResultSet = 1;
							}

							// Fix the max limit if needed
							if (maximumResults > playlist.Tracks.Count) maximumResults = playlist.Tracks.Count;

							for (int i = startResultSet; i <= maximumResults; i++)
							{
								{
									// Obtain file details
									IITTrack track = playlist.Tracks[i];

									// A null track still adds an empty CachedFile, so the list
									// length matches the requested range.
									CachedFile c = new CachedFile();
									if (track != null)
									{
										ulong trackPid = ITunesMapper.GetPersistentId(itunesApp, track);
										c.PersistentID = trackPid;

										if (track is IITFileOrCDTrack)
										{
											IITFileOrCDTrack fileTrack = track as IITFileOrCDTrack;

											// File tracks get Identification fields; other kinds
											// get only their name and persistent ID.
											ITunesMapper.FetchFieldsForTrack(fileTrack, c, CachedFileDetailLevel.Identification);
										}
										else
										{
											c.Name = track.Name;
										}
									}

									cfList.Add(c);
								}
							}
							return cfList;
						}
					}
				}
				finally
				{
					IDisposable disposable;
					if ((disposable = enumer as IDisposable) != null)
						disposable.Dispose();
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("GetTracksFromPlaylist Exception: " + ex.ToString());
				return null;
			}

			// Reached when no playlist has that ID: null, the same as on failure.
			return null;
		}

		/// <summary>
		/// Removes an existing test track from the library, or adds and removes one when none exists.
		/// </summary>
		public static void EnsureTestTrack()
		{
			if (!IsConnected)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(71397));
				return;
			}
			Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(71207));

			try
			{
				// The track name is built from resource strings around the configured server name,
				// and the URL from a resource prefix plus that name.
				string trackName = EmbeddedResourceLoader.GetCachedString(71233) + ServerState.Config.GetParameter(ParameterNames.ServerName) + EmbeddedResourceLoader.GetCachedString(71236);
				string trackUrl = EmbeddedResourceLoader.GetCachedString(71295) + trackName;
				IITTrackCollection found = itunesApp.LibraryPlaylist.Search(trackName, ITPlaylistSearchField.ITPlaylistSearchFieldAll);
				// With no match, a URL track is added and deleted straight away; with matches,
				// only the first one is deleted, and a failure there is logged separately from the
				// outer handler.
				if ((found == null) || (found.Count == 0))
				{
					IITTrack track = itunesApp.LibraryPlaylist.AddURL(trackUrl);
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(71277) + track.trackID + EmbeddedResourceLoader.GetCachedString(71097) + trackUrl);
					track.Delete();
					Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(71095));
				}
				else
				{
					try
					{
						found[1].Delete();
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(71110));
					}
					catch (Exception)
					{
						Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(70919));
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(38993) + ex.ToString());
			}
		}
		#endregion
	}
}
