using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Tailfeather.Tray.Native;

namespace Tailfeather.Tray.Clipboard;

/// <summary>What was copied here; Excluded when the copying app marked it private.</summary>
internal sealed record ClipboardData(string? Text, byte[]? Dib, bool Excluded);

/// <summary>Reads the Windows clipboard via the classic Win32 API.</summary>
internal static class ClipboardReader
{
    public static readonly Lazy<uint> PngFormat = new(() => NativeMethods.RegisterClipboardFormat("PNG"));

    private static readonly Lazy<uint> ExcludeFormat =
        new(() => NativeMethods.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"));

    private static readonly Lazy<uint> HistoryFormat =
        new(() => NativeMethods.RegisterClipboardFormat("CanIncludeInClipboardHistory"));

    /// <summary>Opens the clipboard, trying again a few times while another app holds it.</summary>
    public static bool TryOpen(nint owner)
    {
        for (int attempt = 1; !NativeMethods.OpenClipboard(owner); attempt++)
        {
            if (attempt == 5)
            {
                return false;
            }

            Thread.Sleep(20);
        }

        return true;
    }

    /// <summary>The clipboard's text and DIB; null when it stayed locked.</summary>
    public static ClipboardData? Read(nint owner)
    {
        if (!TryOpen(owner))
        {
            return null;
        }

        try
        {
            // Password managers and the like set either marker to keep monitors such as this one away.
            if (NativeMethods.IsClipboardFormatAvailable(ExcludeFormat.Value)
                || Get(HistoryFormat.Value) is { Length: >= 4 } history && BitConverter.ToInt32(history, 0) == 0)
            {
                return new ClipboardData(null, null, Excluded: true);
            }

            string? text = Get(NativeMethods.CF_UNICODETEXT) is { } unicode ? Encoding.Unicode.GetString(unicode) : null;
            return new ClipboardData(text?.Split('\0')[0], Get(NativeMethods.CF_DIB), Excluded: false);
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>The DIB as a PNG; null when there is none or GDI+ cannot read it.</summary>
    public static byte[]? ConvertImage(ClipboardData data)
    {
        if (data.Dib is not { Length: >= 40 } dib)
        {
            return null;
        }

        // A DIB is a BMP file less its 14-byte file header, whose pixel offset skips the info header,
        // the masks that follow a 40-byte BI_BITFIELDS header, and the colour table.
        int header = BitConverter.ToInt32(dib, 0), bits = BitConverter.ToUInt16(dib, 14);
        int colours = BitConverter.ToInt32(dib, 32) is > 0 and var used ? used : bits <= 8 ? 1 << bits : 0;
        int offset = 14 + header + (header == 40 && BitConverter.ToInt32(dib, 16) == 3 ? 12 : 0) + 4 * colours;
        byte[] file = [(byte)'B', (byte)'M', .. BitConverter.GetBytes(14 + dib.Length), 0, 0, 0, 0, .. BitConverter.GetBytes(offset), .. dib];
        try
        {
            using MemoryStream input = new(file), output = new();
            using (Bitmap bitmap = new(input))
            {
                bitmap.Save(output, ImageFormat.Png);
            }

            return output.ToArray();
        }
        catch (Exception e) when (e is ArgumentException or ExternalException)
        {
            return null;
        }
    }

    private static byte[]? Get(uint format)
    {
        nint handle = NativeMethods.GetClipboardData(format);
        nint data = handle == 0 ? 0 : NativeMethods.GlobalLock(handle);
        if (data == 0)
        {
            return null;
        }

        try
        {
            byte[] bytes = new byte[(int)NativeMethods.GlobalSize(handle)];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            NativeMethods.GlobalUnlock(handle);
        }
    }
}
