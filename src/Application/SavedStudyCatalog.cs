/*
 * Reads a recorded study from an absolute folder by parsing its study.json manifest, checking it,
 * and counting the case files in its "cases" subfolder. Read rejects any manifest or progress it
 * does not accept by throwing, and ListRegistered relies on this. ListRegistered follows each link
 * file in a directory to a study folder through Read, skips link files that fail, and returns the
 * studies that have recorded cases, sorted by project name and then folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

/// <summary>Recorded study data and its complete execution combinations.</summary>
public sealed record SavedStudyInfo(
    string Folder,
    StudySession Session,
    long Total,
    long Recorded)
{
    /// <summary>
    /// Both counters must reach the total: with Total 12, NextIndex 12 and 11 case files, the study
    /// is Partial.
    /// </summary>
    public bool Completed => Session.NextIndex == Total && Recorded == Total;

    public string Label =>
        $"{Session.Schema.ProjectName} · {Recorded:N0}/{Total:N0} · {(Completed ? "Completed" : "Partial")} · {Folder}";
}

/// <summary>
/// Safely enumerates the runs that the desktop application recorded.
/// </summary>
public static class SavedStudyCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static SavedStudyInfo Read(string folder)
    {
        if (!Path.IsPathFullyQualified(folder))
            throw new InvalidDataException("Choose an absolute study folder.");

        // Trimming the trailing separator makes "C:\s\" and "C:\s" the same folder key in
        // ListRegistered.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string text = File.ReadAllText(Path.Combine(folder, "study.json"));
        StudySession session = JsonSerializer.Deserialize<StudySession>(text, Json)
            ?? throw new InvalidDataException("The study manifest is empty.");
        if (session.FormatVersion != 2 || session.StudyId == Guid.Empty || session.Schema?.Variables is not { Count: > 0 })
            throw new InvalidDataException("The study manifest is not supported.");
        // Each variable needs either a non-empty Values list or, when Values is null, a range with
        // a positive Step and Maximum not below Minimum.
        if (session.Schema.Variables.Any(variable => variable is null ||
                variable.Values is { Count: 0 } ||
                variable.Values is null &&
                (variable.Step <= decimal.Zero || variable.Maximum < variable.Minimum)))
            throw new InvalidDataException("Invalid saved variable domain.");
        // The total is the product of the variables' Count values, so counts 3, 4 and 5 give 60.
        // Checked overflow throws OverflowException.
        long total = session.Schema.Variables.Aggregate(1L, (count, variable) => checked(count * variable.Count));
        long recorded = Directory.EnumerateFiles(Path.Combine(folder, "cases"), "*.json").LongCount();
        if (total <= 0 || session.NextIndex < 0 || session.NextIndex > total || recorded > total)
            throw new InvalidDataException("Invalid saved study progress.");
        return new SavedStudyInfo(folder, session, total, recorded);
    }

    public static IReadOnlyList<SavedStudyInfo> ListRegistered(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        var studies = new Dictionary<string, SavedStudyInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                StudyProjectLink? link = JsonSerializer.Deserialize<StudyProjectLink>(File.ReadAllText(file), Json);
                if (link is null || string.IsNullOrWhiteSpace(link.Folder)) continue;
                SavedStudyInfo study = Read(link.Folder);
                // Studies with no recorded cases are left out. TryAdd keeps the first link found
                // for a folder and ignores later duplicates.
                if (study.Recorded > 0) studies.TryAdd(study.Folder, study);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or OverflowException)
            {
                continue;
            }
        }
        return [.. studies.Values.OrderBy(study => study.Session.Schema.ProjectName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(study => study.Folder, StringComparer.OrdinalIgnoreCase)];
    }
}
