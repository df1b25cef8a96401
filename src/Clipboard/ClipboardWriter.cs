using System.Buffers.Binary;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Tailfeather.Link.Clipboard;
using Tailfeather.Tray.Native;

namespace Tailfeather.Tray.Clipboard;

/// <summary>How a clipboard write fared against other owners.</summary>
internal enum ClipboardWriteOutcome
{
    Written,
    /// <summary>Another app held the clipboard; try again shortly.</summary>
    Locked,
    /// <summary>Clipboard or memory allocation failure; not worth retrying.</summary>
    Failed
}

/// <summary>
/// Builds RDP-ready clipboard formats from Mac clips and writes them to
/// the Windows clipboard via the classic Win32 API.
/// </summary>
internal static class ClipboardWriter
{
    private const int BitmapV5HeaderLength = 124;
    private const uint BiBitfields = 3;
    private const uint LcsSrgb = 0x73524742; // 'sRGB'
    private const uint LcsGmImages = 4;
    // A decompression bomb shouldn't be able to ask for the whole address space.
    private const long MaxDibBytes = 256L << 20;

    /// <summary>Computes the RDP-ready formats a clip will be written with.</summary>
    public static ClipboardPayload Prepare(ClipContent clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        byte[]? text = clip.TextUtf8 is not null
            ? Encoding.Unicode.GetBytes(ToCrlf(Encoding.UTF8.GetString(clip.TextUtf8)) + '\0')
            : null;
        return new ClipboardPayload(text, clip.Png, clip.Png is null ? null : ToDibV5(clip.Png));
    }

    /// <summary>Writes a prepared clip, replacing the clipboard wholesale.</summary>
    public static ClipboardWriteOutcome Write(nint owner, ClipboardPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A false return means another window holds the clipboard open, so the caller may retry;
        // every later failure maps to Failed instead.
        if (!ClipboardReader.TryOpen(owner))
            return ClipboardWriteOutcome.Locked;
        try
        {
            // Emptying also makes the owner window the clipboard owner, which SetClipboardData
            // requires; skipping it would leave stale formats from the previous clip.
            if (!NativeMethods.EmptyClipboard())
                return ClipboardWriteOutcome.Failed;
            // Each format is attempted even after one fails, so a partial write still offers what
            // succeeded, yet the result is Failed.
            var ok = true;
            if (payload.UnicodeText is not null)
                ok &= Set(NativeMethods.CF_UNICODETEXT, payload.UnicodeText);
            if (payload.Png is not null)
                ok &= Set(ClipboardReader.PngFormat.Value, payload.Png);
            if (payload.DibV5 is not null)
                ok &= Set(NativeMethods.CF_DIBV5, payload.DibV5);
            return ok ? ClipboardWriteOutcome.Written : ClipboardWriteOutcome.Failed;
        }
        finally
        {
            // Runs on every path after a successful open, including the early Failed return, so
            // the clipboard is never left locked.
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// Normalises line endings to CRLF so a bare LF doesn't reach the
    /// remote side unchanged.
    /// </summary>
    internal static string ToCrlf(string text)
    {
        // CRLF is collapsed first so existing pairs aren't doubled: "a\r\nb\nc" becomes
        // "a\r\nb\r\nc", not "a\r\r\nb\r\nc".
        return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Re-encodes a PNG as the bottom-up CF_DIBV5 mstsc's clipboard sync
    /// accepts, preserving alpha with the BGRA masks GDI expects;
    /// null when the PNG doesn't decode.
    /// </summary>
    internal static byte[]? ToDibV5(byte[] png)
    {
        // Reject oversized headers before decoding — a PNG can declare more
        // pixels than we're willing to hold in one contiguous clipboard block.
        if (png.Length < 24 || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            || (ulong)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)) * BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)) > (ulong)(MaxDibBytes / 4))
            return null;
        try
        {
            using var stream = new MemoryStream(png, writable: false);
            using var image = new Bitmap(stream);
            int width = image.Width;
            int height = image.Height;
            // Four bytes per pixel leaves every row a multiple of four, so DIB rows need no
            // padding.
            int rowBytes = width * 4;
            // The header pre-check caps width times height at 64M pixels, so a 8192x8192 image
            // (256 MiB of pixels) is the largest accepted.
            var data = new byte[BitmapV5HeaderLength + rowBytes * height];

            var h = data.AsSpan(0, BitmapV5HeaderLength);
            BinaryPrimitives.WriteUInt32LittleEndian(h, BitmapV5HeaderLength); // bV5Size
            BinaryPrimitives.WriteInt32LittleEndian(h[4..], width);            // bV5Width
            BinaryPrimitives.WriteInt32LittleEndian(h[8..], height);           // bV5Height (positive => bottom-up)
            BinaryPrimitives.WriteUInt16LittleEndian(h[12..], 1);              // bV5Planes
            BinaryPrimitives.WriteUInt16LittleEndian(h[14..], 32);             // bV5BitCount
            BinaryPrimitives.WriteUInt32LittleEndian(h[16..], BiBitfields);    // bV5Compression
            // Fits in uint because the pixel count is capped at MaxDibBytes / 4.
            BinaryPrimitives.WriteUInt32LittleEndian(h[20..], (uint)(rowBytes * height)); // bV5SizeImage
            BinaryPrimitives.WriteUInt32LittleEndian(h[40..], 0x00FF0000);     // bV5RedMask
            BinaryPrimitives.WriteUInt32LittleEndian(h[44..], 0x0000FF00);     // bV5GreenMask
            BinaryPrimitives.WriteUInt32LittleEndian(h[48..], 0x000000FF);     // bV5BlueMask
            BinaryPrimitives.WriteUInt32LittleEndian(h[52..], 0xFF000000);     // bV5AlphaMask
            BinaryPrimitives.WriteUInt32LittleEndian(h[56..], LcsSrgb);        // bV5CSType
            BinaryPrimitives.WriteUInt32LittleEndian(h[108..], LcsGmImages);   // bV5Intent

            // Locking as 32bpp ARGB yields little-endian BGRA bytes, matching the masks written
            // into the header.
            var access = image.LockBits(new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Source row 0 is the top row, so for height 3 it lands in the last slot (index 2)
                // of the bottom-up buffer.
                for (var row = 0; row < height; row++) // GDI orders DIB rows bottom-up
                    Marshal.Copy(access.Scan0 + row * access.Stride, data,
                        BitmapV5HeaderLength + (height - 1 - row) * rowBytes, rowBytes);
            }
            finally
            {
                image.UnlockBits(access);
            }
            return data;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            return null; // a PNG GDI+ can't model; the text alternatives still transfer
        }
    }

    private static bool Set(uint format, byte[] data)
    {
        // At least one byte is requested so an empty payload still gets a valid handle.
        var handle = NativeMethods.GlobalAlloc(NativeMethods.GmemMoveable, (nuint)Math.Max(1, data.Length));
        if (handle == 0)
            return false;
        var locked = NativeMethods.GlobalLock(handle);
        if (locked == 0)
        {
            NativeMethods.GlobalFree(handle);
            return false;
        }
        // Copying happens after the lock so the moveable block has a fixed address while being
        // written.
        Marshal.Copy(data, 0, locked, data.Length);
        NativeMethods.GlobalUnlock(handle);
        if (NativeMethods.SetClipboardData(format, handle) == 0) // on success the clipboard owns the handle
        {
            // Freed only on failure; after a successful SetClipboardData the system owns the
            // memory and freeing it here would corrupt the clip.
            NativeMethods.GlobalFree(handle);
            return false;
        }
        return true;
    }
}
