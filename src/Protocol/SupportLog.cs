/*
 * Writes diagnostics as one line per entry, with identifiers masked by Clean, and appends them to
 * a text file. Write formats the entry, and Append either queues it or hands it to
 * AppendToFileLocked, which trims the file before each write. The queue and the path are shared
 * state guarded by _gate. The listed I/O exception types are caught, so they do not reach callers.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Telretec.AltaVex.Protocol;

/// <summary>
/// Stores a local, redacted diagnostic trail in the study folder. Entries written before a folder is known are
/// buffered and flushed once the folder is set.
/// </summary>
public sealed class SupportLog
{
    /// <summary>
    /// Once the file grows past 4 MiB, TrimIfNeeded cuts it back to roughly its last 2 MiB.
    /// </summary>
    private const long MaxBytes = 4 * 1024 * 1024;
    /// <summary>
    /// When the queue already holds 256 entries, the oldest one is dropped before a new one is
    /// added.
    /// </summary>
    private const int MaxBufferedEntries = 256;
    private static readonly Regex Email = new(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UserPath = new(@"(?i)\b[A-Z]:\\Users\\[^\s\""']+", RegexOptions.Compiled);
    /// <summary>
    /// Keeps the field name and replaces its value, up to the next whitespace, comma or semicolon.
    /// </summary>
    private static readonly Regex SensitiveField = new(@"(?i)\b(email|e-mail|code|voucher|token|session|device(?:hash|id)?)\s*[:=]\s*[^\s,;]+", RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds match exactly six digits and skip longer digit runs.
    /// </summary>
    private static readonly Regex SixDigitCode = new(@"(?<!\d)\d{6}(?!\d)", RegexOptions.Compiled);
    private readonly object _gate = new();
    private readonly Queue<string> _pending = new();
    private string? _filePath;

    public static SupportLog Local { get; } = new();

    public SupportLog(string? path = null)
    {
        // A relative path is resolved against the current directory at construction time.
        if (!string.IsNullOrWhiteSpace(path)) _filePath = Path.GetFullPath(path);
    }

    public string? FilePath { get { lock (_gate) return _filePath; } }

    public void SetStudyFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var path = Path.Combine(Path.GetFullPath(folder), "AltaVex-support.txt");
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The path is set before flushing so that AppendToFileLocked can use it. If a
                // flush write throws, the dequeued entry is lost, the rest stay queued, and new
                // entries go straight to the file.
                _filePath = path;
                while (_pending.Count > 0) AppendToFileLocked(_pending.Dequeue());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }
    }

    public void Write(string area, string eventName, string? detail = null, Exception? exception = null)
    {
        var level = exception is null ? "INFO" : "ERROR";
        var entry = new StringBuilder()
            .Append('[').Append(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'")).Append("] ")
            .Append(level).Append(' ').Append(Clean(area)).Append('.').Append(Clean(eventName));
        if (!string.IsNullOrWhiteSpace(detail)) entry.Append(" | ").Append(Clean(detail));
        if (exception is not null)
        {
            entry.Append(" | exception=").Append(Clean(exception.GetType().FullName ?? exception.GetType().Name)).Append(": ").Append(Clean(exception.Message));
            if (!string.IsNullOrWhiteSpace(exception.StackTrace))
                entry.Append(" | stack=").Append(Clean(exception.StackTrace));
        }
        // Every entry ends with a newline, which lets TrimIfNeeded cut the file on an entry
        // boundary.
        Append(entry.AppendLine().ToString());
    }

    public static string Clean(string value)
    {
        // Keep logs stack-trace readable for support while stripping payload separators and common identifiers.
        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // Order matters. For example, "code=123456" becomes "code=<redacted>" before the six-digit
        // rule runs.
        cleaned = Email.Replace(cleaned, "<email>");
        cleaned = SensitiveField.Replace(cleaned, "$1=<redacted>");
        cleaned = SixDigitCode.Replace(cleaned, "<6-digit-code>");
        cleaned = UserPath.Replace(cleaned, "<user-path>");
        return cleaned;
    }

    private void Append(string entry)
    {
        lock (_gate)
        {
            if (_filePath is null)
            {
                if (_pending.Count == MaxBufferedEntries) _pending.Dequeue();
                _pending.Enqueue(entry);
                return;
            }
            try { AppendToFileLocked(entry); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }
    }

    private void AppendToFileLocked(string entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath!)!);
        // Makes up to five attempts. After an IOException on attempts 0–3 it waits 40, 80, 120 and
        // then 160 ms, and a fifth failure propagates to the caller's catch.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // FileShare.None means any other open handle causes an IOException, and ReadWrite
                // access is needed so the trim step can read the tail.
                using var stream = new FileStream(_filePath!, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                TrimIfNeeded(stream);
                stream.Seek(0, SeekOrigin.End);
                var bytes = Encoding.UTF8.GetBytes(entry);
                stream.Write(bytes);
                stream.Flush();
                break;
            }
            catch (IOException) when (attempt < 4) { Thread.Sleep(40 * (attempt + 1)); }
        }
    }

    private static void TrimIfNeeded(FileStream stream)
    {
        const int TargetBytes = 2 * 1024 * 1024;
        if (stream.Length <= MaxBytes) return;

        // Starts 2 MiB before the end and skips past the next newline, so the kept tail begins on
        // a whole entry. A 5 MiB file keeps at most its last 2 MiB.
        stream.Position = stream.Length - TargetBytes;
        while (stream.Position < stream.Length && stream.ReadByte() != '\n') { }
        var retainedLength = stream.Length - stream.Position;
        var retained = new byte[retainedLength];
        stream.ReadExactly(retained);

        var marker = Encoding.UTF8.GetBytes("[Earlier diagnostics removed to keep this support log small]\n");
        stream.Position = 0;
        // The file is truncated, then rewritten as the marker followed by the kept tail. The
        // caller then seeks to the end to append.
        stream.SetLength(0);
        stream.Write(marker);
        stream.Write(retained);
    }
}
