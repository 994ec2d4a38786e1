// Stand-in for Apple's iTunes COM library (iTunesLib, the type library of iTunes.exe): its enums, with the
// numeric values of the real type library, since elnoTo casts them to and from its own enums.

namespace iTunesLib
{
	public enum ITPlayerState
	{
		ITPlayerStateStopped = 0,
		ITPlayerStatePlaying = 1,
		ITPlayerStateFastForward = 2,
		ITPlayerStateRewind = 3
	}

	public enum ITPlaylistSearchField
	{
		ITPlaylistSearchFieldAll = 0,
		ITPlaylistSearchFieldVisible = 1,
		ITPlaylistSearchFieldArtists = 2,
		ITPlaylistSearchFieldAlbums = 3,
		ITPlaylistSearchFieldComposers = 4,
		ITPlaylistSearchFieldSongNames = 5
	}

	public enum ITVideoKind
	{
		ITVideoKindNone = 0,
		ITVideoKindMovie = 1,
		ITVideoKindMusicVideo = 2,
		ITVideoKindTVShow = 3
	}

	public enum ITTrackKind
	{
		ITTrackKindFile = 1,
		ITTrackKindURL = 3
	}

	public enum ITPlaylistKind
	{
		ITPlaylistKindLibrary = 1,
		ITPlaylistKindUser = 2
	}

	public enum ITUserPlaylistSpecialKind
	{
		ITUserPlaylistSpecialKindNone = 0,
		ITUserPlaylistSpecialKindPodcasts = 3,
		ITUserPlaylistSpecialKindMusic = 6,
		ITUserPlaylistSpecialKindMovies = 7,
		ITUserPlaylistSpecialKindTVShows = 8,
		ITUserPlaylistSpecialKindAudiobooks = 9
	}
}
