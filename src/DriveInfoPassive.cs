using System;
using System.IO;
using System.Runtime.Serialization;

namespace elnoTo
{
	/// <summary>
	/// What a client needs to know of a drive of this machine (GetDrives), read once: a drive that is not ready (an
	/// empty optical drive, a disconnected network drive) is listed with its name and type only and is not touched again.
	/// </summary>
	[DataContract]
	public class DriveInfoPassive
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public DriveType DriveType { get; set; }

		[DataMember]
		public bool IsReady { get; set; }

		[DataMember]
		public string VolumeLabel { get; set; }

		[DataMember]
		public string DriveFormat { get; set; }

		[DataMember]
		public long TotalSize { get; set; }

		[DataMember]
		public long AvailableFreeSpace { get; set; }

		public static DriveInfoPassive[] GetDrives()
		{
			DriveInfo[] drives = DriveInfo.GetDrives();
			DriveInfoPassive[] result = new DriveInfoPassive[drives.Length];
			for (int i = 0; i < drives.Length; i++)
			{
				DriveInfo drive = drives[i];
				DriveInfoPassive passive = new DriveInfoPassive();
				// Name and DriveType are copied before the try, so a drive that fails to read is
				// still listed with them.
				passive.Name = drive.Name;
				passive.DriveType = drive.DriveType;
				try
				{
					// Reading IsReady or the volume properties can throw, and any failure marks
					// the drive not ready. Fields read before the failure keep their values, and
					// unread ones stay null or 0.
					passive.IsReady = drive.IsReady;
					if (passive.IsReady)
					{
						passive.VolumeLabel = drive.VolumeLabel;
						passive.DriveFormat = drive.DriveFormat;
						passive.TotalSize = drive.TotalSize;
						passive.AvailableFreeSpace = drive.AvailableFreeSpace;
					}
				}
				catch (Exception e)
				{
					Common.Logger.LogVerbose("GetDrives: " + drive.Name + " could not be read: " + e.Message);
					passive.IsReady = false;
				}
				result[i] = passive;
			}
			return result;
		}
	}
}
