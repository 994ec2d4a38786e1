/*
 * Loads the program's string table from an embedded resource on the first request and serves its
 * texts by numeric id. The text is parsed once into a dictionary that all callers share, and
 * asking for an unknown id throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace elnoTo
{
    /// <summary>
    /// The program's string table: every literal of the program is kept by id in the embedded resource
    /// elnoTo.Strings.txt (Common/Strings.txt), one "id TAB text" a line, with \n, \t and \\ escaped.
    /// </summary>
    internal static class EmbeddedResourceLoader
    {
        /// <summary>
        /// Null until the first GetCachedString call fills it. After that it is reused and never
        /// reloaded.
        /// </summary>
        private static Dictionary<int, string> strings;
        private static readonly object padlock = new object();

        public static string GetCachedString(int id)
        {
            // The lock lets only one thread run Load. A thread that arrives during loading waits
            // and then sees the filled table.
            lock (padlock)
            {
                if (strings == null)
                {
                    strings = Load();
                }
            }
            string text;
            // An id missing from the table throws KeyNotFoundException; it does not return null or
            // an empty text.
            if (!strings.TryGetValue(id, out text))
            {
                throw new KeyNotFoundException("String table has no text for id " + id);
            }
            return text;
        }

        private static Dictionary<int, string> Load()
        {
            var table = new Dictionary<int, string>();
            using (Stream stream = typeof(EmbeddedResourceLoader).Assembly.GetManifestResourceStream("elnoTo.Strings.txt"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    // Lines with no tab, or starting with a tab (so with no id), are skipped.
                    if (tab <= 0)
                    {
                        continue;
                    }
                    // A later line with the same id overwrites an earlier one. If the id part is
                    // not a whole number, int.Parse throws before strings is set, so the next
                    // GetCachedString call tries Load again.
                    table[int.Parse(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            }
            return table;
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash takes the next character: n, t and r become newline, tab and
                // carriage return, and any other character, such as a second backslash, is kept as
                // it is. For example a, backslash, t, b becomes "a", tab, "b". A backslash that
                // ends the text is kept as it is.
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    sb.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next == 'r' ? '\r' : next);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
