/*
 * Implements the engine's platform interface on Windows. Raw reads, readers and writers are handed
 * to the device types, while volume discovery is done here through the Win32 volume calls.
 * EnumerateVolumes first builds a disk lookup from EnumerateDisks, then walks every volume name.
 * For each one, TryDescribeVolume gathers mount points, drive type, extents, label, file system
 * and sizes into a VolumeInfo with an exclusion reason. Partition-table writes and whole-disk
 * writers receive the volumes lying on the target disk, found by parsing a physical-drive number
 * from the path.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Resources;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsPlatform : IPlatform
    {
        private const int MaxPath = 260;


        public string Name => $"Windows {Environment.OSVersion.Version}";



        /// <summary>
        /// Each read gets the current identity afresh, disposes it, and asks whether its principal
        /// is in the built-in Administrators role.
        /// </summary>
        public bool IsElevated
        {
            get
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }


        public int ReadRaw(string devicePath, long offset, Span<byte> buffer)
            => WindowsRawDevice.ReadOnce(devicePath, offset, buffer);


        public IRandomAccessReader OpenReader(string devicePath)
            => new WindowsDeviceReader(devicePath, 4096);


        public IRandomAccessWriter OpenWriter(string devicePath)
            => new WindowsVolumeWriter(devicePath);


        /// <summary>Not cached — the source may grow while being copied.</summary>
        public long DeviceLength(string devicePath)
            => WindowsRawDevice.QueryLength(devicePath);


        public IReadOnlyList<DiskInfo> EnumerateDisks()
            => WindowsDiskEnumerator.EnumerateDisks();


        /// <summary>
        /// VolumesOnDisk enumerates all disks and volumes again on every call, so the volume list
        /// passed along is taken at the moment of the write.
        /// </summary>
        public void WritePartitionTable(string devicePath, PartitionTable table)
            => WindowsPartitionTableWriter
                .Write(devicePath, table, VolumesOnDisk(devicePath));


        /// <summary>
        /// Declare the handle's file sparse (<c>FSCTL_SET_SPARSE</c>) so
        /// regions that are never written read back as zeros without
        /// occupying disk.
        /// </summary>
        public void MakeSparse(SafeFileHandle file)
        {
            ArgumentNullException.ThrowIfNull(file);

            const uint fsctlSetSparse = 0x0009_00C4;

            // No data moves in either direction: the zero byte only supplies the by-reference
            // arguments, both lengths are 0, and the call's result is discarded.
            byte dummy = 0;
            _ = DiskIoctl.DeviceIoControl(
                file, fsctlSetSparse, ref dummy, 0, ref dummy, 0, out _, 0);
        }


        public void ClearPartitionTable(string devicePath, PartitionTable table)
            => WindowsPartitionTableWriter
                .Clear(devicePath, table, VolumesOnDisk(devicePath));


        /// <param name="devicePath">Either the disk or one of its
        /// volumes — the write is always locked to the whole disk.
        /// </param>
        public IRandomAccessWriter OpenDiskWriter(string devicePath)
            => new WindowsDiskWriter(devicePath, VolumesOnDisk(devicePath));


        /// <summary>
        /// Only a "\\.\PHYSICALDRIVEn" path yields volumes; any other path, including a volume
        /// path, gives an empty list. A volume counts when any one of its extents lies on disk n,
        /// so a volume spanning disks 1 and 2 appears for both.
        /// </summary>
        private List<VolumeInfo> VolumesOnDisk(string devicePath)
            => TryParseDiskNumber(devicePath, out int number)
                ? EnumerateVolumes().Where(volume
                    => volume.DiskExtents.Any(extent => extent.DiskNumber == number)).ToList()
                : [];


        /// <summary>
        /// Matches the prefix ignoring case and parses the rest as an invariant integer, so
        /// "\\.\PhysicalDrive3" gives 3. A bare prefix or trailing text such as "3a" fails, and
        /// number stays 0.
        /// </summary>
        private static bool TryParseDiskNumber(string devicePath, out int number)
        {
            const string physicalDrivePrefix = @"\\.\PHYSICALDRIVE";

            number = 0;

            return devicePath.StartsWith(
                       physicalDrivePrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(
                    devicePath.AsSpan(physicalDrivePrefix.Length),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out number);
        }


        public IReadOnlyList<VolumeInfo> EnumerateVolumes()
        {
            // ToDictionary throws if two disks report the same number.
            Dictionary<int, DiskInfo> disksByNumber
                = EnumerateDisks().ToDictionary(d => d.Number);

            // SEM_FAILCRITICALERRORS
            const uint semFailCriticalErrors = 1;

            // Suppresses the system's critical-error message boxes on this thread while drives
            // that may be empty are probed. The previous mode is restored in the outer finally,
            // even when enumeration throws.
            _ = Kernel32.SetThreadErrorMode(semFailCriticalErrors, out uint previous);

            try
            {
                var volumes = new List<VolumeInfo>();

                Span<char> buffer = stackalloc char[MaxPath];
                // FindNextVolume later overwrites this same buffer, so the do-while describes each
                // name before advancing.
                nint handle = Kernel32.FindFirstVolume(ref MemoryMarshal.GetReference(buffer), (uint)buffer.Length);

                // Failing to start the enumeration is fatal for the whole call, whereas a
                // GetVolumeInformation failure on one volume is handled per volume.
                if (handle == Kernel32.InvalidHandleValue)
                {
                    throw new InvalidOperationException(
                        Strings.ErrorEnumerateVolumesFailed,
                        Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
                }

                try
                {
                    do
                    {
                        VolumeInfo? volume = TryDescribeVolume(ReadNullTerminated(buffer), disksByNumber);

                        if (volume is not null)
                        {
                            volumes.Add(volume);
                        }
                    }
                    while (Kernel32.FindNextVolume(handle, ref MemoryMarshal.GetReference(buffer), (uint)buffer.Length));
                }
                finally
                {
                    // Closed in its own finally so the find handle is released even if describing
                    // a volume throws.
                    _ = Kernel32.FindVolumeClose(handle);
                }

                return volumes;
            }
            finally
            {
                _ = Kernel32.SetThreadErrorMode(previous, out _);
            }
        }


        private static VolumeInfo? TryDescribeVolume(string volumeId, Dictionary<int, DiskInfo> disksByNumber)
        {
            List<string> mountPoints = GetMountPoints(volumeId);

            uint driveTypeRaw = Kernel32.GetDriveType(volumeId);
            List<VolumeDiskExtent> extents = WindowsDiskEnumerator.GetVolumeExtents(volumeId);

            Span<char> label = stackalloc char[MaxPath];
            Span<char> fsName = stackalloc char[MaxPath];

            if (!Kernel32.GetVolumeInformation(
                    volumeId,
                    ref MemoryMarshal.GetReference(label), (uint)label.Length,
                    out uint serial, out uint maxComponent, out uint fsFlags,
                    ref MemoryMarshal.GetReference(fsName), (uint)fsName.Length))
            {
                // A drive that is not ready is skipped; any other failure still lists the volume,
                // marked as not describable.
                if (Marshal.GetLastWin32Error() is Kernel32.ErrorNotReady)
                {
                    return null;
                }

                // Such a volume keeps its mount points and extents but reports "?" as its file
                // system and zero sizes, and is excluded with NoFileSystem whatever its drive
                // type.
                return new VolumeInfo(
                    volumeId, mountPoints, Label: null, FileSystem: "?",
                    MapDriveType(driveTypeRaw), TotalBytes: 0, FreeBytes: 0, BytesPerCluster: 0,
                    IsSystem: false, IsReadOnly: false, extents, VolumeExclusionReason.NoFileSystem);
            }

            string labelText = ReadNullTerminated(label);
            string fsText = ReadNullTerminated(fsName);

            long totalBytes = 0;
            long freeBytes = 0;

            // If the size query fails, both sizes stay 0 rather than failing the volume.
            if (Kernel32.GetDiskFreeSpaceEx(volumeId, out _, out ulong total, out ulong free))
            {
                totalBytes = (long)total;
                freeBytes = (long)free;
            }

            int clusterBytes = 0;

            if (Kernel32.GetDiskFreeSpace(volumeId, out uint sectorsPerCluster, out uint bytesPerSector, out _, out _))
            {
                // Sectors per cluster times bytes per sector, e.g. 8 × 512 = 4096; the product is
                // computed as uint before the cast.
                clusterBytes = (int)(sectorsPerCluster * bytesPerSector);
            }

            VolumeKind kind = MapDriveType(driveTypeRaw);
            // Only the read-only-volume bit of the file-system flags is used; serial and maximum
            // component length are ignored.
            bool isReadOnly = (fsFlags & Kernel32.FileReadOnlyVolume) != 0;

            VolumeExclusionReason exclusion = DetermineExclusion(kind, extents, disksByNumber);

            // A blank label becomes null and a blank file-system name becomes "?", matching the
            // undescribable case.
            return new VolumeInfo(
                volumeId,
                mountPoints,
                string.IsNullOrWhiteSpace(labelText) ? null : labelText,
                    string.IsNullOrWhiteSpace(fsText) ? "?" : fsText,
                kind,
                totalBytes,
                freeBytes,
                clusterBytes,
                IsSystemVolume(mountPoints),
                isReadOnly,
                extents,
                exclusion);
        }


        /// <summary>
        /// The checks run in a fixed order: a network or optical volume reports that reason even
        /// without extents. An extent on a disk number missing from the lookup does not exclude the
        /// volume; the first extent on a virtual disk does.
        /// </summary>
        private static VolumeExclusionReason DetermineExclusion(
            VolumeKind kind, List<VolumeDiskExtent> extents, Dictionary<int, DiskInfo> disksByNumber)
        {
            // Network shares do not live on a local disk.
            if (kind == VolumeKind.Network)
            {
                return VolumeExclusionReason.Network;
            }

            if (kind == VolumeKind.Optical)
            {
                return VolumeExclusionReason.Optical;
            }

            if (extents.Count == 0)
            {
                return VolumeExclusionReason.NotBackedByPhysicalDisk;
            }

            foreach (VolumeDiskExtent extent in extents)
            {
                if (disksByNumber.TryGetValue(extent.DiskNumber, out DiskInfo? disk) && disk.IsVirtual)
                {
                    return VolumeExclusionReason.VirtualDisk;
                }
            }

            return VolumeExclusionReason.None;
        }


        private static List<string> GetMountPoints(string volumeId)
        {
            char[] buffer = new char[MaxPath];

            if (!Kernel32.GetVolumePathNamesForVolumeName(volumeId, ref buffer[0], (uint)buffer.Length, out uint returned))
            {
                // The buffer was too small — retry once with the size the call reported.
                if (returned == 0 || returned > 64 * 1024)
                {
                    // A reported size of 0 or above 65536 characters is not retried, and the
                    // volume gets no mount points.
                    return [];
                }

                buffer = new char[returned];

                if (!Kernel32.GetVolumePathNamesForVolumeName(volumeId, ref buffer[0], (uint)buffer.Length, out _))
                {
                    return [];
                }
            }

            // The whole buffer is passed, but splitting stops at the first empty string, so unused
            // tail characters are never read as paths.
            return SplitMultiString(buffer);
        }


        /// <summary>
        /// Splits a REG_MULTI_SZ buffer — a sequence of NUL-terminated strings, closed by an empty one.
        /// </summary>
        private static List<string> SplitMultiString(ReadOnlySpan<char> buffer)
        {
            List<string> result = [];
            int start = 0;

            // Tracing "C:\\0E:\\0\0": the first NUL adds "C:\", the second adds "E:\", and the
            // third falls at start and ends the loop. Trailing text with no NUL is dropped.
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != '\0')
                {
                    continue;
                }

                if (i == start)
                {
                    break;      // empty string = end of list
                }

                result.Add(new string(buffer[start..i]));
                start = i + 1;
            }

            return result;
        }


        /// <summary>
        /// The root of the system directory, e.g. "C:\", marks a volume as system only when a mount
        /// point equals it ignoring case. A null or empty root marks none.
        /// </summary>
        private static bool IsSystemVolume(IReadOnlyList<string> mountPoints)
        {
            string? systemRoot = Path.GetPathRoot(Environment.SystemDirectory);

            if (string.IsNullOrEmpty(systemRoot))
            {
                return false;
            }

            foreach (string mountPoint in mountPoints)
            {
                if (string.Equals(mountPoint, systemRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Raw codes 2 to 6 map to the named kinds; any other value, including 0 and 1, becomes
        /// Unknown.
        /// </summary>
        private static VolumeKind MapDriveType(uint driveType) => driveType switch
        {
            2 => VolumeKind.Removable,
            3 => VolumeKind.Fixed,
            4 => VolumeKind.Network,
            5 => VolumeKind.Optical,
            6 => VolumeKind.RamDisk,
            _ => VolumeKind.Unknown,
        };


        /// <summary>
        /// With no NUL the whole buffer becomes the string.
        /// </summary>
        private static string ReadNullTerminated(ReadOnlySpan<char> buffer)
        {
            int end = buffer.IndexOf('\0');

            return new string(end < 0 ? buffer : buffer[..end]);
        }


        /// <summary>
        /// One provider is created per platform instance and returned on every read.
        /// </summary>
        public ISnapshotProvider Snapshots { get; } = new VssSnapshotProvider();
    }
