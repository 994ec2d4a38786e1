using System.ComponentModel;

namespace elnoTo.Common
{
	/// <summary>
	/// The state of iTunes as ITunesController sees it (ServerState.ServerStatus.iTunesStatus).
	/// Ready: iTunes runs and answers. Running, Active and Installed are the names the other parts of the program
	/// give that same state (the controller sets Ready; the agent, the status and the WCF service test the others).
	/// </summary>
	public enum ITunesStatus
	{
		Starting,
		Closed,
		Ready,
		/// <summary>
		/// Running, Active and Installed share Ready's value, so they compare equal, and ToString
		/// may give any of the four names. A member added after Installed would take Ready + 1.
		/// </summary>
		Running = Ready,
		Active = Ready,
		Installed = Ready
	}

	/// <summary>Why iTunes is not running (ServerState.ServerStatus.iTunesPausedReason).</summary>
	public enum iTunesPausedReason
	{
		/// <summary>
		/// GetDescription returns these texts.
		/// </summary>
		[Description("iTunes is running.")]
		None,
		[Description("iTunes is not installed.")]
		iTunesNotInstalled,
		[Description("iTunes does not respond.")]
		iTunesNonResponsive,
		[Description("The 64-bit iTunes is not supported.")]
		iTunes64BitNotSupported,
		[Description("iTunes is paused while an automatic sync is in progress.")]
		AutomaticSyncInProgress
	}

	/// <summary>The state of the iTunes player; the numbers of iTunes' ITPlayerState, which it is cast from.</summary>
	public enum iTunesPlayerState
	{
		/// <summary>
		/// The numbers must stay equal to ITPlayerState's, since the value is cast.
		/// </summary>
		Stopped = 0,
		Playing = 1,
		FastForward = 2,
		Rewind = 3
	}

	/// <summary>Where a library search looks; the numbers of iTunes' ITPlaylistSearchField, which it is cast to.</summary>
	public enum iTunesSearch
	{
		/// <summary>
		/// The numbers must stay equal to ITPlaylistSearchField's, since the value is cast to it.
		/// </summary>
		All = 0,
		Visible = 1,
		Artists = 2,
		Albums = 3,
		Composers = 4,
		SongNames = 5
	}
}
