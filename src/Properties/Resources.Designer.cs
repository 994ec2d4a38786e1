namespace elnoTo.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager manager = new global::System.Resources.ResourceManager("elnoTo.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
        
        internal static string CachedFilesAddEnqueueTime {
            get { return ResourceManager.GetString("CachedFilesAddEnqueueTime", resourceCulture); }
        }
        
        internal static string LocalizedText02 {
            get { return ResourceManager.GetString("BQLTCritical", resourceCulture); }
        }
        
        internal static string TranscodeProfileAddMatchDLNAUDN {
            get { return ResourceManager.GetString("TranscodeProfileAddMatchDLNAUDN", resourceCulture); }
        }
        
        internal static string ConversionsAddDVDID {
            get { return ResourceManager.GetString("ConversionsAddDVDID", resourceCulture); }
        }
        
        internal static string ConversionsAddFlags {
            get { return ResourceManager.GetString("ConversionsAddFlags", resourceCulture); }
        }
        
        internal static string ConversionsAddProfile {
            get { return ResourceManager.GetString("ConversionsAddProfile", resourceCulture); }
        }
        
        internal static string ConversionsAddGuid {
            get { return ResourceManager.GetString("ConversionsAddGuid", resourceCulture); }
        }
        
        internal static string ConversionsAddTargetPersistentID {
            get { return ResourceManager.GetString("ConversionsAddTargetPersistentID", resourceCulture); }
        }
        
        internal static string LocalizedText09 {
            get { return ResourceManager.GetString("CriticalError253Error", resourceCulture); }
        }
        
        internal static string LocalizedText10 {
            get { return ResourceManager.GetString("CriticalFileNotFound", resourceCulture); }
        }
        
        internal static string LocalizedText11 {
            get { return ResourceManager.GetString("FileSizeNotExpected", resourceCulture); }
        }
        
        internal static string LocalizedText12 {
            get { return ResourceManager.GetString("iTunesWithQuicksandEnable", resourceCulture); }
        }
        
        internal static string LocalizedText13 {
            get { return ResourceManager.GetString("OiTunesEECSFailedTranscode", resourceCulture); }
        }
        
        internal static string CachedFilesCreate {
            get { return ResourceManager.GetString("CachedFilesCreate", resourceCulture); }
        }
        
        internal static string LocalizedText15 {
            get { return ResourceManager.GetString("PostPrcsCrrct", resourceCulture); }
        }
        
        internal static string ConversionsCreate {
            get { return ResourceManager.GetString("ConversionsCreate", resourceCulture); }
        }
        
        internal static string TranscodeProfileCreate {
            get { return ResourceManager.GetString("TranscodeProfileCreate", resourceCulture); }
        }
        
        internal static string LocalizedText18 {
            get { return ResourceManager.GetString("QuickSandIntegration", resourceCulture); }
        }
        
        internal static string QueueCreate {
            get { return ResourceManager.GetString("QueueCreate", resourceCulture); }
        }
        
        internal static string SyncItemsCreate {
            get { return ResourceManager.GetString("SyncItemsCreate", resourceCulture); }
        }
        
        internal static string SyncSubscriptionsCreate {
            get { return ResourceManager.GetString("SyncSubscriptionsCreate", resourceCulture); }
        }
        
        internal static string LocalizedText22 {
            get { return ResourceManager.GetString("ServerIsAvailable", resourceCulture); }
        }
        
        internal static string ConversionsRebuild {
            get { return ResourceManager.GetString("ConversionsRebuild", resourceCulture); }
        }
    }
}
