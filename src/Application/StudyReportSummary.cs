/*
 * Builds the summary figures for a study report from the session and its recorded cases. It counts
 * planned and recorded cases, tallies each status, times only the cases that actually ran, and
 * turns failed or missing screenshots into warnings.
 */
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

public sealed record StudyReportSummary(
    long Planned,
    int Recorded,
    int Completed,
    int Failed,
    int TimedOut,
    int Interrupted,
    long Remaining,
    int Reused,
    double ActiveSeconds,
    double CalculationSeconds,
    double? MeanCaseSeconds,
    IReadOnlyList<StudyReportWarning> Warnings)
{
    public static StudyReportSummary Create(StudySession session, IReadOnlyList<StudyCaseReport> cases)
    {
        // The planned count is the product of every variable's Count, starting from 1, so counts 3
        // and 4 give 12 and no variables give 1. The checked multiply throws OverflowException
        // rather than wrapping.
        var planned = session.Schema.Variables.Aggregate(1L, (count, variable) => checked(count * variable.Count));
        // Reused cases and cases with a non-finite or negative duration are left out, so the
        // timing figures cover only cases that were actually run.
        var executed = cases.Where(item => item.Result.ReusedFrom is null &&
            double.IsFinite(item.Result.DurationMilliseconds) &&
            item.Result.DurationMilliseconds >= 0).ToArray();
        var calculationSeconds = executed.Sum(item => item.Result.DurationMilliseconds / 1000d);
        // Null Images counts as no images. Warnings carry a one-based case number (Index + 1), and
        // an image without an Error but with empty PNG bytes gets the default text.
        var warnings = cases
            .SelectMany(item => (item.Result.Images ?? Array.Empty<StudyImage>()).Where(image => image.Error is not null || image.Png.Length == 0)
                .Select(image => new StudyReportWarning(item.Result.Index + 1L, $"{image.Name}: {image.Error ?? "No screenshot was recorded."}")))
            .ToArray();
        // Remaining is clamped at 0 when more cases were recorded than planned. MeanCaseSeconds is
        // null when no case qualifies for timing, which avoids dividing by zero.
        return new StudyReportSummary(
            Planned: planned,
            Recorded: cases.Count,
            Completed: cases.Count(item => item.Result.Status == CaseStatus.Completed),
            Failed: cases.Count(item => item.Result.Status == CaseStatus.Failed),
            TimedOut: cases.Count(item => item.Result.Status == CaseStatus.TimedOut),
            Interrupted: cases.Count(item => item.Result.Status == CaseStatus.Interrupted),
            Remaining: Math.Max(0, planned - cases.Count),
            Reused: cases.Count(item => item.Result.ReusedFrom is not null),
            ActiveSeconds: session.ActiveSeconds,
            CalculationSeconds: calculationSeconds,
            MeanCaseSeconds: executed.Length == 0 ? null : calculationSeconds / executed.Length,
            Warnings: warnings);
    }
}
