/*
 * Runs an external ratings tool and keeps an in-memory table of content ratings read from an XML
 * file in the install folder. ShellRunner starts the configured tool with one quoted argument and
 * returns its standard output as a string. RatingStore.LoadRatings fills a title-keyed dictionary
 * of Rating lists, and FindRating looks up a title and then picks one of its ratings by the
 * ContentRating text. Lookups find nothing until LoadRatings has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using elnoTo.Common;
using elnoTo.Common.Install;
using System.Xml;
using System.IO;

namespace elnoTo {
    class ShellRunner {
        /// <summary>
        /// Failures come back as text starting with "Error: " instead of an exception, so a caller
        /// gets a string either way.
        /// </summary>
        public String RunCommand(string fileName) {
            try {
                Logger.LogVerbose("Starting Executable " + fileName);
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                // The configured ratings tool is the executable; fileName only becomes its single
                // argument.
                process.StartInfo.FileName = ConfigurationStatic.RatingsToolPath;
                process.StartInfo.Arguments = QuoteArgument(fileName);
                process.Start();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe while this side waits for it to exit.
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Logger.LogVerbose("Ratings tool: {0}" + output);
                return output;
            } catch (Exception ex) {
                Logger.LogVerbose("Exception while running executable " + ex.ToString());
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes for the Windows command line: backslashes before a
        /// quote are doubled and the quote is escaped, so a"b becomes "a\"b". Trailing backslashes
        /// are doubled so they don't escape the closing quote, so C:\dir\ becomes "C:\dir\\". Null
        /// or empty gives "".
        /// </summary>
        private static string QuoteArgument(string value) {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }

    class RatingStore {

        /// <summary>
        /// Keys are titles compared without regard to case, so "Up" and "UP" reach the same list.
        /// </summary>
        Dictionary<string, List<Rating>> ratings = new Dictionary<string, List<Rating>>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<Rating>> Ratings { 
            get { return ratings; }
        }
        /// <summary>
        /// Tries an exact case-insensitive ContentRating match first and only then a substring
        /// match. With "PG-13" listed before "PG", a search for "PG" returns "PG" from the first
        /// pass rather than "PG-13". An unknown title returns null, and a null title throws.
        /// </summary>
        public Rating FindRating(String title, String contentRating) {
            if (ratings.ContainsKey(title.ToUpper())) {
                foreach (Rating rating in ratings[title.ToUpper()]) {
                    if (rating.ContentRating.ToLower() == contentRating.ToLower()) return rating;
                }
            }
            if (ratings.ContainsKey(title.ToUpper())) {
                foreach (Rating rating in ratings[title.ToUpper()]) {
                    if (rating.ContentRating.ToLower().Contains(contentRating.ToLower())) return rating;
                }
            }
            return null;
        }
        public void LoadRatings() {
            Logger.LogVerbose("Searching for ratings XML file");
            string path = Path.Combine(Checks.elnoToServiceInstallFolder.FullName, ConfigurationStatic.RatingsXMLFilename);
            // A missing file returns early and leaves any earlier table untouched.
            if (!File.Exists(path))
            {
                Logger.LogVerbose("Found ratings XML file at '" + path + "'");
                return;
            }
            XmlDocument document = new XmlDocument();
            try
            {
                Logger.LogVerbose("Found ratings XML file at '" + path + "', loading...");
                using (StreamReader streamReader = new StreamReader(path))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.None;
                    settings.ProhibitDtd = false;
                    settings.XmlResolver = null;
                    using (XmlReader xmlReader = XmlReader.Create(streamReader, settings))
                    {
                        document.Load(xmlReader);
                    }
                }
                Logger.LogVerbose("Ratings XML loaded OK");
                // Clear runs only after the XML has parsed, so a malformed file keeps the previous
                // table. A failure while mapping nodes below leaves the titles added so far.
                ratings.Clear();
                foreach (XmlNode contentNode in document.SelectNodes("/Ratings/Content"))
                {
                    List<Rating> contentRatings = new List<Rating>();
                    foreach (XmlNode ratingNode in contentNode.SelectNodes("Ratings"))
                    {
                        Rating rating = new Rating();
                        // The comparison is case-sensitive, so "movie" or any other text maps to
                        // Unknown.
                        if (ratingNode.Attributes["Type"].Value == "Movie") rating.Type = VideoKinds.Movie; else if (ratingNode.Attributes["Type"].Value == "TVShow") rating.Type = VideoKinds.TVShow; else rating.Type = VideoKinds.Unknown;
                        rating.Standard = Convert.ToString(ratingNode.Attributes["Rating"].Value);
                        // A missing attribute or a Score that isn't an integer throws here and
                        // ends the load at this node.
                        rating.Score = Convert.ToInt32(ratingNode.Attributes["Score"].Value);
                        rating.ContentRating = Convert.ToString(ratingNode.Attributes["Ratings"].Value);
                        contentRatings.Add(rating);
                    }
                    // A second Content node with the same title, in any letter case, makes Add
                    // throw, and loading stops there.
                    ratings.Add(Convert.ToString(contentNode.Attributes["Title"].Value), contentRatings);
                }
                Logger.LogVerbose("Ratings XML loaded");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Unable to load ratings list from file " + ex.ToString());
            }
        }
    }
}
