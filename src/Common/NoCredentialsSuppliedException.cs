using System;

namespace elnoTo.Common
{
    /// <summary>The user cancelled the service account dialog while the service was being installed.</summary>
    public class NoCredentialsSuppliedException : Exception
    {
        /// <summary>
        /// The text is always the same; callers tell this case by its type.
        /// </summary>
        public NoCredentialsSuppliedException()
            : base("No credentials were supplied for the service account")
        {
        }
    }
}
