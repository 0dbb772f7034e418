using System.IO;
using SelreFen.Services;

namespace SelreFen;

/// <summary>
/// The diagnostics log: one sanitized line per call, appended from any thread to a rolling file in
/// the data folder that the support report reads back.
/// </summary>
public partial class App
{
    private const long MaxLogBytes = 512 * 1024;
    private static readonly object LogLock = new();

    public static string CrashLogPath => SecurityPolicy.DataPath("Logs", "selrefen.log");

    /// <summary>The Settings switch; while it is off nothing is written.</summary>
    public static bool DiagnosticsEnabled { get; set; } = true;

    /// <summary>Never throws; when the log cannot be written the line is dropped.</summary>
    public static void WriteDiagnostic(string message)
    {
        if (!DiagnosticsEnabled) return;
        try
        {
            var line = $"{DateTime.UtcNow:O} {SecurityPolicy.SanitizeForLog(message).ReplaceLineEndings(" ")}{Environment.NewLine}";
            var path = CrashLogPath;
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The previous file is kept as .old, so the log and its history stay under the
                // size the support report reads.
                if (File.Exists(path) && new FileInfo(path).Length + line.Length > MaxLogBytes)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, line);
            }
        }
        catch
        {
        }
    }
}
