using System;
using elnoTo.Common;

namespace elnoTo
{
    internal class ActivationClient
    {
        private LicenseRecord license = null;
        private ActivationError lastActivationError = ActivationError.Success;

        public LicenseRecord Backend
        {
            get { return this.license; }
        }

        public int ActivationCode
        {
            get { return (int)DynamicMethodCache.Invoke(1956989, this, null); }
        }

        public FunctionCapabilities Capabilities
        {
            get { return (FunctionCapabilities)DynamicMethodCache.Invoke(1956877, this, null); }
        }

        public ActivationError GetActivationError()
        {
            return (ActivationError)DynamicMethodCache.Invoke(1950586, this, null);
        }

        public ActivationError LastActivationError
        {
            get { return this.lastActivationError; }
        }

        public ActivationError ActivateLicense(string code)
        {
            return (ActivationError)DynamicMethodCache.Invoke(1950559, this, new object[] { code });
        }

        public void Deactivate()
        {
            DynamicMethodCache.Invoke(1951707, this, null);
        }

        public void Refresh()
        {
            DynamicMethodCache.Invoke(1951268, this, null);
        }

        public void SetAutoRenew(bool enabled)
        {
            DynamicMethodCache.Invoke(1951236, this, new object[] { enabled });
        }

        private static LicenseRecord LoadLicense(string data)
        {
            return (LicenseRecord)DynamicMethodCache.Invoke(1950969, null, new object[] { data });
        }

        public bool IsActivated
        {
            get { return (bool)DynamicMethodCache.Invoke(1952627, this, null); }
        }

        public static DateTime GetServerTime()
        {
            return (DateTime)DynamicMethodCache.Invoke(1952512, null, null);
        }
    }
}
