/*
 * Helpers for files under a cloud-sync folder, built on file attributes and Win32 calls. They
 * detect cloud-only placeholders, pin a folder tree so its files stay on disk, release a synced
 * file's local copy, and force a download by reading a file through. FreeUp reports one of
 * FreeDone, FreeLater or FreeNever. Errors are swallowed and turned into a fixed fallback result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace TravelGallery
{
    public static class Cloud
    {
        /// <summary>
        /// IsCloudOnly treats any of these three attribute bits as a file whose data is not on
        /// disk.
        /// </summary>
        const int AttrOffline = 0x1000, AttrRecallOnOpen = 0x40000, AttrRecallOnDataAccess = 0x400000;
        public const int AttrPinned = 0x00080000, AttrUnpinned = 0x00100000;
        /// <summary>
        /// FreeUp results: released now or already, retry later once in sync, or never (pinned or
        /// an error).
        /// </summary>
        public const int FreeDone = 1, FreeLater = 0, FreeNever = -1;
        public static bool IsCloudOnly(FileAttributes a) { return (a & (FileAttributes)(AttrOffline | AttrRecallOnOpen | AttrRecallOnDataAccess)) != 0; }
        public static bool IsPinned(FileAttributes a) { return (a & (FileAttributes)AttrPinned) != 0; }
        public static bool IsCloudOnlyPath(string path) { try { return IsCloudOnly(File.GetAttributes(path)); } catch { return false; } }

        /// <summary>
        /// The field layout follows the native find-data structure; IsCloudDir reads only
        /// ReparseTag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct FindData { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created; public System.Runtime.InteropServices.ComTypes.FILETIME Accessed; public System.Runtime.InteropServices.ComTypes.FILETIME Written; public uint SizeHigh; public uint SizeLow; public uint ReparseTag; public uint Reserved1; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AltName; }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr FindFirstFileW(string name, out FindData data);
        [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr h);
        public static bool IsCloudDir(string path) {
            FindData fd;
            // Trimming the trailing backslash makes the search return the folder's own entry
            // rather than its contents.
            IntPtr h = FindFirstFileW(path.TrimEnd('\\'), out fd);
            // Both a zero handle and the invalid-handle value -1 count as not found.
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return false;
            FindClose(h);
            uint t = fd.ReparseTag;
            // The tag is compared with one value after a mask clears bits 12 to 15, and with a
            // second value exactly.
            return (t & 0xFFFF0FFFu) == 0x9000001Au || t == 0x80000015u;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
        [DllImport("cldapi.dll")]
        static extern int CfGetPlaceholderInfo(SafeFileHandle h, int infoClass, IntPtr buf, uint len, out uint ret);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetFileAttributesW(string name, uint attrs);

        /// <summary>
        /// Opens the path for attribute access with full sharing and queries placeholder info into
        /// a 4096-byte buffer. It returns true only when the query returns 0 and the int at byte
        /// offset 4 equals 1; any failure gives false.
        /// </summary>
        public static bool IsInSync(string path) {
            try {
                using (SafeFileHandle h = CreateFileW(path, 0x80u, 0x7u, IntPtr.Zero, 3u, 0x02000000u, IntPtr.Zero)) {
                    if (h.IsInvalid) return false;
                    int need = 0x1000;
                    IntPtr buf = Marshal.AllocHGlobal(need);
                    uint ret;
                    try {
                        if (CfGetPlaceholderInfo(h, 0, buf, (uint)need, out ret) != 0) return false;
                        return Marshal.ReadInt32(buf, 4) == 1;
                    } finally { Marshal.FreeHGlobal(buf); }
                }
            } catch { return false; }
        }

        /// <summary>
        /// The checks run in order. Pinned gives never and already cloud-only gives done. Not in
        /// sync gives later, because the local copy is still needed. Otherwise the pinned bit is
        /// swapped for the unpinned one, and the result is done only if setting the attributes
        /// succeeds.
        /// </summary>
        public static int FreeUp(string path) {
            try {
                FileAttributes a = File.GetAttributes(path);
                if (IsPinned(a)) return FreeNever;
                if (IsCloudOnly(a)) return FreeDone;
                if (!IsInSync(path)) return FreeLater;
                return SetFileAttributesW(path, ((uint)a & ~(uint)AttrPinned) | AttrUnpinned) ? FreeDone : FreeLater;
            } catch { }
            return FreeNever;
        }

        /// <summary>
        /// Reads the whole file in 1 MB blocks and checks cancel after each block. It succeeds only
        /// when the file no longer shows cloud-only attributes afterwards; a cancel or an exception
        /// gives false.
        /// </summary>
        public static bool Hydrate(string path, Func<bool> cancel) {
            try {
                byte[] buf = new byte[1048576];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan)) {
                    while (fs.Read(buf, 0, buf.Length) > 0)
                        if (cancel != null && cancel()) return false;
                }
                return !IsCloudOnlyPath(path);
            } catch { return false; }
        }

        /// <summary>
        /// Acts only when the folder or its parent is a cloud directory. It pins the folder, every
        /// subfolder and every file, and returns how many files became newly pinned. If an error
        /// stops the walk, the count reached so far is returned.
        /// </summary>
        public static int PinTree(string dir) {
            int n = 0;
            try {
                if (!Directory.Exists(dir)) return 0;
                if (!IsCloudDir(dir) && !IsCloudDir(Path.GetDirectoryName(dir.TrimEnd('\\')))) return 0;
                PinOne(dir);
                foreach (string d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories)) PinOne(d);
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    if (PinOne(f)) n++;
            } catch { }
            return n;
        }

        /// <summary>
        /// Clears the unpinned bit and sets the pinned one; returns false if the path is already
        /// pinned or the call fails.
        /// </summary>
        static bool PinOne(string path) {
            try {
                FileAttributes a = File.GetAttributes(path);
                if (IsPinned(a)) return false;
                return SetFileAttributesW(path, ((uint)a & ~(uint)AttrUnpinned) | AttrPinned);
            } catch { return false; }
        }

        /// <summary>
        /// Free space on the volume that holds the path. Any error returns long.MaxValue, so a
        /// space check against it never reports too little space.
        /// </summary>
        public static long FreeBytes(string path) {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; }
            catch { return long.MaxValue; }
        }
    }
}
