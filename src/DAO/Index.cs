/*
 * Plain data record of three string keys, a modification time, a count, two unsigned 64-bit
 * identifiers and a cached-file list, which the constructor creates empty so callers can add
 * without a null check.
 */
using System;
using System.Collections.Generic;
using elnoTo.Common;
using System.Data.SqlServerCe;
using System.Data.Common;

namespace elnoTo.DAO
{
    public class Index
    {
        public string Key1 { get; set; }
        public string Key2 { get; set; }
        public string Key3 { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public long Count { get; set; }
        public ulong PlaylistPersistentID { get; set; }
        public ulong PersistentID { get; set; }
        public List<CachedFile> CachedFiles { get; set; }

        public Index()
        {
            CachedFiles = new List<CachedFile>();
        }
    }
}
