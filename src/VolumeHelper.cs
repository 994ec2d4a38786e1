using System;
using System.IO;
using System.Linq;
using System.Text;

namespace elnoTo
{
    /// <summary>
    /// What a disc tells about itself, for naming and tagging its conversions (DvdConversionAgent): the DVD ID
    /// the tag services look titles up by, and the title in the disc's volume information.
    /// </summary>
    internal static class VolumeHelper
    {
        public class VolumeInfo
        {
            public string Title { get; set; }
        }

        /// <summary>
        /// The DVD ID of the disc in the drive (the Windows DVD ID: a CRC-64 over the VIDEO_TS files' times, sizes
        /// and names and the start of VIDEO_TS.IFO and VTS_01_0.IFO, written "high|low"), or "" for a disc without VIDEO_TS.
        /// </summary>
        public static string GetDvdId(string drive)
        {
            DirectoryInfo video = new DirectoryInfo(Path.Combine(drive, "VIDEO_TS"));
            if (!video.Exists)
                return "";

            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            // Sorting by the upper-cased name keeps the ID independent of directory listing order.
            foreach (FileInfo file in video.GetFiles().OrderBy(f => f.Name.ToUpperInvariant(), StringComparer.Ordinal))
            {
                // Each file adds 8 bytes of UTC file time, 4 bytes of length (cut to 32 bits) and
                // its upper-case name with a trailing NUL.
                writer.Write(file.CreationTimeUtc.ToFileTimeUtc());
                writer.Write((uint)file.Length);
                writer.Write(Encoding.ASCII.GetBytes(file.Name.ToUpperInvariant() + "\0"));
            }
            foreach (string ifo in new[] { "VIDEO_TS.IFO", "VTS_01_0.IFO" })
            {
                // A missing IFO is skipped, and the other one still counts.
                FileInfo file = video.GetFiles().FirstOrDefault(f => f.Name.ToUpperInvariant() == ifo);
                if (file == null)
                    continue;
                // At most the first 64 KiB of each IFO is used.
                byte[] start = new byte[Math.Min(file.Length, 65536)];
                using (FileStream stream = file.OpenRead())
                    stream.Read(start, 0, start.Length);
                writer.Write(start);
            }

            // Reflected bitwise CRC-64 with the constant below as polynomial, starting from all
            // ones, with no final inversion.
            ulong crc = ulong.MaxValue;
            foreach (byte b in data.ToArray())
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x92c64265d32139a4UL : crc >> 1;
            }
            // Two 8-digit lower-case hex halves: crc 0x0123456789abcdef gives "01234567|89abcdef".
            return (crc >> 32).ToString("x8") + "|" + (crc & 0xffffffff).ToString("x8");
        }

        /// <summary>
        /// The volume information of the disc in the drive (the volume identifier of its ISO 9660 descriptor, read
        /// from the device mounted there), or null.
        /// </summary>
        public static VolumeInfo ReadVolumeInfo(string drive)
        {
            try
            {
                // Mount points in /proc/mounts have no trailing slash, so "/media/cdrom/" must
                // become "/media/cdrom" to match.
                string mount = drive.TrimEnd('/');
                // /proc/mounts writes spaces in mount points as \040. The last matching line wins
                // because a later mount hides earlier ones at the same point.
                string device = File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')).Where(f => f.Length > 1 && f[1].Replace("\\040", " ").TrimEnd('/') == mount).Select(f => f[0]).LastOrDefault();
                if (device == null)
                    return null;

                byte[] descriptor = new byte[2048];
                using (FileStream stream = new FileStream(device, FileMode.Open, FileAccess.Read))
                {
                    // In ISO 9660 the primary volume descriptor is sector 16 of 2048-byte sectors,
                    // and bytes 1 to 5 hold "CD001".
                    stream.Seek(16 * 2048, SeekOrigin.Begin);
                    if (stream.Read(descriptor, 0, descriptor.Length) < descriptor.Length || Encoding.ASCII.GetString(descriptor, 1, 5) != "CD001")
                        return null;
                }
                // The volume identifier is 32 space-padded bytes at offset 40, hence the Trim.
                return new VolumeInfo { Title = Encoding.ASCII.GetString(descriptor, 40, 32).Trim() };
            }
            catch (Exception ex)
            {
                Common.Logger.LogVerbose("VolumeHelper: no volume information for " + drive + ": " + ex.Message);
                return null;
            }
        }
    }
}
