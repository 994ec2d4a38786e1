// Stand-in for Apple's iTunes COM library (iTunesLib): the objects that the application hands out (tracks,
// playlists, the library source, collections, artwork, encoders, operation status). Each is a view on the
// library (Library.cs): reading a member reads the library, setting one changes it and rewrites the library XML.
// As in iTunes, an object reached through a playlist knows that playlist: deleting it removes it from there.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace iTunesLib
{
	internal abstract class TrackObject : IITTrack
	{
		protected readonly Library library;
		internal readonly TrackRecord record;
		internal readonly PlaylistRecord playlist;

		protected TrackObject(Library library, TrackRecord record, PlaylistRecord playlist)
		{
			this.library = library;
			this.record = record;
			this.playlist = playlist ?? library.Master;
		}

		internal static IITTrack Wrap(Library library, TrackRecord record, PlaylistRecord playlist)
		{
			if (record == null)
				return null;
			if (record.IsURL)
				return new URLTrackObject(library, record, playlist);
			return new FileTrackObject(library, record, playlist);
		}

		protected T Get<T>(Func<TrackRecord, T> read)
		{
			lock (library.Padlock)
				return read(record);
		}

		protected void Set(Action<TrackRecord> write)
		{
			lock (library.Padlock)
			{
				write(record);
				record.DateModified = DateTime.UtcNow;
				library.Save();
			}
		}

		public void GetITObjectIDs(out int sourceID, out int playlistID, out int trackID, out int databaseID)
		{
			sourceID = Library.SourceID;
			playlistID = playlist.ID;
			trackID = record.ID;
			// Both trackID and databaseID are taken from record.ID here, whereas iTunes gives a
			// track's trackID and its TrackDatabaseID as two separate IDs.
			databaseID = record.ID;
		}

		public int sourceID { get { return Library.SourceID; } }
		public int playlistID { get { return playlist.ID; } }
		public int trackID { get { return record.ID; } }
		public int TrackDatabaseID { get { return record.ID; } }

		public string Name { get { return Get(t => t.Name); } set { Set(t => t.Name = value ?? ""); } }
		public string Artist { get { return Get(t => t.Artist); } set { Set(t => t.Artist = value ?? ""); } }
		public string Album { get { return Get(t => t.Album); } set { Set(t => t.Album = value ?? ""); } }
		public string Composer { get { return Get(t => t.Composer); } set { Set(t => t.Composer = value ?? ""); } }
		public string Genre { get { return Get(t => t.Genre); } set { Set(t => t.Genre = value ?? ""); } }
		public string Comment { get { return Get(t => t.Comment); } set { Set(t => t.Comment = value ?? ""); } }
		public int Year { get { return Get(t => t.Year); } set { Set(t => t.Year = value); } }
		public int TrackNumber { get { return Get(t => t.TrackNumber); } set { Set(t => t.TrackNumber = value); } }
		public int TrackCount { get { return Get(t => t.TrackCount); } set { Set(t => t.TrackCount = value); } }
		public int DiscNumber { get { return Get(t => t.DiscNumber); } set { Set(t => t.DiscNumber = value); } }
		public int Duration { get { return Get(t => t.TotalTime / 1000); } }
		public int Size { get { return Get(t => (int)t.Size); } }
		public string KindAsString { get { return Get(t => t.Kind); } }
		public int Rating { get { return Get(t => t.Rating); } set { Set(t => t.Rating = Math.Max(0, Math.Min(100, value))); } }
		public int PlayedCount { get { return Get(t => t.PlayCount); } set { Set(t => t.PlayCount = value); } }
		public DateTime PlayedDate { get { return Get(t => t.PlayDate); } set { Set(t => t.PlayDate = value); } }
		public DateTime DateAdded { get { return Get(t => t.DateAdded.ToLocalTime()); } }
		public DateTime ModificationDate { get { return Get(t => t.DateModified.ToLocalTime()); } }
		public ITTrackKind Kind { get { return record.IsURL ? ITTrackKind.ITTrackKindURL : ITTrackKind.ITTrackKindFile; } }

		public int PlayOrderIndex
		{
			get
			{
				lock (library.Padlock)
					return playlist.Items.IndexOf(record.ID) + 1;
			}
		}

		public IITArtworkCollection Artwork
		{
			get
			{
				lock (library.Padlock)
					return new ArtworkCollection(library, record, library.ArtworkFiles(record));
			}
		}

		public IITArtwork AddArtworkFromFile(string filePath)
		{
			lock (library.Padlock)
				return new ArtworkObject(library, record, library.AddArtwork(record, filePath));
		}

		public void Delete()
		{
			lock (library.Padlock)
				library.RemoveFromPlaylist(playlist, record);
		}

		public void Play()
		{
			lock (library.Padlock)
				library.Play(record, playlist);
		}
	}

	internal class FileTrackObject : TrackObject, IITFileOrCDTrack
	{
		public FileTrackObject(Library library, TrackRecord record, PlaylistRecord playlist) : base(library, record, playlist)
		{
		}

		public string Location { get { return Get(t => t.Location); } set { Set(t => t.Location = Path.GetFullPath(value)); } }
		public ITVideoKind VideoKind { get { return Get(t => t.VideoKind); } set { Set(t => t.VideoKind = value); } }
		public int AlbumRating { get { return Get(t => t.AlbumRating); } set { Set(t => t.AlbumRating = Math.Max(0, Math.Min(100, value))); } }
		public string AlbumArtist { get { return Get(t => t.AlbumArtist); } set { Set(t => t.AlbumArtist = value ?? ""); } }
		public string Description { get { return Get(t => t.Description); } set { Set(t => t.Description = value ?? ""); } }
		public string LongDescription { get { return Get(t => t.LongDescription); } set { Set(t => t.LongDescription = value ?? ""); } }
		public string Show { get { return Get(t => t.Show); } set { Set(t => t.Show = value ?? ""); } }
		public int SeasonNumber { get { return Get(t => t.SeasonNumber); } set { Set(t => t.SeasonNumber = value); } }
		public int EpisodeNumber { get { return Get(t => t.EpisodeNumber); } set { Set(t => t.EpisodeNumber = value); } }
		public string EpisodeID { get { return Get(t => t.EpisodeID); } set { Set(t => t.EpisodeID = value ?? ""); } }
		public bool Podcast { get { return Get(t => t.Podcast); } }

		/// <summary>The playlists that hold the track, the library first.</summary>
		public IITPlaylistCollection Playlists
		{
			get
			{
				lock (library.Padlock)
					return new PlaylistCollection(library, library.Playlists.Where(p => p.Items.Contains(record.ID)).ToList());
			}
		}

		public void UpdateInfoFromFile()
		{
			Set(t => Library.ReadFile(t));
		}
	}

	internal class URLTrackObject : TrackObject, IITURLTrack
	{
		public URLTrackObject(Library library, TrackRecord record, PlaylistRecord playlist) : base(library, record, playlist)
		{
		}

		public string URL { get { return Get(t => t.Location); } set { Set(t => t.Location = value ?? ""); } }

		public void DownloadPodcastEpisode()
		{
			library.DownloadEpisode(record);
		}
	}

	internal class TrackCollection : IITTrackCollection
	{
		readonly Library library;
		readonly List<TrackRecord> tracks;
		readonly PlaylistRecord playlist;

		public TrackCollection(Library library, List<TrackRecord> tracks, PlaylistRecord playlist)
		{
			this.library = library;
			this.tracks = tracks;
			this.playlist = playlist;
		}

		public int Count { get { return tracks.Count; } }

		public IITTrack this[int Index]
		{
			get
			{
				if (Index < 1 || Index > tracks.Count)
					throw new ArgumentOutOfRangeException("Index", Index, "Items are numbered from 1 to " + tracks.Count + ".");
				return TrackObject.Wrap(library, tracks[Index - 1], playlist);
			}
		}

		public IITTrack get_ItemByPersistentID(int highID, int lowID)
		{
			ulong id = Library.JoinPersistentID(highID, lowID);
			return TrackObject.Wrap(library, tracks.FirstOrDefault(t => t.PersistentID == id), playlist);
		}

		public IEnumerator GetEnumerator()
		{
			return tracks.Select(t => TrackObject.Wrap(library, t, playlist)).ToList().GetEnumerator();
		}
	}

	internal abstract class PlaylistObject : IITPlaylist
	{
		protected readonly Library library;
		internal readonly PlaylistRecord record;

		protected PlaylistObject(Library library, PlaylistRecord record)
		{
			this.library = library;
			this.record = record;
		}

		internal static IITPlaylist Wrap(Library library, PlaylistRecord record)
		{
			if (record == null)
				return null;
			if (record.Master)
				return new LibraryPlaylistObject(library, record);
			return new UserPlaylistObject(library, record);
		}

		public void GetITObjectIDs(out int sourceID, out int playlistID, out int trackID, out int databaseID)
		{
			sourceID = Library.SourceID;
			playlistID = record.ID;
			trackID = 0;
			databaseID = 0;
		}

		public int sourceID { get { return Library.SourceID; } }
		public int playlistID { get { return record.ID; } }
		public int trackID { get { return 0; } }
		public int TrackDatabaseID { get { return 0; } }

		public string Name
		{
			get { lock (library.Padlock) return record.Name; }
			set { lock (library.Padlock) { record.Name = value ?? ""; library.Save(); } }
		}

		public bool Shuffle
		{
			get { lock (library.Padlock) return record.Shuffle; }
			set { lock (library.Padlock) { record.Shuffle = value; library.Save(); } }
		}

		public bool Visible { get { return record.Visible; } }

		public ITPlaylistKind Kind { get { return record.Master ? ITPlaylistKind.ITPlaylistKindLibrary : ITPlaylistKind.ITPlaylistKindUser; } }

		public IITTrackCollection Tracks
		{
			get
			{
				lock (library.Padlock)
					return new TrackCollection(library, library.TracksOf(record), record);
			}
		}

		public void Delete()
		{
			lock (library.Padlock)
				library.DeletePlaylist(record);
		}

		public void PlayFirstTrack()
		{
			lock (library.Padlock)
			{
				TrackRecord first = library.TracksOf(record).FirstOrDefault();
				if (first != null)
					library.Play(first, record);
			}
		}

		public IITURLTrack AddURL(string URL)
		{
			lock (library.Padlock)
				return (IITURLTrack)TrackObject.Wrap(library, library.AddURL(URL, record), record);
		}
	}

	internal class LibraryPlaylistObject : PlaylistObject, IITLibraryPlaylist
	{
		public LibraryPlaylistObject(Library library, PlaylistRecord record) : base(library, record)
		{
		}

		/// <summary>Tracks whose fields hold every word of the text; null when none does (as iTunes answers).</summary>
		public IITTrackCollection Search(string searchText, ITPlaylistSearchField searchFields)
		{
			lock (library.Padlock)
			{
				List<TrackRecord> found = library.Search(searchText, searchFields);
				return found.Count == 0 ? null : new TrackCollection(library, found, record);
			}
		}

		public IITOperationStatus AddFile(string filePath)
		{
			lock (library.Padlock)
			{
				TrackRecord added = library.AddFile(filePath);
				return new OperationStatus(added == null ? null : new TrackCollection(library, new List<TrackRecord> { added }, record));
			}
		}
	}

	internal class UserPlaylistObject : PlaylistObject, IITUserPlaylist
	{
		public UserPlaylistObject(Library library, PlaylistRecord record) : base(library, record)
		{
		}

		public IITTrack AddTrack(ref object iTrackToAdd)
		{
			TrackObject track = iTrackToAdd as TrackObject;
			if (track == null)
				throw new ArgumentException("Not a track.", "iTrackToAdd");
			lock (library.Padlock)
			{
				record.Items.Add(track.record.ID);
				library.Save();
				return TrackObject.Wrap(library, track.record, record);
			}
		}

		public ITUserPlaylistSpecialKind SpecialKind { get { return record.SpecialKind; } }
		/// <summary>
		/// Always false in this stub, which offers no way to set it, unlike iTunes, where Shared
		/// can be read and set for each user playlist.
		/// </summary>
		public bool Shared { get { return false; } }
		public bool Smart { get { return Library.SmartPlaylists.ContainsKey(record.SpecialKind); } }

		public IITUserPlaylist Parent
		{
			get
			{
				lock (library.Padlock)
				{
					PlaylistRecord parent = record.ParentID == 0 ? null : library.FindPlaylist(record.ParentID);
					return parent == null ? null : (IITUserPlaylist)Wrap(library, parent);
				}
			}
		}
	}

	internal class PlaylistCollection : IITPlaylistCollection
	{
		readonly Library library;
		readonly List<PlaylistRecord> playlists;

		public PlaylistCollection(Library library, List<PlaylistRecord> playlists)
		{
			this.library = library;
			this.playlists = playlists;
		}

		public IITPlaylist get_ItemByPersistentID(int highID, int lowID)
		{
			ulong id = Library.JoinPersistentID(highID, lowID);
			return PlaylistObject.Wrap(library, playlists.FirstOrDefault(p => p.PersistentID == id));
		}

		public IEnumerator GetEnumerator()
		{
			return playlists.Select(p => PlaylistObject.Wrap(library, p)).ToList().GetEnumerator();
		}
	}

	/// <summary>The library source (the only source: no iPod is connected to the stand-in).</summary>
	internal class SourceObject : IITSource
	{
		readonly Library library;

		public SourceObject(Library library)
		{
			this.library = library;
		}

		public void GetITObjectIDs(out int sourceID, out int playlistID, out int trackID, out int databaseID)
		{
			sourceID = Library.SourceID;
			playlistID = 0;
			trackID = 0;
			databaseID = 0;
		}

		public string Name { get { return "Library"; } set { } }
		public int sourceID { get { return Library.SourceID; } }
		public int playlistID { get { return 0; } }
		public int trackID { get { return 0; } }
		public int TrackDatabaseID { get { return 0; } }

		public IITPlaylistCollection Playlists
		{
			get
			{
				lock (library.Padlock)
					return new PlaylistCollection(library, library.Playlists.ToList());
			}
		}
	}

	internal class SourceCollection : IITSourceCollection
	{
		readonly List<IITSource> sources;

		public SourceCollection(params IITSource[] sources)
		{
			this.sources = sources.ToList();
		}

		public IEnumerator GetEnumerator()
		{
			return sources.GetEnumerator();
		}
	}

	internal class ArtworkObject : IITArtwork
	{
		readonly Library library;
		readonly TrackRecord track;
		readonly string file;

		public ArtworkObject(Library library, TrackRecord track, string file)
		{
			this.library = library;
			this.track = track;
			this.file = file;
		}

		public void SaveArtworkToFile(string filePath)
		{
			File.Copy(file, filePath, true);
		}

		public void Delete()
		{
			lock (library.Padlock)
			{
				File.Delete(file);
				track.DateModified = DateTime.UtcNow;
				library.Save();
			}
		}
	}

	internal class ArtworkCollection : IITArtworkCollection
	{
		readonly List<IITArtwork> artwork;

		public ArtworkCollection(Library library, TrackRecord track, List<string> files)
		{
			artwork = files.Select(f => (IITArtwork)new ArtworkObject(library, track, f)).ToList();
		}

		public int Count { get { return artwork.Count; } }

		public IITArtwork this[int Index]
		{
			get
			{
				if (Index < 1 || Index > artwork.Count)
					throw new ArgumentOutOfRangeException("Index", Index, "Items are numbered from 1 to " + artwork.Count + ".");
				return artwork[Index - 1];
			}
		}

		public IEnumerator GetEnumerator()
		{
			return artwork.GetEnumerator();
		}
	}

	internal class EncoderObject : IITEncoder
	{
		public EncoderObject(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	/// <summary>The encoders iTunes has.</summary>
	internal class EncoderCollection : IITEncoderCollection
	{
		internal static readonly List<IITEncoder> All = new[] { "AAC Encoder", "AIFF Encoder", "Apple Lossless Encoder", "MP3 Encoder", "WAV Encoder" }
			.Select(name => (IITEncoder)new EncoderObject(name)).ToList();

		public IITEncoder get_ItemByName(string Name)
		{
			return All.FirstOrDefault(e => e.Name == Name);
		}

		public IEnumerator GetEnumerator()
		{
			return All.GetEnumerator();
		}
	}

	/// <summary>An operation that the stand-in finishes before it answers; Tracks is null when it failed.</summary>
	internal class OperationStatus : IITConvertOperationStatus
	{
		public OperationStatus(IITTrackCollection tracks)
		{
			Tracks = tracks;
		}

		public bool InProgress { get { return false; } }
		public IITTrackCollection Tracks { get; private set; }
	}
}
