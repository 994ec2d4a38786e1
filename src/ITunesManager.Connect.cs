using System;
using System.Threading;

using iTunesLib;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Provides static methods for iTunes: binding to the running iTunes.
	/// </summary>
	static internal partial class ITunesManager
	{
		/// <summary>
		/// Refreshes the player status for the clients while iTunes is bound.
		/// </summary>
		private static Timer statusTimer;

		/// <summary>
		/// Binds the iTunes application object (iTunes is started by COM when it does not run yet) and starts
		/// the timer that copies the player state into the server status. On failure the app stays unbound.
		/// </summary>
		public static void ConnectToITunes()
		{
			// IsConnected already holds this lock when it calls this method; Monitor locks are
			// reentrant, so that nested call does not block.
			lock (typeof(ServerState))
			{
				if (itunesApp != null)
					return;

				try
				{
					Logger.LogVerbose("Connecting to iTunes...");
					iTunesApp app = new iTunesAppClass();
					Logger.LogVerbose("Connected to iTunes " + app.Version + ", library at " + app.LibraryXMLPath);
					// Published only after the version and library path reads have succeeded.
					itunesApp = app;

					// Created once and kept across reconnects. The first tick comes after 2000 ms,
					// then one every 2000 ms.
					if (statusTimer == null)
						statusTimer = new Timer(StatusTimerTick, null, 2000, 2000);
				}
				catch (Exception ex)
				{
					Logger.LogVerbose("ConnectToITunes Exception: " + ex.ToString());
					itunesApp = null;
				}
			}
		}
	}
}
