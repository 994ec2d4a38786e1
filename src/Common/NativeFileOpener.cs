/*
 * Opens an existing file for reading through the Win32 CreateFileW call and wraps the handle it
 * returns in a FileStream. A failed open gives null instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace elnoTo.Common
{
    internal class NativeFileOpener
    {
        public const int GenericWrite = 0x40000000;
        public const uint GenericRead = 0x80000000;
        public const int FileShareDelete = 0x00000004;
        public const int FileShareWrite = 0x00000002;
        public const int FileShareRead = 0x00000001;
        public const int OpenAlways = 4;
        public const uint OpenExisting = 3;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW")]
        public extern static SafeFileHandle CreateFileW([In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName, uint dwDesiredAccess,
            uint dwShareMode, [In] IntPtr SecurityAttributes, uint dwCreationDisposition,
            uint dwFlagsAndAttributes, [In] IntPtr hTemplateFile);

        public static FileStream OpenReadStream(String path)
        {
            // The share mode lets other handles read the file at the same time. Per Win32 sharing
            // rules, the open fails if another handle already has the file open for writing or
            // deleting.
            Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(path, GenericRead, FileShareRead, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // An invalid handle covers a missing file, denied access or a sharing conflict alike,
            // so callers must test the result for null.
            if (handle.IsInvalid)
                return null;
            FileStream fs = new FileStream(handle, FileAccess.Read);
            return fs;
        }
    }
}
