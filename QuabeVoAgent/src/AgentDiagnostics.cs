/*
 * Appends timestamped entries to one live log file in MachineAgentStore's directory and reads back
 * its end for display. Write serializes appends through a single lock, renames the file to a ".1"
 * copy once it reaches the size limit, and swallows any failure so logging never throws. ReadTail
 * returns at most the last 512 KiB, dropping a cut-off first line, or a message when the file is
 * missing or unreadable. LiveFileLoggerProvider routes Microsoft.Extensions.Logging entries of
 * Information and above into Write.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace QuabeVo.Agent;

internal static class AgentDiagnostics
{
    /// <summary>
    /// Rotation threshold: 5 * 1024 * 1024 = 5,242,880 bytes.
    /// </summary>
    private const long MaximumLogBytes = 5 * 1024 * 1024;
    private const int MaximumTailBytes = 512 * 1024;
    /// <summary>
    /// Shared by every Write call in this process so rotation and appends never interleave.
    /// </summary>
    private static readonly object Gate = new();

    public static void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(MachineAgentStore.DirectoryPath);
                // Runs before the stream opens, so after a rename the entry goes into a new empty
                // file.
                RotateIfNeeded();

                using var stream = new FileStream(
                    MachineAgentStore.LiveLogPath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                writer.Write(" [");
                writer.Write(level.ToString().ToUpperInvariant());
                writer.Write("] [");
                writer.Write(category);
                writer.Write("] ");
                // Line breaks become spaces so the header and message stay on one line; exception
                // text below may span several lines.
                writer.WriteLine(message.ReplaceLineEndings(" "));

                if (exception is not null)
                {
                    writer.WriteLine(exception.ToString());
                }
            }
        }
        catch
        {
        }
    }

    public static string ReadTail()
    {
        try
        {
            if (!File.Exists(MachineAgentStore.LiveLogPath))
            {
                return "El servicio aun no ha generado eventos.";
            }

            using var stream = new FileStream(
                MachineAgentStore.LiveLogPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);

            if (stream.Length > MaximumTailBytes)
            {
                // For a 600 KiB file, reading starts 88 KiB in; that position can fall mid-line.
                stream.Seek(-MaximumTailBytes, SeekOrigin.End);
            }

            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            string text = reader.ReadToEnd();

            if (stream.Length > MaximumTailBytes)
            {
                // Drops text up to the first newline because the seek probably cut that line; with
                // no newline, everything is kept.
                int firstLine = text.IndexOf('\n');

                if (firstLine >= 0)
                {
                    text = text[(firstLine + 1)..];
                }
            }

            return text;
        }
        catch (Exception ex)
        {
            return "No se pudo leer el monitor: " + ex.Message;
        }
    }

    private static void RotateIfNeeded()
    {
        string path = MachineAgentStore.LiveLogPath;

        if (!File.Exists(path) || new FileInfo(path).Length < MaximumLogBytes)
        {
            return;
        }

        // Overwriting means only one older generation survives beside the live file.
        File.Move(path, path + ".1", true);
    }
}

internal sealed class LiveFileLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        return new LiveFileLogger(categoryName);
    }

    public void Dispose()
    {
    }

    private sealed class LiveFileLogger : ILogger
    {
        private readonly string _category;

        public LiveFileLogger(string category)
        {
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Trace and Debug entries are discarded.
            return logLevel >= LogLevel.Information;
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // The exception is passed separately so Write appends its full ToString after the
                // formatted message.
                AgentDiagnostics.Write(logLevel, _category, formatter(state, exception), exception);
            }
        }
    }
}
