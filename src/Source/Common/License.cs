using System;
using System.ServiceModel;
using elnoTo.Common;

namespace elnoTo.License
{
	static class LicenseDates
	{

		private static DateTime _CachedBuildDate = DateTime.MinValue;

		public static DateTime GetLicenseDate()
		{
			return (DateTime)DynamicMethodCache.Invoke(1954786, null, null);
		}

		struct LicenseHeader
		{
			public ushort FormatVersion;
			public ushort Flags;
			public uint Timestamp;
			public uint Serial;
			public uint Checksum;
			public ushort Reserved1;
			public ushort Reserved2;
		}
	}

	static class LicenseActivationClientFactory
	{
		public static elnoTo.Weldelin.LicenseActivation.LicenseActivationSoapClient CreateActivationClient()
		{
			elnoTo.Weldelin.LicenseActivation.LicenseActivationSoapClient activationservice = null;

			activationservice = new elnoTo.Weldelin.LicenseActivation.LicenseActivationSoapClient(new BasicHttpBinding(BasicHttpSecurityMode.None), ConfigurationStatic.LicenseActivationURL);

			return activationservice;
		}
	}
}
