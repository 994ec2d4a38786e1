// Stand-in for Apple's iTunes COM library (iTunesLib): the application object (iTunesAppClass, created with new as
// the COM class is). All application objects share the running library (Library.cs), as all COM clients share the
// one running iTunes. Where the library lives is a setting: LibraryFolder.

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace iTunesLib
{
	public class iTunesAppClass : iTunesApp
	{
		static string libraryFolder;

		/// <summary>
		/// The folder of the library ("iTunes Music Library.xml" and the artwork): set it, or the environment variable
		/// ITUNES_FOLDER, before the first application object is made; else ~/Music/iTunes.
		/// </summary>
		public static string LibraryFolder
		{
			get
			{
				if (libraryFolder == null)
				{
					string folder = Environment.GetEnvironmentVariable("ITUNES_FOLDER");
					if (string.IsNullOrEmpty(folder))
						folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music", "iTunes");
					libraryFolder = folder;
				}
				return libraryFolder;
			}
			set { libraryFolder = value; }
		}

		internal static string ApplicationVersion
		{
			get { return typeof(iTunesAppClass).Assembly.GetName().Version.ToString(); }
		}

		Library library;
		IITEncoder currentEncoder = EncoderCollection.All[0];

		public iTunesAppClass()
		{
			library = Library.Open();
		}

		/// <summary>After Quit the object answers as a COM object of a program that has ended.</summary>
		Library Running
		{
			get
			{
				if (library == null)
					throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
				return library;
			}
		}

		public ITPlayerState PlayerState
		{
			get
			{
				Library l = Running;
				lock (l.Padlock)
				{
					l.Advance();
					return l.State;
				}
			}
		}

		public string Version { get { return ApplicationVersion; } }

		public string LibraryXMLPath { get { return Running.XmlPath; } }

		public IITLibraryPlaylist LibraryPlaylist { get { return (IITLibraryPlaylist)PlaylistObject.Wrap(Running, Running.Master); } }

		public IITSource LibrarySource { get { return new SourceObject(Running); } }

		public IITSourceCollection Sources { get { return new SourceCollection(LibrarySource); } }

		public IITTrack CurrentTrack
		{
			get
			{
				Library l = Running;
				lock (l.Padlock)
				{
					l.Advance();
					return TrackObject.Wrap(l, l.Playing, l.PlayingList);
				}
			}
		}

		public IITPlaylist CurrentPlaylist
		{
			get
			{
				Library l = Running;
				lock (l.Padlock)
				{
					l.Advance();
					return l.Playing == null ? null : PlaylistObject.Wrap(l, l.PlayingList);
				}
			}
		}

		public int PlayerPosition
		{
			get { Library l = Running; lock (l.Padlock) return l.Position; }
			set { Library l = Running; lock (l.Padlock) l.Position = value; }
		}

		public IITEncoder CurrentEncoder
		{
			get { return currentEncoder; }
			set { currentEncoder = value ?? currentEncoder; }
		}

		public IITEncoderCollection Encoders { get { return new EncoderCollection(); } }

		public void PlayPause()
		{
			Library l = Running;
			lock (l.Padlock)
			{
				l.Advance();
				l.SetState(l.State == ITPlayerState.ITPlayerStatePlaying ? ITPlayerState.ITPlayerStateStopped : ITPlayerState.ITPlayerStatePlaying);
			}
		}

		public void Pause()
		{
			Library l = Running;
			lock (l.Padlock)
				l.SetState(ITPlayerState.ITPlayerStateStopped);
		}

		public void FastForward()
		{
			Library l = Running;
			lock (l.Padlock)
				l.SetState(ITPlayerState.ITPlayerStateFastForward);
		}

		public void Rewind()
		{
			Library l = Running;
			lock (l.Padlock)
				l.SetState(ITPlayerState.ITPlayerStateRewind);
		}

		public void NextTrack()
		{
			Library l = Running;
			lock (l.Padlock)
				l.Skip(1);
		}

		public void PreviousTrack()
		{
			Library l = Running;
			lock (l.Padlock)
				l.Skip(-1);
		}

		public void Quit()
		{
			Library.Close(Running);
			library = null;
		}

		public void UpdatePodcastFeeds()
		{
			Library l = Running;
			string[] feeds;
			lock (l.Padlock)
				feeds = l.Feeds.ToArray();
			foreach (string feed in feeds)
				SubscribeToPodcast(feed);
		}

		public void SubscribeToPodcast(string URL)
		{
			Library l = Running;
			System.Xml.Linq.XDocument feed = Library.DownloadFeed(URL);
			lock (l.Padlock)
				l.AddFeed(URL, feed);
		}

		/// <summary>Opens a stream: it is added to the library and played.</summary>
		public void OpenURL(string URL)
		{
			Library l = Running;
			lock (l.Padlock)
				l.Play(l.AddURL(URL, null), null);
		}

		public IITPlaylist CreatePlaylist(string playlistName)
		{
			Library l = Running;
			lock (l.Padlock)
				return PlaylistObject.Wrap(l, l.CreatePlaylist(playlistName));
		}

		/// <summary>The track (with trackID or databaseID), else the playlist, else the source with these IDs; null when none.</summary>
		public IITObject GetITObjectByID(int sourceID, int playlistID, int trackID, int databaseID)
		{
			Library l = Running;
			if (sourceID != Library.SourceID)
				return null;
			lock (l.Padlock)
			{
				PlaylistRecord playlist = l.FindPlaylist(playlistID);
				if (trackID != 0 || databaseID != 0)
				{
					TrackRecord track;
					if (!l.Tracks.TryGetValue(databaseID != 0 ? databaseID : trackID, out track))
						return null;
					if (playlist != null && !playlist.Items.Contains(track.ID))
						return null;
					return TrackObject.Wrap(l, track, playlist);
				}
				if (playlistID != 0)
					return PlaylistObject.Wrap(l, playlist);
				return new SourceObject(l);
			}
		}

		/// <summary>
		/// Converts the file with the current encoder (through ffmpeg) into the library's Music folder and adds the
		/// result; done when it returns. No tracks when the file cannot be converted.
		/// </summary>
		public IITConvertOperationStatus ConvertFile2(string filePath)
		{
			Library l = Running;
			string[] format;
			switch (currentEncoder.Name)
			{
				case "AIFF Encoder": format = new[] { ".aiff", "pcm_s16be" }; break;
				case "Apple Lossless Encoder": format = new[] { ".m4a", "alac" }; break;
				case "MP3 Encoder": format = new[] { ".mp3", "libmp3lame" }; break;
				case "WAV Encoder": format = new[] { ".wav", "pcm_s16le" }; break;
				default: format = new[] { ".m4a", "aac" }; break;
			}
			string folder = Path.Combine(l.Folder, "Music");
			Directory.CreateDirectory(folder);
			string name = Path.GetFileNameWithoutExtension(filePath);
			string target = Path.Combine(folder, name + format[0]);
			for (int n = 1; File.Exists(target); n++)
				target = Path.Combine(folder, name + " " + n + format[0]);
			var start = new System.Diagnostics.ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -i \"" + filePath + "\" -vn -c:a " + format[1] + " \"" + target + "\"") { UseShellExecute = false };
			using (System.Diagnostics.Process ffmpeg = System.Diagnostics.Process.Start(start))
				ffmpeg.WaitForExit();
			lock (l.Padlock)
			{
				TrackRecord track = File.Exists(target) ? l.AddFile(target) : null;
				return new OperationStatus(new TrackCollection(l, track == null ? new System.Collections.Generic.List<TrackRecord>() : new System.Collections.Generic.List<TrackRecord> { track }, l.Master));
			}
		}

		public int get_ITObjectPersistentIDHigh(ref object iObject)
		{
			return (int)(PersistentID(iObject) >> 32);
		}

		public int get_ITObjectPersistentIDLow(ref object iObject)
		{
			return (int)(uint)PersistentID(iObject);
		}

		static ulong PersistentID(object o)
		{
			if (o is TrackObject)
				return ((TrackObject)o).record.PersistentID;
			if (o is PlaylistObject)
				return ((PlaylistObject)o).record.PersistentID;
			if (o is SourceObject)
				return Library.Open().LibraryPersistentID;
			throw new ArgumentException("Not an iTunes object.", "iObject");
		}
	}
}
