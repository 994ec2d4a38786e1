using System;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Whether elnoTo is connected to iTunes, and the text of the last dialog iTunes showed (a modal dialog
	/// blocks iTunes' COM interface until it is answered).
	/// </summary>
	internal static class ItunesDialogState
	{
		private static string lastDialogText = "";

		/// <summary>
		/// The text of the last dialog iTunes showed, "" when none was seen.
		/// </summary>
		public static string LastDialogText
		{
			get { return lastDialogText; }
			// Null is stored as "", so readers never see null.
			set { lastDialogText = value ?? ""; }
		}

		/// <summary>
		/// True when iTunes is bound; when not, and connect is true, binds it first.
		/// </summary>
		public static bool TryConnect(bool connect)
		{
			if (ITunesManager.ITunesApp != null)
				return true;

			if (!connect)
				return false;

			ITunesManager.ConnectToITunes();
			if (ITunesManager.ITunesApp == null)
			{
				Logger.LogVerbose("Unable to connect to iTunes.");
				return false;
			}
			// Old dialog text is cleared only after a fresh connection, not when iTunes was
			// already bound.
			LastDialogText = "";
			return true;
		}
	}
}
