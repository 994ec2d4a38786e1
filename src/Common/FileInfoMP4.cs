using System.Runtime.Serialization;

namespace elnoTo.Common
{
	/// <summary>
	/// The width and height of the video of an MP4 file (0 x 0 when it cannot be read).
	/// </summary>
	[DataContract]
	public class FileInfoMP4
	{
		/// <summary>
		/// [DataMember] makes the data contract serializer carry these to clients.
		/// </summary>
		[DataMember] public int Width { get; set; }
		[DataMember] public int Height { get; set; }
	}
}
