using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using elnoTo.Common;

namespace elnoTo
{
    /// <summary>
    /// The folders the server watches for new media (ServerState.WatchFolders). They are kept in the setting "WatchFolders"
    /// (settings.xml) as DataContract XML; the success/failure counts come from the cached-files store.
    /// </summary>
    class WatchFolderRepository
    {
        private const string SettingName = "WatchFolders";

        /// <summary>
        /// Guarded by lock(this); every read and change of the list takes it.
        /// </summary>
        private List<WatchFolder> watchFolders = new List<WatchFolder>();

        public WatchFolderRepository()
        {
            watchFolders = Load();
        }

        public List<WatchFolder> WatchFolders
        {
            // Callers get a copy of the list and may enumerate it without the lock. The
            // WatchFolder objects in it are shared, not copied.
            get { lock (this) { return new List<WatchFolder>(watchFolders); } }
        }

        #region Finding a watch folder

        /// <summary>The watch folder that is, or holds, the path.</summary>
        public WatchFolder GetWatchFolder(string path)
        {
            return GetWatchFolderByPath(path, true);
        }

        /// <summary>The watch folder that is the path, or (includeSubFolders) the innermost one that holds it.</summary>
        public WatchFolder GetWatchFolderByPath(string path, bool includeSubFolders)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            // Trailing separators are dropped, so "C:\Media\" and "C:\Media" compare equal.
            string wanted = Normalise(path);
            WatchFolder found = null;
            lock (this)
            {
                foreach (WatchFolder folder in watchFolders)
                {
                    if (string.IsNullOrEmpty(folder.Folder))
                    {
                        continue;
                    }
                    string root = Normalise(folder.Folder);
                    // An exact match returns at once, ahead of any folder that merely contains the
                    // path.
                    if (string.Equals(wanted, root, StringComparison.OrdinalIgnoreCase))
                    {
                        return folder;
                    }
                    // The appended separator keeps "C:\Media2" from matching the root "C:\Media".
                    if (includeSubFolders
                        && wanted.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && (found == null || root.Length > Normalise(found.Folder).Length))
                    {
                        found = folder;
                    }
                }
            }
            return found;
        }

        #endregion

        #region Changing the list

        public void AddWatchFolder(WatchFolder watchFolder)
        {
            Logger.LogVerbose("Adding watch folder " + watchFolder.Folder);
            lock (this)
            {
                // A folder with the same normalised path (case ignored) is replaced, so duplicates
                // never build up.
                watchFolders.RemoveAll(folder => SameFolder(folder, watchFolder));
                watchFolders.Add(watchFolder);
                // Saving inside the lock keeps the stored XML in step with the list.
                Save();
            }
            // Counting runs outside the lock and only touches the new folder.
            CountFiles(watchFolder);
        }

        public void RemoveWatchFolder(WatchFolder watchFolder)
        {
            Logger.LogVerbose("Removing watch folder " + watchFolder.Folder);
            lock (this)
            {
                watchFolders.RemoveAll(folder => SameFolder(folder, watchFolder));
                Save();
            }
        }

        /// <summary>Reads the list again and recounts each folder's imported and failed files.</summary>
        public void RefreshWatchFolders()
        {
            lock (this)
            {
                // The list is rebuilt from the stored setting, so the counts are set again on the
                // fresh objects.
                List<WatchFolder> folders = Load();
                foreach (WatchFolder folder in folders)
                {
                    CountFiles(folder);
                }
                watchFolders = folders;
            }
        }

        #endregion

        #region Settings

        private static void CountFiles(WatchFolder folder)
        {
            // Before the cached-files store exists, counts are left as they are.
            if (ServerState.CachedFiles == null)
            {
                return;
            }
            folder.TracksSuccess = ServerState.CachedFiles.CountFiles(folder, true);
            // Failures are the second count less the successes: 10 and 7 give 3.
            folder.TracksFailure = ServerState.CachedFiles.CountFiles(folder, false) - folder.TracksSuccess;
        }

        private static bool SameFolder(WatchFolder a, WatchFolder b)
        {
            return string.Equals(Normalise(a.Folder ?? ""), Normalise(b.Folder ?? ""), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalise(string path)
        {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A path made only of separators, such as "/", keeps its first character so that a
            // root stays a root.
            return trimmed == "" ? path.Substring(0, 1) : trimmed;
        }

        private static List<WatchFolder> Load()
        {
            // No stored setting gives an empty list.
            string xml = ServerState.Config.GetParameter(SettingName);
            if (string.IsNullOrEmpty(xml))
            {
                return new List<WatchFolder>();
            }
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                {
                    return (List<WatchFolder>)new DataContractSerializer(typeof(List<WatchFolder>)).ReadObject(reader);
                }
            }
            catch (Exception e)
            {
                // Unreadable XML gives an empty list, and the next Save overwrites the setting.
                Logger.LogVerbose("The watch folder list could not be read: " + e.ToString());
                return new List<WatchFolder>();
            }
        }

        private void Save()
        {
            StringBuilder xml = new StringBuilder();
            // The stored string has no XML declaration.
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(typeof(List<WatchFolder>)).WriteObject(writer, watchFolders);
            }
            ServerState.Config.SetParameter(SettingName, xml.ToString());
        }

        #endregion
    }
}
