using System;
using System.Drawing;
using System.IO;

using iTunesLib;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Copies between iTunes tracks and CachedFiles, and turns iTunes objects into their 64-bit persistent IDs.
	/// </summary>
	internal static class ITunesMapper
	{
		/// <summary>
		/// The persistent ID of an iTunes object (track, playlist, source), as iTunes' library XML writes it.
		/// </summary>
		public static ulong GetPersistentId(iTunesApp app, object iTunesObject)
		{
			// The COM getters take the object by ref, so it is passed through a local variable.
			object o = iTunesObject;
			uint high = (uint)app.get_ITObjectPersistentIDHigh(ref o);
			uint low = (uint)app.get_ITObjectPersistentIDLow(ref o);
			// High half goes in the top 32 bits: high 0x0000ABCD and low 0x12345678 give
			// 0x0000ABCD12345678.
			return ((ulong)high << 32) | low;
		}

		/// <summary>
		/// Fills the CachedFile with what iTunes knows of the track, as far as the detail level asks
		/// (the identification always; Basic: the tags; Extended/FullDesc: the descriptions; Artwork, ArtworkThumbnail).
		/// The persistent ID is left to the caller.
		/// </summary>
		public static void FetchFieldsForTrack(IITTrack track, CachedFile file, CachedFileDetailLevel detailLevel)
		{
			IITFileOrCDTrack fileTrack = track as IITFileOrCDTrack;

			file.Name = track.Name;
			// Tracks that are neither file/CD nor URL tracks get an empty Filename, never null.
			file.Filename = (fileTrack != null) ? fileTrack.Location : ((track is IITURLTrack) ? (track as IITURLTrack).URL : "");
			file.ObjectID = track.trackID;
			file.DatabaseID = track.TrackDatabaseID;
			file.PlaylistID = track.playlistID;
			file.PlayOrderIndex = track.PlayOrderIndex;
			file.Duration = track.Duration;
			file.LastByteSize = track.Size;
			file.DateAdded = track.DateAdded;
			file.LastModifiedDate = track.ModificationDate;

			if (detailLevel.BitCheck(CachedFileDetailLevel.Basic))
			{
				file.Artist = track.Artist;
				file.Album = track.Album;
				file.Genre = track.Genre;
				file.Composer = track.Composer;
				file.Year = track.Year;
				file.TrackNumber = track.TrackNumber;
				// Clamps a negative count to 0 before the cast, so it cannot wrap to a huge uint.
				file.TrackCount = (uint)Math.Max(0, track.TrackCount);
				file.DiscNumber = track.DiscNumber;
				file.PlayCount = track.PlayedCount;
				file.Rating = track.Rating;
				if (fileTrack != null)
				{
					file.AlbumArtist = fileTrack.AlbumArtist;
					file.VideoKind = (VideoKinds)fileTrack.VideoKind;
					file.Programme = fileTrack.Show;
					file.SeriesNumber = fileTrack.SeasonNumber;
					file.EpisodeNumber = fileTrack.EpisodeNumber;
					file.EpisodeID = fileTrack.EpisodeID;
				}
			}

			if (detailLevel.BitCheck(CachedFileDetailLevel.Extended) || detailLevel.BitCheck(CachedFileDetailLevel.FullDesc))
			{
				file.Comment = track.Comment;
				if (fileTrack != null)
				{
					file.Description = fileTrack.Description;
					file.LongDescription = fileTrack.LongDescription;
				}
			}

			if (detailLevel.BitCheck(CachedFileDetailLevel.Artwork) || detailLevel.BitCheck(CachedFileDetailLevel.ArtworkThumbnail))
			{
				IITArtworkCollection artwork = track.Artwork;
				// A null collection counts as no artwork, the same as an empty one.
				file.HasArtwork = (artwork != null) && (artwork.Count > 0);
				if (file.HasArtwork)
				{
					// GetTempFileName creates an empty file; the finally deletes it even when
					// saving or reading throws. Only the first artwork is read, since the
					// collection is 1-based.
					string tempFile = Path.GetTempFileName();
					try
					{
						artwork[1].SaveArtworkToFile(tempFile);
						byte[] data = File.ReadAllBytes(tempFile);
						if (detailLevel.BitCheck(CachedFileDetailLevel.Artwork))
							file.Artwork = data;
						if (detailLevel.BitCheck(CachedFileDetailLevel.ArtworkThumbnail))
						{
							// The full image is decoded only to build the thumbnail and is
							// disposed right after.
							using (Image image = data.ToImage())
							using (Image thumbnail = ImageUtils.GetSquareThumbnailImage(image))
								file.ArtworkThumbnail = thumbnail.ToBinary();
						}
					}
					finally
					{
						File.Delete(tempFile);
					}
				}
			}

			// OR-ed in, so detail fetched by earlier calls stays recorded.
			file.DetailLevel |= detailLevel;
		}

		/// <summary>
		/// Writes the metadata of the CachedFile to the iTunes track (fields the CachedFile leaves null stay as they are).
		/// </summary>
		public static void SetFieldsForTrack(IITTrack track, CachedFile file)
		{
			if (file.Name != null) track.Name = file.Name;
			if (file.Artist != null) track.Artist = file.Artist;
			if (file.Album != null) track.Album = file.Album;
			if (file.Genre != null) track.Genre = file.Genre;
			if (file.Composer != null) track.Composer = file.Composer;
			if (file.Comment != null) track.Comment = file.Comment;
			// Unlike the strings above, numeric fields are always written, so a 0 in the
			// CachedFile overwrites the track's value.
			track.Year = file.Year;
			track.TrackNumber = file.TrackNumber;
			track.TrackCount = (int)file.TrackCount;
			track.DiscNumber = file.DiscNumber;

			IITFileOrCDTrack fileTrack = track as IITFileOrCDTrack;
			if (fileTrack != null)
			{
				if (file.AlbumArtist != null) fileTrack.AlbumArtist = file.AlbumArtist;
				if (file.Description != null) fileTrack.Description = file.Description;
				if (file.LongDescription != null) fileTrack.LongDescription = file.LongDescription;
				if (file.Programme != null) fileTrack.Show = file.Programme;
				if (file.EpisodeID != null) fileTrack.EpisodeID = file.EpisodeID;
				fileTrack.SeasonNumber = file.SeriesNumber;
				fileTrack.EpisodeNumber = file.EpisodeNumber;
				fileTrack.VideoKind = (ITVideoKind)file.VideoKind;
			}
		}

		/// <summary>
		/// Replaces the artwork of the track by the image; null removes it.
		/// </summary>
		public static void SetArtwork(IITTrack track, Image image)
		{
			IITArtworkCollection artwork = track.Artwork;
			// Deletes from the last index down, because deleting shifts the later items of the
			// 1-based collection.
			for (int i = artwork.Count; i >= 1; i--)
				artwork[i].Delete();

			if (image == null)
				return;

			// A fresh GUID name avoids clashes; the file is deleted in the finally whether or not
			// iTunes accepted it.
			string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
			try
			{
				image.Save(tempFile, System.Drawing.Imaging.ImageFormat.Png);
				track.AddArtworkFromFile(tempFile);
			}
			finally
			{
				File.Delete(tempFile);
			}
		}

		/// <summary>
		/// True when another program holds the file of the track open so that it cannot be written.
		/// </summary>
		public static bool IsFileInUse(IITFileOrCDTrack track)
		{
			try
			{
				// FileShare.None fails while any other handle is open, which is what marks the
				// file as in use.
				using (FileStream stream = new FileStream(track.Location, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					return false;
			}
			catch (IOException e)
			{
				// A missing file or folder is not "in use", so it reports false.
				return !(e is FileNotFoundException || e is DirectoryNotFoundException);
			}
			catch (UnauthorizedAccessException)
			{
				// Denied access is reported as not in use.
				return false;
			}
		}
	}
}
