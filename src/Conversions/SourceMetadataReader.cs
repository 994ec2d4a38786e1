using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using elnoTo.Common;

namespace elnoTo.Conversions
{
    /// <summary>
    /// Reads the metadata a video carries in its container (a recording's programme name, description, season and
    /// episode) so that ConversionAgent2 can look the programme up and tag the converted file. The tags are read
    /// with ffprobe.
    /// </summary>
    class SourceMetadataReader
    {
        private string source;
        private Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// source may be null. Open then returns false.
        /// </summary>
        public SourceMetadataReader(string source)
        {
            this.source = source;
        }

        /// <summary>Reads the container's tags; false when the file cannot be read or carries none.</summary>
        public bool Open()
        {
            // Cleared first so a second Open never keeps tags from an earlier file.
            tags.Clear();
            if (source == null || !File.Exists(source))
                return false;

            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = "ffprobe";
                    // noprint_wrappers drops the section header lines, leaving one TAG:key=value
                    // line per tag. The path is quoted so spaces survive.
                    p.StartInfo.Arguments = "-v quiet -show_entries format_tags -of default=noprint_wrappers=1 \"" + source + "\"";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();

                    string line;
                    // All of stdout is read before WaitForExit. Waiting first could block if
                    // ffprobe fills the pipe.
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        // TAG:key=value
                        if (!line.StartsWith("TAG:") || !line.Contains("="))
                            continue;
                        // Split at the first '=', so values may hold '='. Example: TAG:title=A=B
                        // gives key title and value A=B. Keys are case-insensitive, and a repeated
                        // key keeps its last value.
                        string key = line.Substring(4, line.IndexOf('=') - 4);
                        string value = line.Substring(line.IndexOf('=') + 1).Trim();
                        // Empty values are dropped so Tag falls through to its next key.
                        if (value != "")
                            tags[key] = value;
                    }
                    p.WaitForExit();

                    if (p.ExitCode != 0)
                    {
                        Logger.LogVerbose("SourceMetadataReader: ffprobe could not read " + source + " (exit code " + p.ExitCode + ")");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("SourceMetadataReader: could not read " + source + ": " + ex.Message);
                return false;
            }

            // A readable file with no tags still returns false.
            return tags.Count > 0;
        }

        /// <summary>
        /// Fills the programme name, description, season and episode of the file from the source's tags;
        /// false when the source names no programme.
        /// </summary>
        public bool ReadMetadata(CachedFile file)
        {
            // Tag takes the first key present in the order given, so show wins over title.
            string programme = Tag("show", "title");
            if (programme == null)
                return false;

            file.Programme = programme;

            string description = Tag("description", "synopsis", "WM/SubTitleDescription");
            if (description != null)
                file.Description = description;

            int number;
            // TryParse fails on a missing (null) tag, so the file's numbers are left as they were.
            if (int.TryParse(Tag("episode_sort"), out number))
                file.EpisodeNumber = number;
            if (int.TryParse(Tag("season_number"), out number))
                file.SeriesNumber = number;

            return true;
        }

        private string Tag(params string[] keys)
        {
            foreach (string key in keys)
            {
                string value;
                if (tags.TryGetValue(key, out value))
                    return value;
            }
            return null;
        }
    }
}
