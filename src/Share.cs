using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace elnoTo
{
	/// <summary>A share of this machine (ShareEnumerator.GetShares), sent to clients (GetLocalShares).</summary>
	[DataContract]
	public class Share
	{
		/// <summary>The type of a share as NetShareEnum gives it (STYPE_*).</summary>
		[Flags]
		[DataContract]
		public enum ShareTypes : uint
		{
			/// <summary>
			/// Disk to IPC are plain values 0–3, not bits. Temporary and Special are high bits that
			/// combine with them, so test the base type by masking them off.
			/// </summary>
			[EnumMember] Disk = 0,
			[EnumMember] Printer = 1,
			[EnumMember] Device = 2,
			[EnumMember] IPC = 3,
			[EnumMember] Temporary = 0x40000000,
			[EnumMember] Special = 0x80000000
		}

		/// <summary>The share's name.</summary>
		[DataMember]
		public string Name { get; set; }

		/// <summary>The share's name with the machine's.</summary>
		[DataMember]
		public string QualifiedName { get; set; }

		/// <summary>The local folder the share gives.</summary>
		[DataMember]
		public string Path { get; set; }

		/// <summary>
		/// Holds the share's remark.
		/// </summary>
		[DataMember]
		public string Comment { get; set; }

		[DataMember]
		public ShareTypes ShareType { get; set; }

		/// <summary>
		/// Lists and logs show a share by its qualified name.
		/// </summary>
		public override string ToString()
		{
			return QualifiedName;
		}
	}

	/// <summary>The shares of a machine.</summary>
	[CollectionDataContract]
	public class Shares : List<Share>
	{
	}
}
