using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Reads a .m3u / .m3u8 playlist file: its name (#PLAYLIST: line, else the file name) and its entries.
	/// </summary>
	internal class M3UParser
	{
		private readonly List<string> playlistFiles = new List<string>();

		public M3UParser(FileInfo playlistFile)
		{
			PlaylistName = Path.GetFileNameWithoutExtension(playlistFile.Name);
			foreach (string rawLine in File.ReadAllLines(playlistFile.FullName, Encoding.UTF8))
			{
				// Trim first, then drop a leftover byte order mark, which would otherwise hide a #
				// or #PLAYLIST: line.
				string line = rawLine.Trim().TrimStart('\uFEFF');
				if (line == "")
					continue;
				// A later #PLAYLIST: line replaces an earlier one; an empty name keeps the one
				// already set.
				if (line.StartsWith("#PLAYLIST:", StringComparison.OrdinalIgnoreCase))
				{
					string name = line.Substring("#PLAYLIST:".Length).Trim();
					if (name != "")
						PlaylistName = name;
					continue;
				}
				if (line.StartsWith("#"))
					continue;
				if (line.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					line = new Uri(line).LocalPath;
				playlistFiles.Add(line);
			}
			Logger.LogVerbose("Playlist " + PlaylistName + " read from " + playlistFile.FullName + ": " + playlistFiles.Count + " entries");
		}

		/// <summary>
		/// The name of the playlist.
		/// </summary>
		public string PlaylistName { get; private set; }

		/// <summary>
		/// The entries, as written in the file (absolute, or relative to the playlist file).
		/// </summary>
		public IEnumerable<string> PlaylistFiles
		{
			get { return playlistFiles; }
		}
	}
}
