using System;
using System.Globalization;
using System.Xml.Linq;

using elnoTo.Common;

namespace elnoTo.MP4
{
	/// <summary>
	/// The extra information of a CachedFile that no MP4 atom holds (cast, crew, studio, release date), as the XML
	/// kept in the file's free-form atom "iThemeExtraInfo".
	/// </summary>
	internal static class CachedFileXml
	{
		public static string ToXml(CachedFile file)
		{
			XElement xml = new XElement("ExtraInfo",
				new XElement("Cast", file.Cast ?? ""),
				new XElement("Producers", file.Producers ?? ""),
				new XElement("Directors", file.Directors ?? ""),
				new XElement("CoDirectors", file.CoDirectors ?? ""),
				new XElement("ScreenWriters", file.ScreenWriters ?? ""),
				new XElement("Studio", file.Studio ?? ""),
				new XElement("ReleaseDate", file.ReleaseDate.ToString("o", CultureInfo.InvariantCulture)));
			// One line, no indentation or line breaks.
			return xml.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Sets the fields that the XML holds; an empty or unreadable text changes nothing.
		/// </summary>
		public static void FillFromXml(ref CachedFile file, string text)
		{
			if (string.IsNullOrEmpty(text))
				return;
			try
			{
				// Malformed XML throws here, before any field is set, so the record is left as it
				// was.
				XElement xml = XElement.Parse(text);
				// A missing element keeps the current value; an empty element sets "".
				file.Cast = (string)xml.Element("Cast") ?? file.Cast;
				file.Producers = (string)xml.Element("Producers") ?? file.Producers;
				file.Directors = (string)xml.Element("Directors") ?? file.Directors;
				file.CoDirectors = (string)xml.Element("CoDirectors") ?? file.CoDirectors;
				file.ScreenWriters = (string)xml.Element("ScreenWriters") ?? file.ScreenWriters;
				file.Studio = (string)xml.Element("Studio") ?? file.Studio;
				DateTime releaseDate;
				if (DateTime.TryParse((string)xml.Element("ReleaseDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out releaseDate))
					file.ReleaseDate = releaseDate;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("FillFromXml Exception: " + ex.ToString());
			}
		}
	}
}
