/*
 * Reads this assembly's build time from its PE header and caches it for IsCurrent checks. Also
 * builds the SOAP client for the license activation service.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using elnoTo.Common;

namespace elnoTo.License
{
	static class LicenseDates
	{

		private static DateTime _CachedBuildDate = DateTime.MinValue;

		public static DateTime GetLicenseDate()
		{
			// the build date: the link time stamp in the PE file header of this assembly
			if (_CachedBuildDate == DateTime.MinValue)
			{
				// Only the first 2048 bytes are read, so the PE header must begin within them. The
				// Int32 at offset 0x3C holds the header's offset, and the extra 4 skips the PE
				// signature.
				byte[] buffer = new byte[2048];
				using (FileStream stream = new FileStream(typeof(LicenseDates).Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					stream.Read(buffer, 0, buffer.Length);
				}
				int peOffset = BitConverter.ToInt32(buffer, 0x3C);
				GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
				try
				{
					LicenseHeader header = (LicenseHeader)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + peOffset + 4, typeof(LicenseHeader));
					// Timestamp counts seconds from the epoch set on this line, so a value of
					// 86400 lands exactly one day after it. The result is then shifted to local
					// time.
					_CachedBuildDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(header.Timestamp).ToLocalTime();
				}
				finally
				{
					handle.Free();
				}
			}
			return _CachedBuildDate;
		}

		/// <summary>
		/// Field order and sizes must match the PE file header, where the time stamp sits at offset
		/// 4, after two 16-bit fields.
		/// </summary>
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

			// BasicHttpSecurityMode.None accepts only an http URL. Each call returns a new client,
			// which the caller owns.
			activationservice = new elnoTo.Weldelin.LicenseActivation.LicenseActivationSoapClient(new BasicHttpBinding(BasicHttpSecurityMode.None), ConfigurationStatic.LicenseActivationURL);

			return activationservice;
		}
	}
}
