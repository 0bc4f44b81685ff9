/*
 * Checks that SupportLog holds entries in memory until a study folder is set, then writes them to
 * AltaVex-support.txt with personal data redacted. Clean flattens each message onto one line.
 * Writing to a log larger than 4 MiB first cuts it to about its newest 2 MiB of whole lines,
 * headed by a marker line.
 */
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class SupportLogTests
{
    [Fact]
    public void BuffersEntriesUntilTheStudyFolderIsKnownThenWritesThemRedacted()
    {
        using var temp = new TempDir();
        var log = new SupportLog();
        // No folder is known yet, so this entry can only be buffered.
        log.Write("Study", "Start", "user ann@example.com token=abc123 code 123456");
        Assert.Null(log.FilePath);
        // Setting the folder flushes the buffered entry, so the file ends up with both lines.
        log.SetStudyFolder(temp.Root);
        log.Write("Pipe", "Failed", exception: new InvalidOperationException("boom"));

        var lines = File.ReadAllLines(temp.Combine("AltaVex-support.txt"));
        Assert.Equal(2, lines.Length);
        // An email address, a token value and a six-digit number are each replaced with a
        // placeholder.
        Assert.EndsWith("] INFO Study.Start | user <email> token=<redacted> code <6-digit-code>", lines[0]);
        // An exception is written at ERROR level as its type name and message.
        Assert.EndsWith("] ERROR Pipe.Failed | exception=System.InvalidOperationException: boom", lines[1]);
    }

    [Fact]
    public void CleanFlattensLinesAndRedactsIdentifiersButNotLongerNumbers()
    {
        // Newline and tab become spaces, and "Email:" is rewritten as Email=<redacted>. A
        // user-profile path is masked, while the seven-digit number survives because only
        // six-digit codes are redacted.
        Assert.Equal("a b c Email=<redacted> deviceHash=<redacted> <user-path> 1234567",
            SupportLog.Clean("a\nb\tc Email: x@y.org deviceHash=f00 C:\\Users\\ann\\doc.gh 1234567"));
    }

    [Fact]
    public void TrimsALogPastFourMiBToAboutItsNewestTwoMiBOfWholeLines()
    {
        using var temp = new TempDir();
        var path = temp.Combine("AltaVex-support.txt");
        const int MiB = 1024 * 1024;
        var line = new string('x', 999) + "\n";
        // 4 × 1,048,576 / 1000 + 10 = 4,204 lines of 1000 bytes, which comes to 4,204,000 bytes,
        // just past 4 MiB.
        File.WriteAllText(path, string.Concat(Enumerable.Repeat(line, 4 * MiB / 1000 + 10)));

        // A log built with a fixed path writes at once, and this write triggers the trim.
        new SupportLog(path).Write("Log", "Newest");

        var lines = File.ReadAllLines(path);
        Assert.Equal("[Earlier diagnostics removed to keep this support log small]", lines[0]);
        // Every kept line between the marker and the new entry is whole, with no partial first
        // line.
        Assert.All(lines.Skip(1).Take(lines.Length - 2), kept => Assert.Equal(999, kept.Length));
        Assert.EndsWith("INFO Log.Newest", lines[lines.Length - 1]);
        // Kept lines plus the marker and new entry bring the size to roughly 2 MiB.
        Assert.InRange(new FileInfo(path).Length, 2 * MiB - 1000, 2 * MiB + 200);
    }
}
