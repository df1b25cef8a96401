using Tailfeather.Tray.Native;

namespace Tailfeather.Tray.Clipboard;

/// <summary>A hidden window that Windows tells of every clipboard change.</summary>
internal sealed class ClipboardMonitor : NativeWindow, IDisposable
{
    public event EventHandler? Changed;

    /// <summary>False when Windows refused the listener.</summary>
    public bool Start()
    {
        // Mono cannot create a window without a caption.
        CreateHandle(new CreateParams { Caption = "Tailfeather clipboard" });
        return NativeMethods.AddClipboardFormatListener(Handle);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            NativeMethods.RemoveClipboardFormatListener(Handle);
            DestroyHandle();
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        base.WndProc(ref m);
    }
}
