using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// The network drives of the machine (Windows networking, mpr): list the connected ones, connect a UNC path to a
	/// drive letter, disconnect one. Clients manage them over WCF (GetNetworkDrives, ConnectNetworkDrive,
	/// DisconnectNetworkDrive). The connect and disconnect calls answer null on success, else the error's text.
	/// </summary>
	static class NetworkShareUtils
	{
		private const int NO_ERROR = 0;
		private const int ERROR_NO_MORE_ITEMS = 259;
		private const int RESOURCE_CONNECTED = 1;
		private const int RESOURCETYPE_DISK = 1;
		private const int CONNECT_UPDATE_PROFILE = 1;

		/// <summary>A connected network resource.</summary>
		[DataContract]
		public class NetResource
		{
			/// <summary>The drive letter ("Z:"), or empty for a connection without one.</summary>
			[DataMember]
			public string LocalName { get; set; }

			/// <summary>The UNC path.</summary>
			[DataMember]
			public string RemoteName { get; set; }

			[DataMember]
			public string Comment { get; set; }

			[DataMember]
			public string Provider { get; set; }
		}

		/// <summary>
		/// Matches the Win32 NETRESOURCE layout field for field; a class, so PtrToStructure fills
		/// it in place and it is passed by reference.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private class NETRESOURCE
		{
			public int dwScope = 0;
			public int dwType = 0;
			public int dwDisplayType = 0;
			public int dwUsage = 0;
			public string lpLocalName = null;
			public string lpRemoteName = null;
			public string lpComment = null;
			public string lpProvider = null;
		}

		[DllImport("mpr", CharSet = CharSet.Unicode)]
		private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

		[DllImport("mpr", CharSet = CharSet.Unicode)]
		private static extern int WNetCancelConnection2(string name, int flags, bool force);

		[DllImport("mpr", CharSet = CharSet.Unicode)]
		private static extern int WNetOpenEnum(int scope, int type, int usage, IntPtr netResource, out IntPtr enumHandle);

		[DllImport("mpr", CharSet = CharSet.Unicode)]
		private static extern int WNetEnumResource(IntPtr enumHandle, ref int count, IntPtr buffer, ref int bufferSize);

		[DllImport("mpr")]
		private static extern int WNetCloseEnum(IntPtr enumHandle);

		/// <summary>The network drives connected now.</summary>
		public static List<NetResource> GetNetworkDrives()
		{
			List<NetResource> resources = new List<NetResource>();
			IntPtr handle;
			// Connected disk resources only; with RESOURCE_CONNECTED the container must be null,
			// hence IntPtr.Zero.
			int result = WNetOpenEnum(RESOURCE_CONNECTED, RESOURCETYPE_DISK, 0, IntPtr.Zero, out handle);
			if (result != NO_ERROR)
			{
				Logger.LogVerbose("WNetOpenEnum failed: " + ErrorText(result));
				return resources;
			}
			// 16 KB per call; entries that don't fit come in the next call.
			int bufferSize = 16384;
			IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
			try
			{
				while (true)
				{
					// -1 asks for as many entries as fit in the buffer.
					int count = -1;
					// Reset each round, since the call can overwrite it.
					int size = bufferSize;
					result = WNetEnumResource(handle, ref count, buffer, ref size);
					// ERROR_NO_MORE_ITEMS is the normal end; any other code is logged below.
					if (result != NO_ERROR)
						break;
					int structSize = Marshal.SizeOf(typeof(NETRESOURCE));
					for (int i = 0; i < count; i++)
					{
						NETRESOURCE nr = new NETRESOURCE();
						// The entries lie packed at the start of the buffer with their strings
						// after them, so entry i sits at i times the struct size.
						Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * structSize), nr);
						resources.Add(new NetResource { LocalName = nr.lpLocalName ?? "", RemoteName = nr.lpRemoteName, Comment = nr.lpComment, Provider = nr.lpProvider });
					}
				}
				if (result != ERROR_NO_MORE_ITEMS)
					Logger.LogVerbose("WNetEnumResource failed: " + ErrorText(result));
			}
			finally
			{
				// In finally, so an exception while reading still frees the buffer and closes the
				// enumeration.
				Marshal.FreeHGlobal(buffer);
				WNetCloseEnum(handle);
			}
			return resources;
		}

		/// <summary>Connects remoteUNC as localName (a drive letter, or "" for none); persistent: again at the next logon.</summary>
		public static string ConnectNetworkDrive(string localName, string remoteUNC, string username, string password, bool persistent)
		{
			NETRESOURCE nr = new NETRESOURCE();
			nr.dwType = RESOURCETYPE_DISK;
			// A null local name makes a connection without a drive letter.
			nr.lpLocalName = string.IsNullOrEmpty(localName) ? null : localName;
			nr.lpRemoteName = remoteUNC;
			int result = WNetAddConnection2(nr, password, username, persistent ? CONNECT_UPDATE_PROFILE : 0);
			if (result == NO_ERROR)
				return null;
			return ErrorText(result);
		}

		/// <summary>Disconnects a drive letter or UNC path, also for the next logons.</summary>
		public static string DisconnectNetworkDrive(string name)
		{
			// CONNECT_UPDATE_PROFILE also drops it from the remembered connections; force false
			// fails while files are open on it.
			int result = WNetCancelConnection2(name, CONNECT_UPDATE_PROFILE, false);
			if (result == NO_ERROR)
				return null;
			return ErrorText(result);
		}

		private static string ErrorText(int error)
		{
			// Win32Exception supplies the system message for the error code.
			return new System.ComponentModel.Win32Exception(error).Message;
		}
	}
}
