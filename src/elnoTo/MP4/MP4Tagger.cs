using System;

using elnoTo.Common;

namespace elnoTo.MP4
{
	/// <summary>
	/// Reads and writes the tags (atoms) of MP4 files. Errors are logged and remembered until ResetLogTriggered.
	/// </summary>
	internal class MP4Tagger
	{
		private bool logTriggered;

		public void ResetLogTriggered()
		{
			logTriggered = false;
		}

		/// <summary>
		/// True when an error was logged since the last ResetLogTriggered.
		/// </summary>
		public bool IsLogTriggered()
		{
			return logTriggered;
		}

		/// <summary>
		/// The size of the video of the file of the CachedFile.
		/// </summary>
		public FileInfoMP4 GetMP4Resolution(CachedFile file)
		{
			FileInfoMP4 resolution = new FileInfoMP4();
			try
			{
				using (TagLib.File media = TagLib.File.Create(file.Filename))
				{
					resolution.Width = media.Properties.VideoWidth;
					resolution.Height = media.Properties.VideoHeight;
				}
			}
			catch (Exception ex)
			{
				logTriggered = true;
				Logger.LogVerbose("GetMP4Resolution " + file.Filename + " Exception: " + ex.ToString());
			}
			return resolution;
		}

		public void ClearContentId(string filename)
		{
			throw new NotImplementedException("issue #10");
		}

		public CachedFile FetchTagsFromFile(CachedFile file)
		{
			throw new NotImplementedException("issue #10");
		}

		public string GetMetadataFreeForm(CachedFile file, string name)
		{
			throw new NotImplementedException("issue #10");
		}

		public bool UpdateMP4(CachedFile file, bool updateContentInfo)
		{
			throw new NotImplementedException("issue #10");
		}

		public void SetMetadataFreeForm(string filename, string name, string value)
		{
			throw new NotImplementedException("issue #10");
		}
	}
}
