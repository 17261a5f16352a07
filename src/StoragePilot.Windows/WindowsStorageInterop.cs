using System.Runtime.InteropServices;

namespace StoragePilot.Windows;

/// <summary>Shell32 recycle bin calls (Windows only: elsewhere shell32 cannot be loaded and the call throws).</summary>
public static class WindowsStorageInterop
{
    private const uint SherbNoConfirmation = 0x00000001;
    private const uint SherbNoProgressUi = 0x00000002;
    private const uint SherbNoSound = 0x00000004;

    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public int Size;
        public long SizeBytes;
        public long NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref ShQueryRbInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(IntPtr hwnd, string? rootPath, uint flags);

    /// <summary>Size and item count of the recycle bins of all drives.</summary>
    public static (long bytes, long itemCount) QueryRecycleBin()
    {
        var info = new ShQueryRbInfo { Size = Marshal.SizeOf<ShQueryRbInfo>() };
        int hr = SHQueryRecycleBinW(null, ref info);
        Marshal.ThrowExceptionForHR(hr);
        return (info.SizeBytes, info.NumItems);
    }

    /// <summary>Empties the recycle bins of all drives without confirmation.</summary>
    public static bool EmptyRecycleBin()
    {
        return SHEmptyRecycleBinW(IntPtr.Zero, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound) >= 0;
    }
}
