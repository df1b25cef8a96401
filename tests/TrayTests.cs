/*
 * Exercises the tray's Windows-side pieces: writing and reading the clipboard through
 * NativeMethods, PNG to DIBv5 and DIB to PNG conversion, exclusion of copies carrying private
 * markers, JSON settings and CNG key persistence, and startup registration. Test images are 1x2
 * bitmaps built with System.Drawing, so each row is a single pixel and row order is easy to check.
 * These tests change process-wide clipboard, key and startup state.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Tailfeather.Link.Clipboard;
using Tailfeather.Link.Identity;
using Tailfeather.Link.Pairing;
using Tailfeather.Tray;
using Tailfeather.Tray.Clipboard;
using Tailfeather.Tray.Identity;
using Tailfeather.Tray.Native;
using Xunit;

namespace Tailfeather.Tests;

// The clipboard tests run on the Win32 stand-in (stubs/win32), which ./build.sh test puts on LD_LIBRARY_PATH.
public sealed class TrayTests
{
    [Fact]
    public void AClipFromTheMacLandsAsCrlfTextPngAndDibV5()
    {
        byte[] png = Png(Color.Red, Color.Blue);
        // Lone LF becomes CRLF while existing CRLF is left alone, and the UTF-16 text gets a
        // terminating NUL that Read does not return.
        ClipboardPayload payload = ClipboardWriter.Prepare(ClipContent.Create("a\nb\r\nc", png, DateTimeOffset.UtcNow)!);

        Assert.Equal(ClipboardWriteOutcome.Written, ClipboardWriter.Write(0, payload));
        Assert.Equal("a\r\nb\r\nc\0", Encoding.Unicode.GetString(payload.UnicodeText!));
        Assert.Equal("a\r\nb\r\nc", ClipboardReader.Read(0)!.Text);
        // Both the registered PNG format and CF_DIBV5 must be on the clipboard after one write.
        Assert.True(NativeMethods.IsClipboardFormatAvailable(ClipboardReader.PngFormat.Value));
        Assert.True(NativeMethods.IsClipboardFormatAvailable(NativeMethods.CF_DIBV5));
        // 124-byte header, positive height (bottom-up): the first row stored is the blue bottom one.
        Assert.Equal([124, 0, 0, 0], payload.DibV5!.Take(4));
        Assert.Equal(2, BitConverter.ToInt32(payload.DibV5, 8));
        Assert.Equal([0xFF, 0, 0, 0xFF, 0, 0, 0xFF, 0xFF], payload.DibV5.Skip(124));
    }

    [Fact]
    public void APngAskingForTooManyPixelsGetsNoDib()
    {
        byte[] png = Png(Color.Red, Color.Blue);
        // In a PNG, offsets 16 and 20 are the high bytes of the big-endian IHDR width and height,
        // so each dimension becomes enormous.
        png[16] = png[20] = 0x7F;

        // The conversion gives up with null rather than allocating a DIB for that many pixels.
        Assert.Null(ClipboardWriter.ToDibV5(png));
    }

    [Fact]
    public void ADibCopiedHereBecomesAPngOfTheSamePixels()
    {
        // A 1x2 BI_RGB DIB at 24 bits, bottom row first, each row padded to four bytes.
        byte[] dib = [40, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 1, 0, 24, 0, .. new byte[24], 30, 200, 10, 0, 0, 0, 255, 0];

        using Bitmap image = new(new MemoryStream(ClipboardReader.ConvertImage(new ClipboardData(null, dib, false))!));

        // A bottom-up DIB stores the bottom row first, so its first stored pixel becomes y = 1 and
        // its second becomes y = 0.
        Assert.Equal((1, 2), (image.Width, image.Height));
        Assert.Equal(Color.Red.ToArgb(), image.GetPixel(0, 0).ToArgb());
        Assert.Equal(Color.FromArgb(255, 10, 200, 30).ToArgb(), image.GetPixel(0, 1).ToArgb());
    }

    [Theory]
    [InlineData("ExcludeClipboardContentFromMonitorProcessing", new byte[0], true)]
    [InlineData("CanIncludeInClipboardHistory", new byte[] { 0, 0, 0, 0 }, true)]
    [InlineData("CanIncludeInClipboardHistory", new byte[] { 1, 0, 0, 0 }, false)]
    public void PrivateMarkersExcludeTheCopy(string marker, byte[] value, bool excluded)
    {
        // The clipboard must be opened and emptied before any data can be set.
        Assert.True(NativeMethods.OpenClipboard(0) && NativeMethods.EmptyClipboard());
        // Places secret text together with the marker format, so only the marker decides whether
        // the copy is excluded.
        foreach ((uint format, byte[] data) in new[] { (NativeMethods.CF_UNICODETEXT, Encoding.Unicode.GetBytes("secret\0")), (NativeMethods.RegisterClipboardFormat(marker), value) })
        {
            // Each item is copied into moveable global memory, the form SetClipboardData accepts.
            nint memory = NativeMethods.GlobalAlloc(NativeMethods.GmemMoveable, (nuint)data.Length);
            Marshal.Copy(data, 0, NativeMethods.GlobalLock(memory), data.Length);
            NativeMethods.SetClipboardData(format, memory);
        }

        NativeMethods.CloseClipboard();

        // The first marker excludes even with no data; the history marker excludes only when its
        // DWORD is zero.
        Assert.Equal(excluded, ClipboardReader.Read(0)!.Excluded);
    }

    [Fact]
    public void TheSettingsFileKeepsThePairedMacsAcrossARestart()
    {
        // The GUID folder does not exist yet, so saving must succeed into a fresh directory.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        PairedMac mac = new("Studio", "ab12", "10.0.0.5", 52801);

        new JsonSettingsStore(path).SavePairedMacs([mac]);

        // A second store instance reads the file, so the entry cannot have come from memory.
        Assert.Equal([mac], new JsonSettingsStore(path).LoadPairedMacs());
    }

    [Fact]
    public void TheIdentityKeepsItsKeyAcrossARestart()
    {
        // A unique key name keeps test runs from reusing or overwriting each other's keys.
        string name = "Tailfeather Test " + Guid.NewGuid();
        ILinkIdentity first = new CngLinkIdentityStore(name).GetOrCreate();
        ILinkIdentity again = new CngLinkIdentityStore(name).GetOrCreate();

        Assert.Equal(first.Fingerprint, again.Fingerprint);
        // A signature from the reopened identity verifies against the first one's public key,
        // proving the same key pair was loaded.
        Assert.True(RsaLinkIdentity.Verify(first.PublicKey, [1, 2, 3], again.Sign([1, 2, 3])));
    }

    [Fact]
    public void StartWithWindowsTurnsOnAndOff()
    {
        // The user's own setting is saved and put back in finally, even when an assertion fails.
        bool before = StartupRegistration.IsEnabled;
        try
        {
            StartupRegistration.SetEnabled(true);
            Assert.True(StartupRegistration.IsEnabled);
            StartupRegistration.SetEnabled(false);
            Assert.False(StartupRegistration.IsEnabled);
        }
        finally
        {
            StartupRegistration.SetEnabled(before);
        }
    }

    /// <summary>
    /// Builds a 32-bit 1x2 PNG with top as pixel y = 0 and bottom as y = 1.
    /// </summary>
    private static byte[] Png(Color top, Color bottom)
    {
        using Bitmap bitmap = new(1, 2, PixelFormat.Format32bppArgb);
        bitmap.SetPixel(0, 0, top);
        bitmap.SetPixel(0, 1, bottom);
        using MemoryStream stream = new();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
