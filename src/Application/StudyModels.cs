/*
 * Locates and migrates study folders and checks study settings. StudyPaths renames the legacy
 * "models" backup folder to the current name, picks which baseline folder to read, and looks for a
 * study.json near a saved document whose project id matches. StudySession and StudyProgress carry
 * a study's saved state and its progress counts. StudyValidation turns minute and second inputs
 * into whole seconds, rejects out-of-range options by throwing ArgumentException, and formats
 * durations for display.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;
public static class StudyPaths
{
    public const string BackupDirectory = "model-backups";

    public static void MigrateLegacyBackups(string folder)
    {
        string root = Path.GetFullPath(folder);
        string legacy = Path.Combine(root, "models"), current = Path.Combine(root, BackupDirectory);
        // Nothing happens when there is no legacy folder or when the current folder already
        // exists, so an existing current folder is never overwritten or merged.
        if (!Directory.Exists(legacy) || Directory.Exists(current)) return;
        // The move is refused with an IOException if the root, the legacy folder or any entry
        // beneath it is a reparse point such as a symbolic link or junction.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(legacy) & FileAttributes.ReparsePoint) != 0 ||
            Directory.EnumerateFileSystemEntries(legacy, "*", SearchOption.AllDirectories)
                .Any(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("Cannot rename linked model backup folders.");
        Directory.Move(legacy, current);
    }

    /// <summary>
    /// Prefers the current backup folder. If the upgrade rename did not happen, the
    /// unchanged legacy baseline is used in place.
    /// </summary>
    public static string Baseline(string folder)
    {
        string current = Path.Combine(folder, BackupDirectory, "baseline");
        string legacy = Path.Combine(folder, "models", "baseline");
        // The legacy path is returned only when the current one is missing and the legacy one
        // exists; otherwise the current path is returned even if it does not exist yet.
        return !Directory.Exists(current) && Directory.Exists(legacy) ? legacy : current;
    }

    /// <summary>Searches near the saved Rhino document, independent of the machine-specific absolute path.</summary>
    public static StudyProjectLink? FindPortable(string? document, Guid projectId)
    {
        if (string.IsNullOrWhiteSpace(document) || projectId == Guid.Empty) return null;
        string? directory = Path.GetDirectoryName(Path.GetFullPath(document));
        // The document's own folder and up to three parents are checked, four levels in all,
        // stopping early at the drive root where GetDirectoryName returns null.
        for (int depth = 0; depth < 4 && directory is not null; depth++, directory = Path.GetDirectoryName(directory))
        {
            string path = Path.Combine(directory, "study.json");
            if (!File.Exists(path)) continue;
            // Unreadable files, denied access and malformed JSON are ignored so the search moves
            // on to the next parent folder.
            try
            {
                // Web defaults read camelCase property names without regard to case, and enums are
                // read from their names.
                JsonSerializerOptions options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
                StudySession? candidate = JsonSerializer.Deserialize<StudySession>(File.ReadAllText(path), options);
                // The link records the folder that holds the matching study.json, not the file
                // path.
                if (candidate?.Schema?.Project?.ProjectId == projectId) return new StudyProjectLink(projectId, directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return null;
    }
}
/// <summary>
/// A new session starts at case index zero with no failures, no reuse and the state "Ready".
/// </summary>
public sealed record StudySession(int FormatVersion, Guid StudyId, StudySchema Schema, StudyOptions Options,
    long NextIndex = 0, long Failed = 0, double ActiveSeconds = 0, string State = "Ready", long Reused = 0, string? PauseReason = null);

public sealed record StudyProgress(long Finished, long Total, long Failed, string State,
    double ActiveSeconds = 0, double? RemainingSeconds = null, long Reused = 0);

/// <summary>
/// Single validation boundary for durations and study operation policy. Validation failures are
/// reported as exceptions.
/// </summary>
public static class StudyValidation
{
    /// <summary>
    /// Seven days expressed in seconds.
    /// </summary>
    private const int MaximumSeconds = 604_800;
    public static int Duration(decimal? minutes, decimal? seconds, bool allowZero)
    {
        const int secondsPerMinute = 60;
        // Both parts must be present, whole and non-negative, with seconds from 0 to 59; 1.5
        // minutes or 60 seconds is rejected.
        if (!minutes.HasValue || !seconds.HasValue || minutes < 0 || seconds < 0 || seconds >= secondsPerMinute ||
            decimal.Truncate(minutes.Value) != minutes.Value || decimal.Truncate(seconds.Value) != seconds.Value)
            throw new ArgumentException("Enter whole minutes and seconds (seconds must be 0–59).");
        // For example, 2 minutes and 30 seconds gives 150; Options applies the upper limits
        // afterwards.
        int value = (int)(minutes.Value * secondsPerMinute + seconds.Value);
        if (!allowZero && value == 0) throw new ArgumentException("The case time limit must be at least one second.");
        return value;
    }

    public static void Options(StudyOptions options)
    {
        if (!double.IsFinite(options.DelaySeconds) || options.DelaySeconds is < 0 or > 86_400)
            throw new ArgumentException("Delay must be between zero and 24 hours.");
        if (options.TimeoutSeconds is < 1 or > MaximumSeconds)
            throw new ArgumentException("The case time limit must be between one second and seven days.");
        if (options.RunLimitSeconds is < 0 or > MaximumSeconds)
            throw new ArgumentException("The run duration must be between zero (disabled) and seven days.");
        // A missing completion setting counts as keeping Rhino open without saving, which passes
        // the checks below.
        StudyCompletionOptions completion = options.Completion ?? new(false, CompletionAction.KeepOpen);
        if (!Enum.IsDefined(completion.Action)) throw new ArgumentException("Choose a valid completion action.");
        // Closing Rhino or shutting down Windows is allowed only when model copies are saved.
        if (completion.Action is CompletionAction.CloseRhino or CompletionAction.ShutdownWindows && !completion.SaveModels)
            throw new ArgumentException("Saving Rhino and Grasshopper copies is required before closing Rhino or shutting down Windows.");
    }

    public static string FormatTime(double seconds)
    {
        // NaN, infinite and negative values show an em dash.
        if (!double.IsFinite(seconds) || seconds < 0) return "—";
        if (seconds > TimeSpan.FromDays(36_500).TotalSeconds) return "Over 100 years";
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        // Seconds are dropped once days appear: 90061 seconds gives "1d 1h 1m", and 3725 gives "1h
        // 2m 5s".
        return time.Days > 0 ? $"{time.Days}d {time.Hours}h {time.Minutes}m"
            : time.Hours > 0 ? $"{time.Hours}h {time.Minutes}m {time.Seconds}s" : $"{time.Minutes}m {time.Seconds}s";
    }

}
