/*
 * Groups cached files per playlist under grouping kinds such as album, artist, composer, genre and
 * TV series, keyed by fields read from each file. The nested map goes from playlist id to
 * GroupKind to a composite key string to an Index holding the group's files and count. AddFile and
 * RemoveFile maintain one kind at a time, and the Indexes methods loop over the kinds. ReindexFile
 * removes before adding, so a file whose fields changed moves to its new group. GetIndexes and
 * GetFiles return null for a playlist or kind never indexed.
 */
using elnoTo.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elnoTo.DAO
{
    class CachedFileIndex
    {
        /// <summary>
        /// AddFile creates the inner dictionaries on demand, and only Clear removes them.
        /// RemoveFile drops only empty groups at the innermost level.
        /// </summary>
        Dictionary<ulong, Dictionary<GroupKind, Dictionary<string, Index>>> masterIndex = new Dictionary<ulong, Dictionary<GroupKind, Dictionary<string, Index>>>();

        /// <summary>
        /// Returns one part of the key. Part 1 is the main field of the kind. Part 2 is the album
        /// artist for albums, the series number as text for TV series, and empty otherwise. Part 3
        /// is always empty, and unhandled kinds fall through to empty. Example: album "Blue" with
        /// album artist "Band" gives "Blue", "Band", "" and the composite key "Blue~Band~".
        /// </summary>
        string GetKey(CachedFile file, GroupKind k, int keyNumber)
        {
            switch (keyNumber)
            {
                case 1:
                    switch (k)
                    {
                        case GroupKind.Album:
                            return file.Album;
                        case GroupKind.Artist:
                            return file.Artist;
                        case GroupKind.Composer:
                            return file.Composer;
                        case GroupKind.Genre:
                            return file.Genre;
                        case GroupKind.TvSeries:
                            return file.Programme;
                    }
                    break;
                case 2:
                    if (k == GroupKind.Album)
                        return file.AlbumArtist;
                    else if (k == GroupKind.TvSeries)
                        return file.SeriesNumber.ToString();
                    else
                        return "";
                case 3:
                    return "";
            }
            return "";
        }

        public void Clear()
        {
            masterIndex.Clear();
        }

        /// <summary>
        /// Does nothing when the playlist or kind was never indexed or the file is in no group.
        /// Matching is by PersistentID, not by reference.
        /// </summary>
        public void RemoveFile(GroupKind groupKind, ulong playlistId, CachedFile trackToRemove)
        {
            if (!masterIndex.TryGetValue(playlistId, out Dictionary<GroupKind, Dictionary<string, Index>> groupings))
                return;

            if (!groupings.TryGetValue(groupKind, out Dictionary<string, Index> indexes))
                return;

            Index existingIndex = null;

            string key1 = GetKey(trackToRemove, groupKind, 1);
            string key2 = GetKey(trackToRemove, groupKind, 2);
            string key3 = GetKey(trackToRemove, groupKind, 3);

            string key = key1 + "~" + key2 + "~" + key3;

            //A track whose grouping fields changed is still in the group of its old ones
            if (!indexes.TryGetValue(key, out existingIndex) || !existingIndex.CachedFiles.Any(item => item.PersistentID == trackToRemove.PersistentID))
            {
                // Falls back to scanning every group of this kind for the PersistentID. The key is
                // then rebuilt from the found group's stored parts, so the lookup and removal
                // below use that group.
                existingIndex = indexes.Values.FirstOrDefault(index => index.CachedFiles.Any(item => item.PersistentID == trackToRemove.PersistentID));
                if (existingIndex == null)
                    return;
                key = existingIndex.Key1 + "~" + existingIndex.Key2 + "~" + existingIndex.Key3;
            }

            // Both paths above leave this key present in the dictionary.
            existingIndex = indexes[key];

            CachedFile removalItem = null;
            foreach (var item in existingIndex.CachedFiles)
            {
                if (item.PersistentID == trackToRemove.PersistentID)
                {
                    removalItem = item;
                    break;
                }
            }

            if (removalItem == null)
                Logger.LogVerbose("Error! Existing index did not contain track after search");
            else
                existingIndex.CachedFiles.Remove(removalItem);

            // Count is set from the list length rather than decremented.
            existingIndex.Count = existingIndex.CachedFiles.Count;

            if (existingIndex.Count == 0) //must go last as it removes the key
                indexes.Remove(key);
        }

        /// <summary>
        /// Removal runs first and searches by PersistentID, so the file leaves its old group before
        /// AddFile places it under the key built from its current fields. For a file not yet
        /// indexed, this only adds it.
        /// </summary>
        public void ReindexFile(GroupKind groupKind, ulong playlistId, CachedFile file)
        {
            RemoveFile(groupKind, playlistId, file);
            AddFile(groupKind, playlistId, file);
        }

        public void ReplaceFileInIndexes(ulong playlistId, CachedFile file)
        {
            // Iterates every GroupKind value from Album to TvSeries in numeric order, so it relies
            // on those two values bounding the kinds to index.
            for (GroupKind kind = GroupKind.Album; kind <= GroupKind.TvSeries; kind++)
                ReindexFile(kind, playlistId, file);
        }

        public void RemoveFileFromIndexes(ulong playlistId, CachedFile file)
        {
            for (GroupKind kind = GroupKind.Album; kind <= GroupKind.TvSeries; kind++)
                RemoveFile(kind, playlistId, file);
        }

        public void AddFileToIndexes(ulong playlistId, CachedFile file)
        {
            for (GroupKind kind = GroupKind.Album; kind <= GroupKind.TvSeries; kind++)
                AddFile(kind, playlistId, file);
        }

        /// <summary>
        /// Creates missing playlist and kind maps on demand. A new group takes its PersistentID and
        /// LastModifiedDate from the first file added to it. There is no duplicate check, so adding
        /// the same file twice lists it twice with a count of 2.
        /// </summary>
        public void AddFile(GroupKind groupKind, ulong playlistId, CachedFile trackToAdd)
        {
            if (!masterIndex.TryGetValue(playlistId, out Dictionary<GroupKind, Dictionary<string, Index>> groupings))
            {
                groupings = new Dictionary<GroupKind, Dictionary<string, Index>>();
                masterIndex.Add(playlistId, groupings);
            }

            if (!groupings.TryGetValue(groupKind, out Dictionary<string, Index> indexes))
            {
                indexes = new Dictionary<string, Index>();
                groupings.Add(groupKind, indexes);
            }

            Index existingIndex = null;

            string key1 = GetKey(trackToAdd, groupKind, 1);
            string key2 = GetKey(trackToAdd, groupKind, 2);
            string key3 = GetKey(trackToAdd, groupKind, 3);

            string key = key1 + "~" + key2 + "~" + key3;

            if (!indexes.TryGetValue(key, out existingIndex))
            {
                existingIndex = new Index();
                existingIndex.Count = 0;
                existingIndex.PersistentID = trackToAdd.PersistentID;
                existingIndex.LastModifiedDate = trackToAdd.LastModifiedDate;
                existingIndex.PlaylistPersistentID = playlistId;
                existingIndex.Key1 = key1;
                existingIndex.Key2 = key2;
                existingIndex.Key3 = key3;

                indexes.Add(key, existingIndex);
            }
            else
                existingIndex = indexes[key];

            // Count is incremented here, while RemoveFile recomputes it from CachedFiles.
            existingIndex.Count += 1;

            existingIndex.CachedFiles.Add(trackToAdd);
        }

        /// <summary>
        /// minCount is inclusive. For example, minCount 2 with maxCount 0 returns every group
        /// holding at least two files, as a new list of the Index objects.
        /// </summary>
        public List<Index> GetIndexes(ulong playlistId, GroupKind groupKind, int minCount, int maxCount)
        {
            Dictionary<GroupKind, Dictionary<string, Index>> indexes;
            Dictionary<string, Index> matchingIndexes;

            if (!masterIndex.TryGetValue(playlistId, out indexes))
                return null;

            if (!indexes.TryGetValue(groupKind, out matchingIndexes))
                return null;

            //A bound of 0 is no bound
            return matchingIndexes.Values.Where(index => index.Count >= minCount && (maxCount <= 0 || index.Count <= maxCount)).ToList();
        }

        /// <summary>
        /// Builds the same tilde-joined key as AddFile, so callers pass the three parts as stored
        /// on an Index, including the empty third part. An unmatched key gives null.
        /// </summary>
        public List<CachedFile> GetFiles(ulong playlistId, GroupKind groupKind, string key1, string key2, string key3)
        {
            Dictionary<GroupKind, Dictionary<string, Index>> indexes;
            Dictionary<string, Index> matchingIndexes;

            if (!masterIndex.TryGetValue(playlistId, out indexes))
                return null;

            if (!indexes.TryGetValue(groupKind, out matchingIndexes))
                return null;

            string key = key1 + "~" + key2 + "~" + key3;

            Index indexItem = null;

            if (matchingIndexes.TryGetValue(key, out indexItem))
                return indexItem.CachedFiles;
            else
                return null;
        }

    }
}
