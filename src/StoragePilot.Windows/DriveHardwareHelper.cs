/*
 * Reports a drive's media type: a non-fixed drive returns its DriveType name, and a fixed drive
 * with a letter on Windows is opened as a volume device and queried for the seek-penalty property,
 * a penalty meaning "HDD" and none "SSD". Every case that cannot be opened or queried falls back
 * to "Fixed".
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StoragePilot.Windows;

/// <summary>Tells SSD from HDD through the volume's seek-penalty property (Windows); elsewhere names the drive type.</summary>
public static class DriveHardwareHelper
{
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7;

    /// <summary>
    /// Sequential layouts mirror the native query and descriptor structs field for field; QueryType
    /// is left 0, a standard query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        /// <summary>
        /// U1 marshals the native one-byte boolean rather than the default four-byte BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref StoragePropertyQuery input, int inputSize,
        out DeviceSeekPenaltyDescriptor output, int outputSize, out int returned, IntPtr overlapped);

    public static string DetectMediaType(string normalizedRoot, DriveType driveType)
    {
        if (driveType != DriveType.Fixed)
        {
            return driveType.ToString();
        }

        // Needs a drive-letter root such as "C:\"; a root like "/" or a UNC path ends here.
        if (!OperatingSystem.IsWindows() || normalizedRoot.Length < 2 || normalizedRoot[1] != ':')
        {
            return "Fixed";
        }

        // Query access (0) with read/write sharing (3) on \\.\C:, opened existing (3).
        using SafeFileHandle volume = CreateFileW($@"\\.\{normalizedRoot[..2]}", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (volume.IsInvalid)
        {
            return "Fixed";
        }

        var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty };
        // Both buffer sizes come from Marshal.SizeOf of the managed structs; a failed call yields
        // "Fixed".
        return DeviceIoControl(volume, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                   out DeviceSeekPenaltyDescriptor descriptor, Marshal.SizeOf<DeviceSeekPenaltyDescriptor>(), out _, IntPtr.Zero)
            ? descriptor.IncursSeekPenalty ? "HDD" : "SSD"
            : "Fixed";
    }
}
