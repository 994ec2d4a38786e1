using System;

namespace elnoTo
{
    internal static class ExtensionMethods
    {
        /// <summary>True when every bit of <paramref name="flag"/> is set in <paramref name="value"/>.</summary>
        public static bool BitCheck(this Enum value, Enum flag)
        {
            // Convert.ToInt64 takes any enum's underlying type. A zero flag always gives true.
            // Example: value 0b0110 with flag 0b0100 gives true; with flag 0b1100 it gives false.
            long bits = Convert.ToInt64(flag);
            return (Convert.ToInt64(value) & bits) == bits;
        }

        /// <summary>
        /// The volume a directory is on: "C:" where there are drive letters; here, the mount point that holds it
        /// (the longest DriveInfo.Name that the directory is under).
        /// </summary>
        public static string DriveLetter(this System.IO.DirectoryInfo directory)
        {
            string root = directory.Root.FullName;
            // On Windows the root is "C:\", and trimming gives "C:". Elsewhere the mount points
            // are searched.
            if (System.IO.Path.DirectorySeparatorChar == '\\')
                return root.TrimEnd('\\');

            // Both sides end in exactly one '/', so a mount "/mnt/data" does not match a directory
            // under "/mnt/database". The root "/" becomes "/".
            string full = directory.FullName.TrimEnd('/') + "/";
            string best = root;
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                string mount = drive.Name.TrimEnd('/') + "/";
                // The longest matching mount wins. For /media/usb/x, "/media/usb/" beats "/".
                if (full.StartsWith(mount, StringComparison.Ordinal) && drive.Name.Length > best.Length)
                    best = drive.Name;
            }
            return best;
        }

        /// <summary>True for a directory given by a UNC path (\\server\share\...), as the caller gave it: Mono puts the current folder before it in FullName.</summary>
        public static bool IsUNC(this System.IO.DirectoryInfo directory)
        {
            // ToString gives the path as the caller gave it, so the test sees the leading "\\"
            // that FullName may lose.
            return directory.ToString().StartsWith(@"\\", StringComparison.Ordinal);
        }

        /// <summary>The text with the characters a file name may not hold replaced by '_'.</summary>
        public static string MakeLegalFilename(this string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // Trimmed after replacing, so a name of only spaces becomes "".
            return name.Trim();
        }

        /// <summary>A duration as "1h 37m 13s" (hours left out when zero).</summary>
        public static string ToReadableDuration(this TimeSpan duration)
        {
            // Truncated TotalHours, so days fold into hours. Example: 1 day 2h 3m 4s gives "26h 3m
            // 4s".
            int hours = (int)duration.TotalHours;
            return (hours > 0 ? hours + "h " : "") + duration.Minutes + "m " + duration.Seconds + "s";
        }

        /// <summary>The value for a database parameter: DBNull for null.</summary>
        public static object ToDBNullValue(this string value)
        {
            return value == null ? (object)DBNull.Value : value;
        }

        /// <summary>The text of the enum value's [Description], else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            System.Reflection.FieldInfo field = value.GetType().GetField(value.ToString());
            // field is null when the value is no named member, such as a combination of flags or
            // an undefined number. Then ToString is returned.
            object[] attributes = field == null ? new object[0] : field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            return attributes.Length > 0 ? ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description : value.ToString();
        }

        /// <summary>The high 32 bits of a 64-bit (iTunes persistent) ID.</summary>
        public static uint HighInt(this ulong value)
        {
            // Example: 0x0000000100000002 gives 1 here and 2 from LowInt.
            return (uint)(value >> 32);
        }

        /// <summary>The low 32 bits of a 64-bit (iTunes persistent) ID.</summary>
        public static uint LowInt(this ulong value)
        {
            return (uint)(value & 0xFFFFFFFF);
        }

        /// <summary>The text, or "" for null.</summary>
        public static string ToNVLString(this string value)
        {
            return value ?? "";
        }

        /// <summary>The image that the bytes (a JPEG, PNG, ... file) hold.</summary>
        public static System.Drawing.Image ToImage(this byte[] data)
        {
            // Image.FromStream needs its stream open for the image's life. The Bitmap copy
            // outlives both usings.
            using (var stream = new System.IO.MemoryStream(data))
            using (var image = System.Drawing.Image.FromStream(stream))
            {
                return new System.Drawing.Bitmap(image);
            }
        }

        /// <summary>The image as the bytes of a PNG file.</summary>
        public static byte[] ToBinary(this System.Drawing.Image image)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>A date and time as "yyyy-MM-dd HH:mm:ss".</summary>
        public static string ToStandardString(this DateTime value)
        {
            // InvariantCulture keeps the digits and separators the same under any machine culture.
            return value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>DateTime.MinValue as a UTC time.</summary>
        public static DateTime MinValueUtc()
        {
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }

        /// <summary>The text cut to at most <paramref name="maxLength"/> characters ("" for null).</summary>
        public static string SubstringEx(this string value, int maxLength)
        {
            if (value == null)
                return "";
            // maxLength must not be negative, or Substring throws.
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>The text without its digits.</summary>
        public static string StripNumbers(this string value)
        {
            return System.Text.RegularExpressions.Regex.Replace(value ?? "", "[0-9]", "");
        }

        /// <summary>The text for a nullable text column: null (stored as NULL) for null or "".</summary>
        public static string ToDBNullString(this string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>The time cut to whole seconds, as the database keeps file times.</summary>
        public static DateTime ToDateTimeRounded(this DateTime value)
        {
            // Cuts rather than rounds, and keeps Kind. Example: 12:00:00.9 gives 12:00:00.
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
        }

        /// <summary>The string in column i, or null where the column holds DBNull.</summary>
        public static string GetStringOrNull(this System.Data.SqlServerCe.SqlCeResultSet record, int i)
        {
            return record.IsDBNull(i) ? null : record.GetString(i);
        }
    }
}
