namespace FenveVex.Core.Diagnostics;

/// <summary>
/// Appends timestamped lines to log.txt under <see cref="AppPaths.DataDirectory"/>.
/// Thread-safe, and never throws: it is called from catch blocks and timer threads.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(AppPaths.DataDirectory, "log.txt");

    public static void Debug(string message) => Write("DEBUG", message);
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

    private static void Write(string level, string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(FilePath, line);
            }
        }
        catch { }
    }
}
