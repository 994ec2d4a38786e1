using System;

using elnoTo.Common;

namespace elnoTo.MP4
{
	/// <summary>
	/// Reads and writes the tags (atoms) of MP4 files. Errors are logged and remembered until ResetLogTriggered.
	/// </summary>
	internal class MP4Tagger
	{
		/// <summary>
		/// Set by every failing call and cleared only by ResetLogTriggered, so a caller can check a
		/// whole batch of calls at once.
		/// </summary>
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

		/// <summary>
		/// Removes the iTunes Store content id (cnID) from the file.
		/// </summary>
		public void ClearContentId(string filename)
		{
			try
			{
				using (TagLib.File media = TagLib.File.Create(filename))
				{
					AppleTag(media).ClearData(ContentIdAtom);
					media.Save();
				}
			}
			catch (Exception ex)
			{
				logTriggered = true;
				Logger.LogVerbose("ClearContentId " + filename + " Exception: " + ex.ToString());
			}
		}

		/// <summary>
		/// Fills the CachedFile with the tags of its file; null when the file cannot be read.
		/// </summary>
		public CachedFile FetchTagsFromFile(CachedFile file)
		{
			try
			{
				using (TagLib.File media = TagLib.File.Create(file.Filename))
				{
					TagLib.Mpeg4.AppleTag tag = AppleTag(media);
					file.Name = tag.Title ?? "";
					file.Album = tag.Album ?? "";
					file.Artist = tag.JoinedPerformers ?? "";
					file.AlbumArtist = tag.JoinedAlbumArtists ?? "";
					file.Genre = tag.JoinedGenres ?? "";
					file.Composer = tag.JoinedComposers ?? "";
					file.Comment = tag.Comment ?? "";
					file.Year = (int)tag.Year;
					file.TrackNumber = (int)tag.Track;
					file.Description = Text(tag, DescriptionAtom);
					file.LongDescription = Text(tag, LongDescriptionAtom);
					file.Programme = Text(tag, ShowAtom);
					file.EpisodeID = Text(tag, EpisodeIdAtom);
					file.EpisodeNumber = (int)Number(tag, EpisodeAtom);
					file.SeriesNumber = (int)Number(tag, SeasonAtom);
					// The stik values match those UpdateMP4 writes; any other value leaves
					// VideoKind unchanged.
					switch (Number(tag, MediaKindAtom))
					{
						case 9: file.VideoKind = VideoKinds.Movie; break;
						case 10: file.VideoKind = VideoKinds.TV; break;
						case 6: file.VideoKind = VideoKinds.MusicVideo; break;
					}
					file.HD = Number(tag, HDAtom) != 0;
					TagLib.IPicture[] pictures = tag.Pictures;
					// Only the first picture is kept as artwork.
					file.Artwork = pictures.Length > 0 ? pictures[0].Data.Data : null;
					file.HasArtwork = file.Artwork != null;
					file.Duration = (int)media.Properties.Duration.TotalMilliseconds;
				}
				return file;
			}
			catch (Exception ex)
			{
				logTriggered = true;
				Logger.LogVerbose("FetchTagsFromFile " + file.Filename + " Exception: " + ex.ToString());
				// Any failure gives null, never a partly filled record.
				return null;
			}
		}

		/// <summary>
		/// The free-form (----) atom of that name, "" when the file has none.
		/// </summary>
		public string GetMetadataFreeForm(CachedFile file, string name)
		{
			try
			{
				using (TagLib.File media = TagLib.File.Create(file.Filename))
				{
					// Free-form atoms are looked up under the com.apple.iTunes mean; null means
					// the atom is missing.
					return AppleTag(media).GetDashBox(FreeFormMean, name) ?? "";
				}
			}
			catch (Exception ex)
			{
				logTriggered = true;
				Logger.LogVerbose("GetMetadataFreeForm " + file.Filename + " Exception: " + ex.ToString());
				return "";
			}
		}

		/// <summary>
		/// Writes the tags of the CachedFile into its file, the artwork too when updateContentInfo.
		/// </summary>
		public bool UpdateMP4(CachedFile file, bool updateContentInfo)
		{
			try
			{
				using (TagLib.File media = TagLib.File.Create(file.Filename))
				{
					TagLib.Mpeg4.AppleTag tag = AppleTag(media);
					tag.Title = file.Name;
					tag.Album = file.Album;
					tag.Performers = Values(file.Artist);
					tag.AlbumArtists = Values(file.AlbumArtist);
					tag.Genres = Values(file.Genre);
					tag.Composers = Values(file.Composer);
					tag.Comment = file.Comment;
					// Negative values are written as 0.
					tag.Year = file.Year > 0 ? (uint)file.Year : 0;
					tag.Track = file.TrackNumber > 0 ? (uint)file.TrackNumber : 0;
					tag.SetText(DescriptionAtom, file.Description);
					tag.SetText(LongDescriptionAtom, file.LongDescription);
					tag.SetText(ShowAtom, file.Programme);
					tag.SetText(EpisodeIdAtom, file.EpisodeID);
					// 4-byte numbers; 0 or less removes the atom (see SetNumber).
					SetNumber(tag, EpisodeAtom, file.EpisodeNumber, 4);
					SetNumber(tag, SeasonAtom, file.SeriesNumber, 4);
					// Other kinds leave the stik atom as it is.
					if (file.VideoKind == VideoKinds.Movie) SetNumber(tag, MediaKindAtom, 9, 1);
					else if (file.VideoKind == VideoKinds.TV) SetNumber(tag, MediaKindAtom, 10, 1);
					else if (file.VideoKind == VideoKinds.MusicVideo) SetNumber(tag, MediaKindAtom, 6, 1);
					// hdvd is touched only when SetHD; then HD false writes 0 instead of removing
					// the atom.
					if (file.SetHD) SetNumber(tag, HDAtom, file.HD ? 1 : 0, 1);
					if (updateContentInfo)
					{
						// With updateContentInfo, a null Artwork removes every picture.
						tag.Pictures = (file.Artwork == null) ? new TagLib.IPicture[0] : new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(file.Artwork)) };
					}
					// Nothing reaches the file before Save, so an exception before it leaves the
					// file as it was.
					media.Save();
				}
				return true;
			}
			catch (Exception ex)
			{
				logTriggered = true;
				Logger.LogVerbose("UpdateMP4 " + file.Filename + " Exception: " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Sets the free-form (----) atom of that name; an empty value removes it.
		/// </summary>
		public void SetMetadataFreeForm(string filename, string name, string value)
		{
			try
			{
				using (TagLib.File media = TagLib.File.Create(filename))
				{
					AppleTag(media).SetDashBox(FreeFormMean, name, value);
					media.Save();
				}
			}
			catch (Exception ex)
			{
				logTriggered = true;
				Logger.LogVerbose("SetMetadataFreeForm " + filename + " Exception: " + ex.ToString());
			}
		}

		#region Atoms

		private const string FreeFormMean = "com.apple.iTunes";
		private static readonly TagLib.ByteVector DescriptionAtom = "desc";
		private static readonly TagLib.ByteVector LongDescriptionAtom = "ldes";
		private static readonly TagLib.ByteVector ShowAtom = "tvsh";
		private static readonly TagLib.ByteVector EpisodeIdAtom = "tven";
		private static readonly TagLib.ByteVector EpisodeAtom = "tves";
		private static readonly TagLib.ByteVector SeasonAtom = "tvsn";
		private static readonly TagLib.ByteVector MediaKindAtom = "stik";
		private static readonly TagLib.ByteVector HDAtom = "hdvd";
		private static readonly TagLib.ByteVector ContentIdAtom = "cnID";

		/// <summary>
		/// create is true, so a file without an Apple tag gets an empty one instead of null.
		/// </summary>
		private static TagLib.Mpeg4.AppleTag AppleTag(TagLib.File media)
		{
			return (TagLib.Mpeg4.AppleTag)media.GetTag(TagLib.TagTypes.Apple, true);
		}

		private static string Text(TagLib.Mpeg4.AppleTag tag, TagLib.ByteVector atom)
		{
			string[] text = tag.GetText(atom);
			return text.Length > 0 ? text[0] : "";
		}

		private static uint Number(TagLib.Mpeg4.AppleTag tag, TagLib.ByteVector atom)
		{
			// The first non-empty data box counts: its last 4 bytes read big-endian, or its last
			// byte when shorter. E.g. stik data 0A gives 10; tvsn data 00 00 00 03 gives 3.
			foreach (TagLib.Mpeg4.AppleDataBox box in tag.DataBoxes(atom))
			{
				if (box.Data.Count > 0) return box.Data.Count >= 4 ? box.Data.Mid(box.Data.Count - 4).ToUInt() : box.Data[box.Data.Count - 1];
			}
			return 0;
		}

		private static void SetNumber(TagLib.Mpeg4.AppleTag tag, TagLib.ByteVector atom, int value, int size)
		{
			// Zero or less removes the atom, except hdvd, where 0 means not HD and is kept.
			if (value <= 0 && atom != HDAtom) { tag.ClearData(atom); return; }
			// FromUInt gives 4 big-endian bytes and size 1 keeps only the last. E.g. 10 gives 00
			// 00 00 0A, stored for stik as 0A.
			TagLib.ByteVector data = TagLib.ByteVector.FromUInt((uint)value);
			tag.SetData(atom, size == 4 ? data : data.Mid(4 - size), (uint)TagLib.Mpeg4.AppleDataBox.FlagType.ContainsData);
		}

		private static string[] Values(string text)
		{
			// Empty text clears the field rather than storing an empty value.
			return string.IsNullOrEmpty(text) ? new string[0] : new[] { text };
		}

		#endregion
	}
}
