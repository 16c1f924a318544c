/*
 * Writes one plain log line per call, with its level, to standard error.
 */
namespace Cordyceps.Core;

public static class DebugLog
{
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
        => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} [Hyperceps] {level} {message}");
}
