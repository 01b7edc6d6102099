using HardwareMonitor;
using static HardwareMonitor.MonitorItem;
using System;
using System.Runtime.InteropServices;

namespace HardwareMonitor {
    /// <summary>
    /// SharedMemory 公開功能函式
    /// </summary>
    public class SharedMemory {
        /// <summary>
        /// 類別函數： CreateSharedMemory
        /// 功能： 建構
        /// </summary>
        public void CreateSharedMemory(ref IntPtr hFile, string fileName, int bufSize, ref Win32.SECURITY_ATTRIBUTES securityAttributes) {
            // Win32 SECURITY_DESCRIPTOR structure pointer.
            IntPtr securityDesc = IntPtr.Zero;

            // Win32 SECURITY_ATTRIBUTES structure pointer.
            IntPtr securityAttr = IntPtr.Zero;

            // A handle to file mapping object.
            IntPtr hFileMap = IntPtr.Zero;

            // Create a security descriptor. (SYSTEM and administrators may write, everyone may read.)
            Win32.ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;WD)",
                Win32.SDDL_REVISION_1, out securityDesc, IntPtr.Zero);

            // Initialize and set the contents of  the SECURITY_ATTRIBUTES structure.
            securityAttributes.nLength = Marshal.SizeOf(securityAttributes);
            // Processes started by this one do not inherit the mapping handle. Other processes
            // reach the mapping only by opening its name.
            securityAttributes.bInheritHandle = false;
            // The conversion above allocates this descriptor for the caller. The caller's copy of
            // securityAttributes keeps the pointer, so that copy must be passed to
            // CloseSharedMemory, which frees the descriptor with LocalFree.
            securityAttributes.lpSecurityDescriptor = securityDesc;

            // Create a file mapping object
            hFile = Win32.CreateFileMapping(
                uint.MaxValue,
                ref securityAttributes,
                Win32.PageReadWrite,
                0,
                bufSize,
                fileName);
        }

        /// <summary>
        /// Writes the whole struct to offset 0 of the mapping. The data goes into a temporary
        /// unmanaged buffer first, then into a view that is mapped only for this call. hFile must
        /// be a mapping from CreateSharedMemory that is at least Marshal.SizeOf(cpuStatus) bytes
        /// long, or the view of nSize bytes cannot be mapped. Readers open the same name with read
        /// access and read the same byte count.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXcpuStatus cpuStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(cpuStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(cpuStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            // The view is dropped after every write. The data stays in the mapping object for as
            // long as a handle to it is open, so readers see it through their own views.
            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                // hMap only holds a staging copy of the struct. It is freed once the bytes are in
                // the mapping.
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload. hFile must be the mapping created for memory status,
        /// sized for this struct.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXMemoryStatus memoryStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(memoryStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(memoryStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Writes one partition entry. Readers look for one mapping per slot, with names suffixed 0
        /// to 25, so the caller passes the handle for that slot.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXPartitionStatus partitionStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(partitionStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(partitionStatus, hMap, false);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Writes one disk entry into its own mapping. Readers expect slots 0 to 15.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXDiskInfo diskInfo) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(diskInfo);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(diskInfo, hMap, false);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload, for the disk item count struct.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXDiskItemCount diskItemCount) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(diskItemCount);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(diskItemCount, hMap, false);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload, for the mainboard struct.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXMainboardStatus mainboardStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(mainboardStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(mainboardStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Writes one port entry. Readers open mappings named with suffixes 0 to networkCount-1, so
        /// the caller must also write the count mapping that GetNetworkCountFromSharedMemory reads.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXNetworkItemStatus lanPortStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(lanPortStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(lanPortStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload, for the serial port struct.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXSerialStatus serialStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(serialStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(serialStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// The int is boxed, so Marshal.SizeOf gives 4 bytes and exactly 4 bytes are written. The
        /// count readers read back 4 bytes as an Int32.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, int itemCount) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(itemCount);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(itemCount, hMap, false);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload, for the RAID status struct.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXraidStatus raidStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(raidStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(raidStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload, for one RAID info entry.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXRaidInfo intelRaidStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(intelRaidStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(intelRaidStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Writes one RAID disk entry. Readers name these mappings by RAID index and disk index.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, MonitorItem.MXRaidDisk raidDiskStatus) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(raidDiskStatus);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(raidDiskStatus, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU overload, for the alert settings struct.
        /// </summary>
        public void UpdateSharedMemory(IntPtr hFile, Alert.AlertSetting alertSetting) {
            // Handle to map object.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Pointer to the base address of the mapped view of a file.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(alertSetting);

            // Copy to the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(
                hFile,
                31,
                0,
                0,
                nSize);

            // Alloc memory and turn it into ByteArray. 
            hMap = Marshal.AllocHGlobal(nSize);

            // To transform the given reference type into a pointer of IpPointer.
            Marshal.StructureToPtr(alertSetting, hMap, true);

            // Copy data to file mapping address.
            Win32.MemCopy(lpBaseAddress, hMap, (uint)nSize);

            Win32.UnmapViewOfFile(lpBaseAddress);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// 類別函數： CloseSharedMemory
        /// 功能： 解構
        /// </summary>
        public void CloseSharedMemory(IntPtr hFile, Win32.SECURITY_ATTRIBUTES securityAttributes) {
            // Free the memory.
            if (securityAttributes.lpSecurityDescriptor != IntPtr.Zero) {
                // The descriptor came from the string conversion in CreateSharedMemory, which
                // leaves the freeing to the caller. A zero pointer means there is nothing to free.
                Win32.LocalFree(securityAttributes.lpSecurityDescriptor);
            }
            // Closes the creator's handle. Once every handle, here and in the readers, is closed,
            // the mapping is gone, and readers then keep their previous values.
            CloseHandle(hFile);
        }

        /// <summary>
        /// Copies the CPU status that another process published. The call is static and opens, maps
        /// and closes the mapping on every call, so no handle is held between reads.
        /// </summary>
        public static void GetCpuStatusFromSharedMemory(ref MonitorItem.MXcpuStatus cpuStatus) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            //// Get the size of the structure.
            int nSize = Marshal.SizeOf(cpuStatus);
            // This name must equal the fileName that the writer gave CreateSharedMemory. The
            // "Global\" prefix puts the object in the namespace shared by all sessions.
            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorCpuStatus");
            // If the mapping is absent, OpenFileMapping yields a zero handle and this call fails
            // too, so checking the base address is enough.
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);
            // Without the service's mapping there is nothing to read, and the value is kept; the
            // same holds in every reader below.
            if (lpBaseAddress != IntPtr.Zero) {
                cpuStatus = (MonitorItem.MXcpuStatus)Marshal.PtrToStructure(lpBaseAddress, typeof(MonitorItem.MXcpuStatus));
                // PtrToStructure has already copied the bytes into the managed value, so the view
                // can go right away.
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            // The handle is closed on every call, so this reader never keeps the mapping alive.
            CloseHandle(hFile);
            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }

        /// <summary>
        /// Same steps as the CPU reader, for memory status.
        /// </summary>
        public static void GetMemoryStatusFromSharedMemory(ref MonitorItem.MXMemoryStatus memoryStatus) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(memoryStatus);
            // The name must match the one the writer used for memory status.
            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorMemoryStatus");
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);
            if (lpBaseAddress != IntPtr.Zero) {
                memoryStatus = (MonitorItem.MXMemoryStatus)Marshal.PtrToStructure(lpBaseAddress, typeof(MonitorItem.MXMemoryStatus));
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            CloseHandle(hFile);
            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }

        /// <summary>
        /// Same steps as the CPU reader, for mainboard status.
        /// </summary>
        public static void GetMainboardStatusFromSharedmemory(ref MonitorItem.MXMainboardStatus mainboardStatus) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            //// Get the size of the structure.
            int nSize = Marshal.SizeOf(mainboardStatus);
            // The name must match the one the writer used for mainboard status.
            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorMainboardStatus");
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);
            if (lpBaseAddress != IntPtr.Zero) {
                mainboardStatus = (MonitorItem.MXMainboardStatus)Marshal.PtrToStructure(lpBaseAddress, typeof(MonitorItem.MXMainboardStatus));
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            CloseHandle(hFile);
            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }

        /// <summary>
        /// Reads fixed slots 0 to 25, one mapping each. diskStatus.partitionStatus must have at
        /// least 26 elements. A slot without a mapping keeps the value it already had; nothing is
        /// cleared first.
        /// </summary>
        public static void GetPartitionStatusFromSharedMemory(ref MonitorItem.MXDiskStatus diskStatus) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr[] hMap = new IntPtr[26];
            IntPtr[] pMap = new IntPtr[26];

            // Handle to map object.
            IntPtr lpMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(diskStatus.partitionStatus[0]);

            // Open unmanaged memory tp get data in shared memory.
            for (int i = 0; i < 26; i++) {
                // Slot names are the base name plus the index, for example
                // "Global\HardwareMonitorPartitionStatus3" for i = 3.
                hMap[i] = Win32.OpenFileMapping(Win32.FileMapRead, false, string.Format("Global\\HardwareMonitorPartitionStatus{0}", i));
                pMap[i] = Win32.MapViewOfFile(hMap[i], Win32.FileMapRead, 0, 0, nSize);

                if (pMap[i] != IntPtr.Zero) {
                    // Only a slot whose view mapped is overwritten.
                    diskStatus.partitionStatus[i] = (MonitorItem.MXPartitionStatus)
                           Marshal.PtrToStructure(pMap[i], typeof(MonitorItem.MXPartitionStatus));

                    Win32.UnmapViewOfFile(pMap[i]);
                }
                CloseHandle(hMap[i]);
            }

            // Release the unmanaged memory that is requested from the operation system. 
            if (lpMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(lpMap);
            }
        }

        /// <summary>
        /// Reads fixed slots 0 to 15. diskStatus.diskInfo must have at least 16 elements. Slots
        /// that have no mapping keep their old values.
        /// </summary>
        public static void GetDiskInfoFromSharedMemory(ref MonitorItem.MXDiskStatus diskStatus) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr[] hMap = new IntPtr[16];
            IntPtr[] pMap = new IntPtr[16];

            // Handle to map object.
            IntPtr lpMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(diskStatus.diskInfo[0]);

            // Open unmanaged memory tp get data in shared memory.
            for (int i = 0; i < 16; i++) {
                // The name must match the writer's, for example "Global\HardwareMonitorDiskInfo0"
                // for the first slot.
                hMap[i] = Win32.OpenFileMapping(Win32.FileMapRead, false, string.Format("Global\\HardwareMonitorDiskInfo{0}", i));
                pMap[i] = Win32.MapViewOfFile(hMap[i], Win32.FileMapRead, 0, 0, nSize);

                if (pMap[i] != IntPtr.Zero) {
                    diskStatus.diskInfo[i] = (MonitorItem.MXDiskInfo)Marshal.PtrToStructure(pMap[i], typeof(MonitorItem.MXDiskInfo));

                    Win32.UnmapViewOfFile(pMap[i]);
                }
                CloseHandle(hMap[i]);
            }

            // Release the unmanaged memory that is requested from the operation system. 
            if (lpMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(lpMap);
            }
        }

        /// <summary>
        /// Same steps as the CPU reader, for the disk item count.
        /// </summary>
        public static void GetDiskItemCountFromSharedMemory(ref MonitorItem.MXDiskItemCount diskItemCount) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            //// Get the size of the structure.
            int nSize = Marshal.SizeOf(diskItemCount);

            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorDiskItemCount");

            // Use file map view to get the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);

            if (lpBaseAddress != IntPtr.Zero) {
                diskItemCount = (MonitorItem.MXDiskItemCount)Marshal.PtrToStructure(lpBaseAddress, typeof(MonitorItem.MXDiskItemCount));
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            CloseHandle(hFile);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }

        /// <summary>
        /// The number of ports comes first from the count mapping, then one mapping per port.
        /// </summary>
        public static void GetNetworkStatusFromSharedMemory(ref MonitorItem.MXNetworkStatus networkStatus) {
            // Clearing first means the list only holds ports read in this call.
            networkStatus.lanPortStatus.Clear();

            // get network item count
            int networkCount = 0;
            // If the count mapping is absent, networkCount stays 0, the arrays are empty and the
            // loop does not run.
            GetNetworkCountFromSharedMemory(ref networkCount);

            // Pointer to the base address of the mapped view of a file.
            IntPtr[] hMap = new IntPtr[networkCount];
            IntPtr[] pMap = new IntPtr[networkCount];

            // Handle to map object.
            IntPtr lpMap = IntPtr.Zero;

            // Init data structure
            MonitorItem.MXNetworkItemStatus lanPortStatusItem = new MonitorItem.MXNetworkItemStatus();

            // Get the size of the structure.
            for (int i = 0; i < networkCount; i++) {
                int nSize = Marshal.SizeOf(lanPortStatusItem);

                // The suffixes run from 0 to networkCount-1 and must match the writer's per-port
                // names.
                hMap[i] = Win32.OpenFileMapping(Win32.FileMapRead, false, string.Format("Global\\HardwareMonitorNetworkStatus{0}", i));
                pMap[i] = Win32.MapViewOfFile(hMap[i], Win32.FileMapRead, 0, 0, nSize);

                if (pMap[i] != IntPtr.Zero) {
                    lanPortStatusItem = (MonitorItem.MXNetworkItemStatus)
                        Marshal.PtrToStructure(pMap[i], typeof(MonitorItem.MXNetworkItemStatus));

                    // Only ports whose view mapped are added. The list can therefore be shorter
                    // than networkCount, and a list index need not equal the mapping suffix.
                    networkStatus.lanPortStatus.Add(lanPortStatusItem);

                    Win32.UnmapViewOfFile(pMap[i]);
                }
                CloseHandle(hMap[i]);
            }
            // Release the unmanaged memory that is requested from the operation system. 
            if (lpMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(lpMap);
            }
        }
        /// <summary>
        /// Reads a 4-byte Int32. If the mapping is absent, networkCount keeps the value the caller
        /// passed in.
        /// </summary>
        public static void GetNetworkCountFromSharedMemory(ref Int32 networkCount) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            //// Get the size of the structure.
            int nSize = Marshal.SizeOf(networkCount);

            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorNetworkCount");

            // Use file map view to get the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);

            if (lpBaseAddress != IntPtr.Zero) {
                // The writer must store the count as a 4-byte int at offset 0.
                networkCount = (Int32)Marshal.PtrToStructure(lpBaseAddress, typeof(System.Int32));
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            CloseHandle(hFile);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Same steps as the CPU reader, for serial port status.
        /// </summary>
        public static void GetSerialPortStatusFromSharedMemory(ref MonitorItem.MXSerialStatus serialPortStatus) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            //// Get the size of the structure.
            int nSize = Marshal.SizeOf(serialPortStatus);

            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorSerialStatus");

            // Use file map view to get the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);

            if (lpBaseAddress != IntPtr.Zero) {
                serialPortStatus = (MonitorItem.MXSerialStatus)Marshal.PtrToStructure(lpBaseAddress, typeof(MonitorItem.MXSerialStatus));
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            CloseHandle(hFile);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Reads the RAID count as a 4-byte Int32. If the mapping is absent, intelRaidCount keeps
        /// its incoming value.
        /// </summary>
        public void GetIntelRaidCountFromSharedMemory(ref Int32 intelRaidCount) {
            // Pointer to the base address of the mapped view of a file.
            IntPtr lpBaseAddress = IntPtr.Zero;

            // Handle to map object.    
            IntPtr hFile = IntPtr.Zero;

            // Handle to map object.
            IntPtr hMap = IntPtr.Zero;

            // Get the size of the structure.
            int nSize = Marshal.SizeOf(intelRaidCount);

            hFile = Win32.OpenFileMapping(Win32.FileMapRead, false, "Global\\HardwareMonitorIntelRaidCount");

            // Use file map view to get the shared memory.
            lpBaseAddress = Win32.MapViewOfFile(hFile, Win32.FileMapRead, 0, 0, nSize);

            if (lpBaseAddress != IntPtr.Zero) {
                intelRaidCount = (Int32)Marshal.PtrToStructure(lpBaseAddress, typeof(System.Int32));
                Win32.UnmapViewOfFile(lpBaseAddress);
            }
            CloseHandle(hFile);

            // Release the unmanaged memory that is requested from the operation system. 
            if (hMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(hMap);
            }
        }
        /// <summary>
        /// Returns one disk count per RAID. The array length is the RAID count that is read in this
        /// call.
        /// </summary>
        public void GetIntelRaidDiskCountFromSharedMemory(ref int[] raidDiskCount) {
            // Get raid count
            int intelRaidCount = 0;
            GetIntelRaidCountFromSharedMemory(ref intelRaidCount);

            // The caller's array is replaced. An entry whose mapping is absent stays 0.
            raidDiskCount = new int[intelRaidCount];

            // Pointer to the base address of the mapped view of a file.
            IntPtr[] hMap = new IntPtr[intelRaidCount];
            IntPtr[] pMap = new IntPtr[intelRaidCount];

            // Handle to map object.
            IntPtr lpMap = IntPtr.Zero;

            // Get the size of the structure.
            for (int i = 0; i < intelRaidCount; i++) {
                // This is the size of an int, 4 bytes. It is only evaluated inside the loop, so a
                // RAID count of 0 never touches element 0.
                int nSize = Marshal.SizeOf(raidDiskCount[0]);

                // Names run "..._Raid0", "..._Raid1" and so on, up to the RAID count minus 1.
                hMap[i] = Win32.OpenFileMapping(Win32.FileMapRead, false, string.Format("Global\\HardwareMonitorIntelRaidDiskCount_Raid{0}", i));
                pMap[i] = Win32.MapViewOfFile(hMap[i], Win32.FileMapRead, 0, 0, nSize);

                if (pMap[i] != IntPtr.Zero) {
                    raidDiskCount[i] = (Int32)Marshal.PtrToStructure(pMap[i], typeof(System.Int32));

                    Win32.UnmapViewOfFile(pMap[i]);
                }
                CloseHandle(hMap[i]);
            }

            // Release the unmanaged memory that is requested from the operation system. 
            if (lpMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(lpMap);
            }
        }
        /// <summary>
        /// Counts are read again on every call, so two calls can see different sizes if the writer
        /// changes them in between.
        /// </summary>
        public void GetIntelRaidDiskStatusFromSharedMemory(int raidIndex, ref MonitorItem.MXRaidDisk[] raidDisk) {
            // Get raid disk count
            int[] raidDiskCount = null;
            GetIntelRaidDiskCountFromSharedMemory(ref raidDiskCount);

            // raidIndex must be at least 0 and below the RAID count just read, or indexing
            // raidDiskCount throws IndexOutOfRangeException.
            raidDisk = new MonitorItem.MXRaidDisk[raidDiskCount[raidIndex]];

            // Pointer to the base address of the mapped view of a file.
            IntPtr[] hMap = new IntPtr[raidDiskCount[raidIndex]];
            IntPtr[] pMap = new IntPtr[raidDiskCount[raidIndex]];

            // Handle to map object.
            IntPtr lpMap = IntPtr.Zero;

            for (int i = 0; i < raidDiskCount[raidIndex]; i++) {
                // raidDisk[0] is only read when the disk count is above 0. Disks without a mapping
                // keep the array's default element.
                int nSize = Marshal.SizeOf(raidDisk[0]);
                // The name carries both indices. For example, RAID 1, disk 2 opens
                // "Global\HardwareMonitorIntelRaidDiskStatus_Raid1_Disk2".
                hMap[i] = Win32.OpenFileMapping(Win32.FileMapRead, false, string.Format("Global\\HardwareMonitorIntelRaidDiskStatus_Raid{0}_Disk{1}", raidIndex, i));
                pMap[i] = Win32.MapViewOfFile(hMap[i], Win32.FileMapRead, 0, 0, nSize);

                if (pMap[i] != IntPtr.Zero) {
                    raidDisk[i] = (MonitorItem.MXRaidDisk)Marshal.PtrToStructure(pMap[i], typeof(MonitorItem.MXRaidDisk));

                    Win32.UnmapViewOfFile(pMap[i]);
                }
                CloseHandle(hMap[i]);
            }

            // Release the unmanaged memory that is requested from the operation system. 
            if (lpMap != IntPtr.Zero) {
                Marshal.FreeHGlobal(lpMap);
            }
        }
    }
}
