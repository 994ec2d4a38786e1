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
        
        internal static string LocalizedText01 {
            get { return ResourceManager.GetString("BQLTCritICalCOMObjectsFailedTranscode", resourceCulture); }
        }
        
        internal static string LocalizedText02 {
            get { return ResourceManager.GetString("BQLTCritical", resourceCulture); }
        }
        
        internal static string LocalizedText03 {
            get { return ResourceManager.GetString("CritICalCOMObjectsFailedTranscode", resourceCulture); }
        }
        
        internal static string LocalizedText04 {
            get { return ResourceManager.GetString("CriticalComponent", resourceCulture); }
        }
        
        internal static string LocalizedText05 {
            get { return ResourceManager.GetString("CriticalComponentException", resourceCulture); }
        }
        
        internal static string LocalizedText06 {
            get { return ResourceManager.GetString("CriticalComponentNotFunctioning", resourceCulture); }
        }
        
        internal static string LocalizedText07 {
            get { return ResourceManager.GetString("CriticalComponentOK", resourceCulture); }
        }
        
        internal static string LocalizedText08 {
            get { return ResourceManager.GetString("CriticalError253", resourceCulture); }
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
        
        internal static string LocalizedText14 {
            get { return ResourceManager.GetString("OiTunesEECSStart", resourceCulture); }
        }
        
        internal static string LocalizedText15 {
            get { return ResourceManager.GetString("PostPrcsCrrct", resourceCulture); }
        }
        
        internal static string LocalizedText16 {
            get { return ResourceManager.GetString("PostPrcsCrrctCrt", resourceCulture); }
        }
        
        internal static string LocalizedText17 {
            get { return ResourceManager.GetString("QTPlayerCouldNotPlay", resourceCulture); }
        }
        
        internal static string LocalizedText18 {
            get { return ResourceManager.GetString("QuickSandIntegration", resourceCulture); }
        }
        
        internal static string LocalizedText19 {
            get { return ResourceManager.GetString("RequestTimeoutFormatString", resourceCulture); }
        }
        
        internal static string LocalizedText20 {
            get { return ResourceManager.GetString("ServerAvailabilityFormatString", resourceCulture); }
        }
        
        internal static string LocalizedText21 {
            get { return ResourceManager.GetString("ServerExceptionFormatString", resourceCulture); }
        }
        
        internal static string LocalizedText22 {
            get { return ResourceManager.GetString("ServerIsAvailable", resourceCulture); }
        }
        
        internal static string LocalizedText23 {
            get { return ResourceManager.GetString("ServerIsTimedOut", resourceCulture); }
        }
    }
}
