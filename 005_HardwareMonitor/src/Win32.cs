/*
 * Declares the Win32 imports for a named shared-memory section, plus the MEMORYSTATUSEX layout for
 * memory queries. ConvertStringSecurityDescriptorToSecurityDescriptor turns an SDDL string into a
 * security descriptor. That descriptor goes into SECURITY_ATTRIBUTES for CreateFileMapping and is
 * afterwards released with LocalFree. A reader opens the section by name with OpenFileMapping,
 * maps it with MapViewOfFile, copies bytes out with MemCopy, and releases the view with
 * UnmapViewOfFile.
 */
using System;
using System.Runtime.InteropServices;

namespace HardwareMonitor
{
    /// <summary>
    /// Win32 calls behind the named shared memory: a file mapping backed by the paging file, that
    /// SYSTEM and administrators may write and every user may read.
    /// </summary>
    public class Win32
    {
        public const uint SDDL_REVISION_1 = 1;
        /// <summary>
        /// Windows' PAGE_READWRITE for CreateFileMapping and FILE_MAP_READ for views share the
        /// value 4 but belong to different calls.
        /// </summary>
        public const uint PageReadWrite = 0x04;
        public const uint FileMapRead = 0x04;

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Set to the struct's marshaled size before CreateFileMapping, since Windows reads the
            /// structure size from it.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// The descriptor it returns is allocated with LocalAlloc and must be freed with LocalFree;
        /// it can be freed once the mapping has been created.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor,
            uint StringSDRevision, out IntPtr SecurityDescriptor, IntPtr SecurityDescriptorSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFileMapping(uint hFile, ref SECURITY_ATTRIBUTES lpAttributes, uint flProtect,
            uint dwMaximumSizeHigh, int dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenFileMapping(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess,
            uint dwFileOffsetHigh, uint dwFileOffsetLow, int dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void MemCopy(IntPtr dest, IntPtr src, uint count);
    }

    /// <summary>
    /// Windows' MEMORYSTATUSEX. A class, so GlobalMemoryStatusEx fills it through [In][Out]
    /// without ref; dwLength must hold its size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;

        public MEMORYSTATUSEX()
        {
            // With sequential layout this is 64: two 4-byte fields and seven 8-byte ones.
            dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        }
    }
}
