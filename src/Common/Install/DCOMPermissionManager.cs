namespace elnoTo.Common.Install
{
    /// <summary>
    /// Gives the service account the DCOM launch and access rights iTunes needs. There is no DCOM here: iTunes is
    /// reached without COM launch rights, so there is nothing to set.
    /// </summary>
    internal static class DCOMPermissionManager
    {
        public static bool Available()
        {
            // false tells callers there are no DCOM permissions to manage.
            return false;
        }

        public static bool SetITunesPermissions()
        {
            Logger.LogVerbose("There are no DCOM permissions to set on this system");
            // false: no permissions were set.
            return false;
        }
    }
}
