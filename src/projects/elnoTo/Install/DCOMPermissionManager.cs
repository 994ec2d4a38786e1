using System;

namespace elnoTo.Common.Install
{
    /// <summary>
    /// Gives the service account the DCOM launch and access rights iTunes needs. What this takes here comes with issue #13.
    /// </summary>
    internal static class DCOMPermissionManager
    {
        public static bool Available()
        {
            throw new NotImplementedException("issue #13");
        }

        public static bool SetITunesPermissions()
        {
            throw new NotImplementedException("issue #13");
        }
    }
}
