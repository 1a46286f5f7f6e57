using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TravelGallery
{
    // Pliki w folderach synchronizowanych z chmurą: stan, pobieranie, zwalnianie miejsca i przypinanie.
    public static class Cloud
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstFileW(string name, out FindData data);

        [DllImport("kernel32.dll")]
        static extern bool FindClose(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);

        [DllImport("cldapi.dll")]
        static extern int CfGetPlaceholderInfo(Microsoft.Win32.SafeHandles.SafeFileHandle h,
            int infoClass, IntPtr buf, uint len, out uint ret);

        // SetFileAttributes ustawia cały zestaw atrybutów naraz, więc bierze się obecne
        // i zmienia tylko bity przypięcia.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetFileAttributesW(string name, uint attrs);

        public const int AttrPinned = 0x00080000;   // FILE_ATTRIBUTE_PINNED
        public const int AttrUnpinned = 0x00100000; // FILE_ATTRIBUTE_UNPINNED

        const int AttrOffline = 0x00001000;
        const int AttrRecallOnOpen = 0x00040000;
        const int AttrRecallOnDataAccess = 0x00400000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FindData
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint SizeHigh, SizeLow, ReparseTag, Reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AltName;
        }

        // --- stan --------------------------------------------------------
        public static bool IsCloudOnly(FileAttributes a)
        {
            // Any of the offline or recall bits means the data is not fully on local disk.
            return (a & (FileAttributes)(AttrOffline | AttrRecallOnOpen | AttrRecallOnDataAccess)) != 0;
        }

        public static bool IsCloudOnlyPath(string path)
        {
            // An unreadable path counts as local, so callers do not try to download it.
            try { return IsCloudOnly(File.GetAttributes(path)); }
            catch { return false; }
        }

        public static bool IsPinned(FileAttributes a)
        {
            return (a & (FileAttributes)AttrPinned) != 0;
        }

        // Folder synchronizowany z chmurą (punkt reparse Cloud Files).
        public static bool IsCloudDir(string path)
        {
            FindData d;
            IntPtr h = FindFirstFileW(path.TrimEnd('\\'), out d);
            // FindFirstFile signals failure with INVALID_HANDLE_VALUE (-1); zero is checked as
            // well.
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return false;
            FindClose(h);
            uint t = unchecked((uint)d.ReparseTag);
            // 0x9000001A = IO_REPARSE_TAG_CLOUD (dowolny podtyp), 0x80000015 = IO_REPARSE_TAG_FILE_PLACEHOLDER
            return (t & 0xFFFF0FFF) == 0x9000001A || t == 0x80000015;
        }

        // Czy plik jest zsynchronizowany z chmurą (stan in-sync placeholdera).
        public static bool IsInSync(string path)
        {
            try
            {
                // This opens with FILE_READ_ATTRIBUTES (0x80), full sharing (7), OPEN_EXISTING (3)
                // and FILE_FLAG_BACKUP_SEMANTICS (0x02000000). This reads metadata without opening
                // the data, and the backup-semantics flag also allows directories.
                using (var h = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
                {
                    if (h.IsInvalid) return false;
                    IntPtr b = Marshal.AllocHGlobal(0x1000);
                    uint rest;
                    try
                    {
                        // A non-zero HRESULT, including for a file that is not a placeholder, is
                        // treated as not in sync.
                        if (CfGetPlaceholderInfo(h, 0, b, 4096, out rest) != 0) return false;
                        return Marshal.ReadInt32(b, 4) == 1; // CF_PLACEHOLDER_BASIC_INFO.InSyncState
                    }
                    finally { Marshal.FreeHGlobal(b); }
                }
            }
            catch { return false; }
        }

        // --- pobieranie i uwalnianie ------------------------------------
        // 1 = zwolnione, 0 = jeszcze nie zsynchronizowane (spróbować później), -1 = przypięte lub błąd
        public const int FreeDone = 1, FreeLater = 0, FreeNever = -1;

        public static int FreeUp(string path)
        {
            try
            {
                FileAttributes a = File.GetAttributes(path);
                // Pinned files are never freed, because that would contradict the pin. The caller
                // gets FreeNever instead of a retry.
                if (IsPinned(a)) return FreeNever;
                if (IsCloudOnly(a)) return FreeDone; // już tylko w chmurze
                if (!IsInSync(path)) return FreeLater; // niezsynchronizowanego nie da się jeszcze zwolnić
                // Setting UNPINNED while clearing PINNED asks the sync provider to dehydrate the
                // file. A successful call is reported as FreeDone even though the dehydration
                // itself happens asynchronously.
                return SetFileAttributesW(path,
                    ((uint)(int)a & ~(uint)AttrPinned)
                    | (uint)AttrUnpinned) ? FreeDone : FreeLater;
            }
            catch { return FreeNever; }
        }

        // Pełny odczyt pliku wymusza jego pobranie z chmury.
        public static bool Hydrate(string path, Func<bool> cancel)
        {
            try
            {
                // The 1 MiB buffer and sequential-scan hint keep the number of read calls low for
                // large photos. Cancellation is checked after every chunk.
                byte[] buf = new byte[1024 * 1024];
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
                    while (s.Read(buf, 0, buf.Length) > 0)
                        if (cancel != null && cancel()) return false;
                // The attributes are checked again after reading, because a completed read does
                // not by itself prove the provider kept the data local.
                return !IsCloudOnlyPath(path);
            }
            catch { return false; }
        }

        // --- przypinanie ------------------------------------------------
        // Rekurencyjne przypinanie całej galerii: folder, podfoldery i pliki; zwraca liczbę przypiętych plików.
        public static int PinTree(string dir)
        {
            int touched = 0;
            try
            {
                if (!Directory.Exists(dir)) return 0;
                // Tylko folder synchronizowany albo leżący bezpośrednio w takim folderze.
                if (!IsCloudDir(dir) && !IsCloudDir(Path.GetDirectoryName(dir.TrimEnd('\\'))))
                    return 0;
                // Folders are pinned too, so new files added to them inherit the pin, but only
                // files are counted in the result.
                PinOne(dir);
                foreach (var d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories))
                    PinOne(d);
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    if (PinOne(f)) touched++;
            }
            catch { }
            return touched;
        }

        static bool PinOne(string path)
        {
            try
            {
                FileAttributes a = File.GetAttributes(path);
                if (IsPinned(a)) return false;
                // PINNED i UNPINNED wykluczają się - UNPINNED jest zdejmowany
                return SetFileAttributesW(path,
                    ((uint)(int)a & ~(uint)AttrUnpinned) | (uint)AttrPinned);
            }
            catch { return false; }
        }

        // Wolne miejsce na dysku, na którym leży ścieżka
        public static long FreeBytes(string path)
        {
            try
            {
                // An unknown drive reports long.MaxValue, so any space check against it passes.
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
            }
            catch { return long.MaxValue; }
        }
    }
}
