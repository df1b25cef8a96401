namespace Tailfeather.Tray.Clipboard;

/// <summary>
/// The RDP-converted formats for one mirrored clip: UTF-16LE text (CRLF,
/// null-terminated), PNG, and CF_DIBV5 that's alpha'ed and
/// exactly 124-byte-headered because mstsc drops the clip otherwise.
/// </summary>
internal sealed record ClipboardPayload(byte[]? UnicodeText, byte[]? Png, byte[]? DibV5);
