/*
 * Each property looks up the string whose resource key matches its own name, through
 * ResourceManager and resourceCulture, on every read. Nothing is cached here. A key with no entry
 * in the resources gives null rather than an exception, and the callers get that null in place of
 * SQL.
 */
namespace elnoTo.Properties {
    // The SQL statements of the queue and sync-item stores (texts in Properties/Resources.resx under the same names).
    internal partial class Resources {
        /// <summary>QueueStore.InsertItem</summary>
        internal static string QueueInsert {
            // When resourceCulture is null, GetString uses the current thread's UI culture, so the
            // text that comes back can depend on the calling thread.
            get { return ResourceManager.GetString("QueueInsert", resourceCulture); }
        }

        /// <summary>QueueStore.UpdateStatus</summary>
        internal static string QueueUpdateItem {
            get { return ResourceManager.GetString("QueueUpdateItem", resourceCulture); }
        }

        /// <summary>QueueStore.GetNextItem</summary>
        internal static string QueueDequeue {
            get { return ResourceManager.GetString("QueueDequeue", resourceCulture); }
        }

        /// <summary>QueueStore.FindItem</summary>
        internal static string QueueGetItem {
            get { return ResourceManager.GetString("QueueGetItem", resourceCulture); }
        }

        /// <summary>QueueStore.LogAllItems</summary>
        internal static string QueueLogItems {
            get { return ResourceManager.GetString("QueueLogItems", resourceCulture); }
        }

        /// <summary>QueueStore.CountItems</summary>
        internal static string QueueGetSize {
            get { return ResourceManager.GetString("QueueGetSize", resourceCulture); }
        }

        /// <summary>QueueStore.ClearQueue</summary>
        internal static string QueueClearQueue {
            get { return ResourceManager.GetString("QueueClearQueue", resourceCulture); }
        }

        /// <summary>QueueStore.ClearQueueByStatus (appended to QueueClearQueue)</summary>
        internal static string QueueClearQueueSkipEntryType {
            get { return ResourceManager.GetString("QueueClearQueueSkipEntryType", resourceCulture); }
        }

        /// <summary>QueueStore.DeleteItem</summary>
        internal static string QueueRemoveItem {
            get { return ResourceManager.GetString("QueueRemoveItem", resourceCulture); }
        }

        /// <summary>SyncStore.InsertItem</summary>
        internal static string InsertItem {
            // The sync-item keys carry no Queue prefix. Lookup is by this exact string and is
            // case-sensitive, so renaming a resx entry breaks the property that reads it.
            get { return ResourceManager.GetString("InsertItem", resourceCulture); }
        }

        /// <summary>SyncStore.UpdateItem</summary>
        internal static string UpdateItem {
            get { return ResourceManager.GetString("UpdateItem", resourceCulture); }
        }

        /// <summary>SyncStore.RemoveItems (logged)</summary>
        internal static string UpdateStatuses {
            get { return ResourceManager.GetString("UpdateStatuses", resourceCulture); }
        }

        /// <summary>SyncStore.DeleteItem</summary>
        internal static string DeleteTransfers {
            get { return ResourceManager.GetString("DeleteTransfers", resourceCulture); }
        }
    }
}
