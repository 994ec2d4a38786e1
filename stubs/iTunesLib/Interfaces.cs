// Stand-in for Apple's iTunes COM library (iTunesLib, the type library of iTunes.exe): the interfaces and members
// that elnoTo calls, with the names and shapes tlbimp gives them (indexed properties as get_X methods, Item as
// an indexer, collections enumerable, collections 1-based). The objects behind them are in Library.cs.

using System.Collections;

namespace iTunesLib
{
	public interface IITObject
	{
		void GetITObjectIDs(out int sourceID, out int playlistID, out int trackID, out int databaseID);
		string Name { get; set; }
		int sourceID { get; }
		int playlistID { get; }
		int trackID { get; }
		int TrackDatabaseID { get; }
	}

	public interface IITSource : IITObject
	{
		IITPlaylistCollection Playlists { get; }
	}

	public interface IITIPodSource : IITSource
	{
		string SoftwareVersion { get; }
		void EjectIPod();
		void UpdateIPod();
	}

	public interface IITSourceCollection : IEnumerable
	{
	}

	public interface IITPlaylistCollection : IEnumerable
	{
		IITPlaylist get_ItemByPersistentID(int highID, int lowID);
	}

	public interface IITPlaylist : IITObject
	{
		IITTrackCollection Tracks { get; }
		bool Shuffle { get; set; }
		bool Visible { get; }
		ITPlaylistKind Kind { get; }
		void Delete();
		void PlayFirstTrack();
	}

	public interface IITLibraryPlaylist : IITPlaylist
	{
		IITTrackCollection Search(string searchText, ITPlaylistSearchField searchFields);
		IITOperationStatus AddFile(string filePath);
		IITURLTrack AddURL(string URL);
	}

	public interface IITUserPlaylist : IITPlaylist
	{
		IITURLTrack AddURL(string URL);
		IITTrack AddTrack(ref object iTrackToAdd);
		ITUserPlaylistSpecialKind SpecialKind { get; }
		bool Shared { get; }
		bool Smart { get; }
		IITUserPlaylist Parent { get; }
	}

	public interface IITTrack : IITObject
	{
		string Artist { get; set; }
		string Album { get; set; }
		string Composer { get; set; }
		string Genre { get; set; }
		string Comment { get; set; }
		int Year { get; set; }
		int TrackNumber { get; set; }
		int TrackCount { get; set; }
		int DiscNumber { get; set; }
		/// <summary>Length in seconds.</summary>
		int Duration { get; }
		int Size { get; }
		string KindAsString { get; }
		int Rating { get; set; }
		int PlayedCount { get; set; }
		System.DateTime PlayedDate { get; set; }
		System.DateTime DateAdded { get; }
		System.DateTime ModificationDate { get; }
		ITTrackKind Kind { get; }
		int PlayOrderIndex { get; }
		IITArtworkCollection Artwork { get; }
		IITArtwork AddArtworkFromFile(string filePath);
		void Delete();
		void Play();
	}

	public interface IITFileOrCDTrack : IITTrack
	{
		string Location { get; set; }
		ITVideoKind VideoKind { get; set; }
		int AlbumRating { get; set; }
		string AlbumArtist { get; set; }
		string Description { get; set; }
		string LongDescription { get; set; }
		string Show { get; set; }
		int SeasonNumber { get; set; }
		int EpisodeNumber { get; set; }
		string EpisodeID { get; set; }
		bool Podcast { get; }
		IITPlaylistCollection Playlists { get; }
		void UpdateInfoFromFile();
	}

	public interface IITURLTrack : IITTrack
	{
		string URL { get; set; }
		void DownloadPodcastEpisode();
	}

	public interface IITTrackCollection : IEnumerable
	{
		int Count { get; }
		IITTrack this[int Index] { get; }
		IITTrack get_ItemByPersistentID(int highID, int lowID);
	}

	public interface IITArtwork
	{
		void SaveArtworkToFile(string filePath);
		void Delete();
	}

	public interface IITArtworkCollection : IEnumerable
	{
		int Count { get; }
		IITArtwork this[int Index] { get; }
	}

	public interface IITEncoder
	{
		string Name { get; }
	}

	public interface IITEncoderCollection : IEnumerable
	{
		IITEncoder get_ItemByName(string Name);
	}

	public interface IITOperationStatus
	{
		bool InProgress { get; }
		IITTrackCollection Tracks { get; }
	}

	public interface IITConvertOperationStatus : IITOperationStatus
	{
	}

	public interface IiTunes
	{
		ITPlayerState PlayerState { get; }
		string Version { get; }
		string LibraryXMLPath { get; }
		IITLibraryPlaylist LibraryPlaylist { get; }
		IITSource LibrarySource { get; }
		IITSourceCollection Sources { get; }
		IITTrack CurrentTrack { get; }
		IITPlaylist CurrentPlaylist { get; }
		/// <summary>Position in the current track, in seconds.</summary>
		int PlayerPosition { get; set; }
		IITEncoder CurrentEncoder { get; set; }
		IITEncoderCollection Encoders { get; }
		void PlayPause();
		void Pause();
		void FastForward();
		void Rewind();
		void NextTrack();
		void PreviousTrack();
		void Quit();
		void UpdatePodcastFeeds();
		void SubscribeToPodcast(string URL);
		void OpenURL(string URL);
		IITPlaylist CreatePlaylist(string playlistName);
		IITObject GetITObjectByID(int sourceID, int playlistID, int trackID, int databaseID);
		IITConvertOperationStatus ConvertFile2(string filePath);
		int get_ITObjectPersistentIDHigh(ref object iObject);
		int get_ITObjectPersistentIDLow(ref object iObject);
	}

	/// <summary>The application object (the coclass interface); created as new iTunesAppClass().</summary>
	public interface iTunesApp : IiTunes
	{
	}
}
