using System.Runtime.InteropServices;

namespace Tailfeather.Tray.Native;

/// <summary>The Win32 clipboard and global-memory calls.</summary>
internal static class NativeMethods
{
    public const uint CF_DIB = 8;
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_DIBV5 = 17;
    /// <summary>
    /// SetClipboardData accepts only memory allocated with this flag.
    /// </summary>
    public const uint GmemMoveable = 0x0002;
    /// <summary>
    /// Sent to windows registered with AddClipboardFormatListener each time the clipboard's
    /// contents change.
    /// </summary>
    public const int WM_CLIPBOARDUPDATE = 0x031D;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// On success the clipboard owns the memory, so the caller frees it only when this returns
    /// zero.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint format, nint memory);

    /// <summary>
    /// The clipboard keeps the handle, which is valid only until CloseClipboard; copy the data
    /// before closing.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    public static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterClipboardFormatW")]
    public static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nuint GlobalSize(nint memory);
}
