using System.Diagnostics;
using Tailfeather.Link.Diagnostics;

namespace Tailfeather.Tray;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // This must run before any window is created.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new TrayApplicationContext(new FileLog()));
    }
}

/// <summary>Where this program keeps its files, and its name on the network.</summary>
internal static class AppPaths
{
    private static readonly string Root =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tailfeather");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string LogFolder => Path.Combine(Root, "Logs");
    public static string ComputerName => Environment.MachineName;

    public static void OpenLogFolder()
    {
        Directory.CreateDirectory(LogFolder);
        // The quotes keep a path with spaces as one argument. Dispose releases only the Process
        // object; Explorer keeps running.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LogFolder + "\"") { UseShellExecute = false })?.Dispose();
    }
}

/// <summary>The log: one line an entry, appended to a file in the log folder.</summary>
internal sealed class FileLog : ILinkLog
{
    private readonly object gate = new();
    private readonly string file;

    public FileLog()
    {
        Directory.CreateDirectory(AppPaths.LogFolder);
        file = Path.Combine(AppPaths.LogFolder, "Tailfeather.log");
    }

    public void Write(LinkLogLevel level, string message)
    {
        lock (gate)
        {
            // Each call opens and closes the file, so the lock keeps writers on several threads
            // from colliding or interleaving lines.
            File.AppendAllText(file, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level}: {message}{Environment.NewLine}");
        }
    }
}
