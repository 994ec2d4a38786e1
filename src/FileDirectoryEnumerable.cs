using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace elnoTo
{
    /// <summary>
    /// Lists the entries of one folder that match a pattern: files and/or folders, as names (ReturnStringType) or as
    /// FileInfo/DirectoryInfo. Close() ends a listing that is still open.
    /// </summary>
    class FileDirectoryEnumerable : IEnumerable
    {
        private IEnumerator<string> current;

        public string SearchPath { get; set; }
        public string SearchPattern { get; set; }
        public bool SearchForFile { get; set; }
        public bool SearchForDirectory { get; set; }
        public bool ReturnStringType { get; set; }

        public IEnumerator GetEnumerator()
        {
            // Only one listing is kept per instance: each new enumeration disposes the previous
            // one before opening its own.
            Close();
            IEnumerable<string> entries;
            if (SearchForFile && SearchForDirectory)
                entries = Directory.EnumerateFileSystemEntries(SearchPath, SearchPattern);
            else if (SearchForDirectory)
                entries = Directory.EnumerateDirectories(SearchPath, SearchPattern);
            else if (SearchForFile)
                entries = Directory.EnumerateFiles(SearchPath, SearchPattern);
            else
                entries = new string[0];
            current = entries.GetEnumerator();
            return Enumerate(current);
        }

        public void Close()
        {
            if (current != null)
            {
                current.Dispose();
                current = null;
            }
        }

        /// <summary>
        /// Runs lazily and reads ReturnStringType as each entry is produced, so changing it
        /// mid-listing changes the later items.
        /// </summary>
        private IEnumerator Enumerate(IEnumerator<string> entries)
        {
            while (entries.MoveNext())
            {
                string path = entries.Current;
                if (ReturnStringType)
                    yield return Path.GetFileName(path);
                else if (Directory.Exists(path))
                    yield return new DirectoryInfo(path);
                else
                    yield return new FileInfo(path);
            }
        }
    }
}
