using System;
using System.IO;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Where the reports of exports and imports are written (the data folder's Exports folder).
	/// </summary>
	internal static class MessageService
	{
		/// <summary>
		/// The path of a new report file, named after the current time.
		/// </summary>
		public static string GetExportLocalPath()
		{
			string folder = Path.Combine(ConfigurationStatic.UserSpecificDirectory, "Exports");
			Directory.CreateDirectory(folder);
			// Milliseconds keep reports made within one second apart; dots stand in for colons,
			// which file names can't hold.
			return Path.Combine(folder, "Report " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff") + ".txt");
		}
	}
}
