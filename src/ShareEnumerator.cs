/*
 * Lists a machine's shares through the netapi32 NetShareEnum call and turns each entry into a
 * Share. Helpers create the folders along a file path and remove emptied folders upward from a
 * given folder. GetShares first asks for level 2 entries, which include the local path, and falls
 * back to level 1 when access is denied. The native buffer is walked by the size of the matching
 * struct and freed in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;
using elnoTo.Common;

namespace elnoTo
{
	static class SharePathUtils
	{
		/// <summary>
		/// Every segment but the last is treated as a folder, so the last one, usually a file name,
		/// is never created. For four segments the first three prefixes are checked and created if
		/// missing. Segments are joined again with the string from GetCachedString(19206), and a
		/// failed create is logged while the loop goes on.
		/// </summary>
		public static void CreateDirectoryPath(string path)
		{
			var folders = path.Split(Path.DirectorySeparatorChar);
			string curr = "";
			for (int i = 0; i < folders.Length - 1; i++)
			{
				var item = folders[i];
				curr += (i == 0 ? "" : EmbeddedResourceLoader.GetCachedString(19206)) + item;
				bool folderExists = Directory.Exists(curr);
				if (!folderExists)
				{
					Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(44999) + curr);
					try
					{
						Directory.CreateDirectory(curr);
					}
					catch (Exception exc)
					{
						Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(44809) + curr + EmbeddedResourceLoader.GetCachedString(44886) + exc.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Walks upward from originFolder and deletes each folder that holds no files. It stops at
		/// newPath or at the first segment, which is never touched: for C:\x\y it checks C:\x\y,
		/// then C:\x, and stops before C:. Only files are counted, so a folder that still holds
		/// subfolders makes Directory.Delete throw. That error is logged and the walk goes on
		/// upward.
		/// </summary>
		public static void RemoveEmptyDirectory(string originFolder, string newPath)
		{
			var folders = originFolder.Split('\\');
			var path = originFolder;
			for (int i = folders.Length - 1; i > 0; i--)
			{
				var item = folders[i];
				// newPath is compared without regard to case, both against path as it is and
				// against path with GetCachedString(19206) appended, so either form stops the
				// walk.
				if (path.Equals(newPath, StringComparison.InvariantCultureIgnoreCase) || (path + EmbeddedResourceLoader.GetCachedString(19206)).Equals(newPath, StringComparison.InvariantCultureIgnoreCase))
					return;
				bool folderExists = Directory.Exists(path);
				if (folderExists)
				{
					var folder = new DirectoryInfo(path);
					if (folder.GetFiles().Length == 0)
					{
						try
						{
							Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(44871) + path);
							Directory.Delete(path);
						}
						catch (Exception exc)
						{
							Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(44685) + path + EmbeddedResourceLoader.GetCachedString(44886) + exc.ToString());
						}
					}
				}
				// Drops the last segment plus one character, which assumes a single-character
				// separator between segments.
				path = path.Substring(0, path.Length - item.Length - 1);
			}
		}
	}
	
	class ShareEnumerator
	{
		protected const int MaxPath = 260;
		protected const int LevelZero = 0;
		protected const int AccessDenied = 5;
		protected const int ErrorInvalidLevel = 124;
		protected const int ErrorMoreData = 234;
		protected const int NetNotStarted = 2250;
		protected const int LevelOne = 1;
		protected const int DefaultCapacity = 20;

		#region P/Invoke API declarations: mpr.dll

		[DllImport("mpr", CharSet = CharSet.Auto)]
		protected static extern int WNetGetUniversalName(
			string localPath,
			int infoLevel,
			ref UniversalNameInfo buffer,
			ref int bufferSize
		);

		#endregion

		[DllImport("mpr", CharSet = CharSet.Auto)]
		protected static extern int WNetGetUniversalName(
			string localPath,
			int infoLevel,
			IntPtr buffer,
			ref int bufferSize
		);
		#region P/Invoke API declaration: netapi32.dll, SVRAPI.DLL

		[DllImport("netapi32", CharSet = CharSet.Unicode)]
		protected static extern int NetShareEnum(
			string serverName,
			int level,
			out IntPtr bufPtr,
			int prefMaxLength,
			out int entriesRead,
			out int totalEntries,
			ref int resumeHandle
		);

		[DllImport("svrapi", CharSet = CharSet.Ansi)]
		protected static extern int NetShareEnum(
			[MarshalAs(UnmanagedType.LPTStr)] string serverName,
			int level,
			IntPtr bufPtr,
			ushort bufferSize,
			out ushort entriesRead,
			out ushort totalEntries
		);

		[DllImport("netapi32")]
		protected static extern int NetApiBufferFree(
			IntPtr buffer
		);
		#endregion

		#region Non-P/Invoke API

		public Shares GetLocalShares()
		{
			return GetShares(EmbeddedResourceLoader.GetCachedString(44750));
		}

		public Shares GetShares(string serverName)
		{
			Shares shares = new Shares();
			int level = 2;
			int nRead = 0;
			int nTotal = 0;
			int nResume = 0;
			IntPtr bufPtr = IntPtr.Zero;

			try
			{
				// A preferred maximum length of -1 asks the API to allocate a buffer for all
				// entries at once, so one call returns everything and nResume is not passed again.
				uint res = (uint)NetShareEnum(
				   serverName,
				   level,
				   out bufPtr,
				   -1,
				   out nRead,
				   out nTotal,
				   ref nResume
				);

				// Level 1 entries carry no path, so for them Path is filled with a fixed cached
				// string.
				if (AccessDenied == res)
				{
					//  current user doesn't have enough permission? try level 1
					level = LevelOne;
					res = (uint)NetShareEnum(
				   serverName,
				   level,
				   out bufPtr,
				   -1,
				   out nRead,
				   out nTotal,
				   ref nResume);
				}

				// Any other result code, or zero entries, leaves the list empty, and API failures
				// raise no exception.
				if (res == 0 && nRead > 0)
				{
					Type tp = level == 2 ? typeof(NetShareInfo2) : typeof(NetShareInfo1);
					int nStructSize = Marshal.SizeOf(tp);

					// Entries lie back to back, so each step adds the size that Marshal.SizeOf
					// gives for the struct chosen for the level actually used.
					long pItr = bufPtr.ToInt64();
					for (int i = 0; i < nRead; i++, pItr += nStructSize)
					{
						IntPtr p = new IntPtr(pItr);

						if (level == LevelOne)
						{
							NetShareInfo1 si = (NetShareInfo1)Marshal.PtrToStructure(p, tp);

							Share share = new Share();
							share.Name = si.NetName;
							share.QualifiedName = System.Environment.MachineName + EmbeddedResourceLoader.GetCachedString(19206) + share.Name;
							share.Path = EmbeddedResourceLoader.GetCachedString(310);
							share.ShareType = si.ShareType;
							share.Comment = si.Remark;
							shares.Add(share);
						}
						else
						{
							NetShareInfo2 si = (NetShareInfo2)Marshal.PtrToStructure(p, tp);

							Share share = new Share();
							share.Name = si.NetName;
							share.QualifiedName = System.Environment.MachineName + EmbeddedResourceLoader.GetCachedString(19206) + share.Name;
							share.Path = si.Path;
							share.ShareType = si.ShareType;
							share.Comment = si.Remark;
							shares.Add(share);
						}
					}
				}
			}
			finally
			{
				// The API allocates the buffer, which must be released with NetApiBufferFree, and
				// here it is released even when marshalling throws.
				if (IntPtr.Zero != bufPtr) NetApiBufferFree(bufPtr);
			}

			return shares;
		} 
		#endregion

		#region Win95/NT specific stuff

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		protected struct LegacyShareInfo
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
			public string NetName;
			public byte RawType;
			public ushort Permissions;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string Remark;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string Path;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
			public string Password;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
			public string Reserved;

			public Share.ShareTypes ShareType
			{
				get
				{
					// mask off high order bit before returning value
					return (Share.ShareTypes)(RawType & 0x7F);
				}
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		protected struct NetShareInfo1Legacy
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
			public string NetName;
			public byte RawType;
			public ushort TypeFlags;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string Remark;

			public Share.ShareTypes ShareType
			{
				get
				{
					// mask off high order bit before returning value
					return (Share.ShareTypes)(TypeFlags & 0x7FFF);
				}
			}
		}

		#endregion

		#region Windows NT/2000/XP specific stuff

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		protected struct UniversalNameInfo
		{
			[MarshalAs(UnmanagedType.LPTStr)]
			public string Name;
		}

		// used with NetShareEnum Win32 API call under NT, 2000 and XP
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		protected struct NetShareInfo2
		{
			/// <summary>
			/// Field order mirrors the level 2 record that NetShareEnum returns. The string fields
			/// are pointers, which PtrToStructure turns into managed strings.
			/// </summary>
			[MarshalAs(UnmanagedType.LPWStr)]
			public string NetName;
			/// <summary>
			/// The type can combine a base value with the Special or Temporary flags. An
			/// administrative share such as C$ reports Special over the Disk base value 0.
			/// </summary>
			public Share.ShareTypes ShareType;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Remark;
			public int Permissions;
			public int MaxUses;
			public int CurrentUses;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Path;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Password;
		}
		// used with NetShareEnum Win32 API call under NT, 2000 and XP
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		protected struct NetShareInfo1
		{
			/// <summary>
			/// The first three fields match those of NetShareInfo2, so the level 1 record is a
			/// prefix of the level 2 one.
			/// </summary>
			[MarshalAs(UnmanagedType.LPWStr)]
			public string NetName;
			public Share.ShareTypes ShareType;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Remark;
		}
		#endregion
	}
}
