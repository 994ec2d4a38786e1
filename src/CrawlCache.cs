namespace AddLibraryToiTunes
{
	using System;
	using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The cache file holds one serialised CachedFile per line. FilesProcessed maps Filename to
    /// entry.
    /// </summary>
    public static class CrawlCache
    {
        public static Dictionary<string, CachedFile> FilesProcessed = new Dictionary<string, CachedFile>();

        /// <summary>
        /// Appends to the file only. FilesProcessed is not updated here.
        /// </summary>
        public static void AddToCacheProcessedFiles(string file, CachedFile fileToCache)
        {
            StreamWriter cacheFile = new StreamWriter(ConfigurationHelper.CacheFile, true);

            cacheFile.WriteLine(fileToCache.Serialise());
            cacheFile.Flush();
            cacheFile.Close();
            cacheFile.Dispose();
        }

        public static void RemoveFromCache(string file)
        {
            // A .tmp left by an interrupted run is removed first, because File.Move throws when
            // the target exists. The Move also throws when the cache file does not exist.
            if (File.Exists(ConfigurationHelper.CacheFile + ".tmp"))
                File.Delete(ConfigurationHelper.CacheFile + ".tmp");

            File.Move(ConfigurationHelper.CacheFile, ConfigurationHelper.CacheFile + ".tmp");

            StreamReader tempFile = new StreamReader(ConfigurationHelper.CacheFile + ".tmp");
            StreamWriter cacheFile = new StreamWriter(ConfigurationHelper.CacheFile);
            string line = "";

            try
            {
                while (!tempFile.EndOfStream)
                {
                    line = tempFile.ReadLine();
                    try
                    {
                        CachedFile c = new CachedFile(line);
                        // Case-insensitive, so every entry for this file is dropped whatever its
                        // case. Kept lines are rewritten through Serialise.
                        if (c.Filename.ToLower() != file.ToLower())
                        {
                            cacheFile.WriteLine(c.Serialise());
                        }
                    }
                    catch (Exception e)
                    {
                        // Keep the line as it is, and the lines after it
                        Logger.LogVerbose("Cannot process cache line: " + line + ".  Error is: " + e.ToString());
                        cacheFile.WriteLine(line);
                    }

                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Cannot process cache line: " + line + ".  Error is: " + e.ToString());
            }
            finally
            {
                // The writer is flushed and closed before the .tmp is deleted.
                tempFile.Close();
                cacheFile.Flush();
                cacheFile.Close();
                cacheFile.Dispose();
                tempFile.Dispose();

                // Remove the tempfile
                File.Delete(ConfigurationHelper.CacheFile + ".tmp");
            }
        }

        /// <summary>
        /// Failure to delete is only logged, so reading the cache still goes ahead.
        /// </summary>
        static void DeleteLegacyCache()
        {
            try
            {
                // New services create the cache in the systems local profile.
                // The server in midst of upgrade sometimes enumerated the old cache and re-added all files.
                if (File.Exists(ConfigurationHelper.UserSpecificDirectory + @"\iTunesHomeServer.cache"))
                {
                    File.Delete(ConfigurationHelper.UserSpecificDirectory + @"\iTunesHomeServer.cache");
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Cannot delete legacy cache - " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the number of entries marked Success, not the number of lines. FilesProcessed is
        /// replaced only when the cache file exists. Otherwise the current map is kept.
        /// </summary>
        public static int ReadCacheProcessedFiles()
        {
            int fileCount = 0;
            string cacheFile = ConfigurationHelper.CacheFile;

            DeleteLegacyCache();

            StreamReader file = null;
            
            try
            {
                if (File.Exists(cacheFile))
                {
                    FilesProcessed = new Dictionary<string, CachedFile>();
                    int numSuccessEntries = 0;
                    file = new StreamReader(cacheFile);
                    string line = "";
                    
                    try
                    {
                        while (!file.EndOfStream)
                        {
                            line = file.ReadLine();
                            try
                            {
                                CachedFile fileLine = new CachedFile(line);
                                // Keys compare case-sensitively here. A repeated Filename makes
                                // Add throw, the line is logged and skipped, and the first entry
                                // wins.
                                FilesProcessed.Add(fileLine.Filename, fileLine);

                                if (fileLine.Success)
                                {
                                    numSuccessEntries++;
                                }
                            }
                            catch (Exception e)
                            {
                                // Read on past the line
                                Logger.LogVerbose("Cannot read cache processed files - " + line + " - " + e.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogVerbose("Cannot read cache processed files - " + line + " - " + e.ToString());
                    }
                    finally
                    {
                        // We've completed the read of the entries, so infer success.
                        // It's inferred, because deleting the cache does not delete iTunes library itm/m4v etc
                        // If we purposely delete the Cache the originals will remain in iTunes causing duplicated entries.
                        // However, iTunes knows about the items in it's library and will not duplicate the entries.
                        fileCount = numSuccessEntries;
                        file.Close();
                        file.Dispose();
                        file = null;
                    }
                }
            }
            catch (Exception e)
            {
                // If we have a cache problem, delete it.
                // The risk of duplicate entries is mitigated as the iTunes library knows about the items that were
                // added previously.
                if (file != null)
                {
                    try
                    {
                        file.Close();
                    }
                    catch (Exception) { }
                    file.Dispose();
                }

                Logger.LogVerbose("Cannot read cache file - " + e.ToString());
                // The map and the file are dropped together so a later read does not reload the
                // broken cache.
                FilesProcessed.Clear();

                try
                {
                    File.Delete(cacheFile);
                }
                catch (Exception) { }
            }

            return fileCount;
        }
    }
}
