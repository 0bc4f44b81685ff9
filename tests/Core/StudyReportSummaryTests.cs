/*
 * Checks that StudyReportSummary.Create derives a study's counts, timings and screenshot warnings
 * from its case reports. Planned comes from the product of the variable grid sizes. Remaining is
 * planned minus recorded, clamped at zero. Only fresh, finite, non-negative case times add to
 * calculation time.
 */
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class StudyReportSummaryTests
{
    /// <summary>
    /// Builds one case report with empty inputs and outputs; passing no images leaves Images null
    /// rather than empty.
    /// </summary>
    static StudyCaseReport Case(long index, CaseStatus status, double milliseconds, Guid? reusedFrom = null, params StudyImage[] images) =>
        new(new StudyCandidate(Guid.Empty, index, Guid.NewGuid(), new Dictionary<string, decimal>()),
            new StudyResult(Guid.Empty, index, Guid.NewGuid(), new Dictionary<string, double?>(), [], "m", milliseconds,
                Status: status, ReusedFrom: reusedFrom, Images: images.Length == 0 ? null : images));

    [Fact]
    public void SummarisesCountsTimingAndScreenshotWarnings()
    {
        // a has 3 grid values (0..2 step 1) and b has 2, so 6 cases are planned.
        var session = Studies.Session("Tower", new("a", "A", 0, 2, 1), new("b", "B", 0, 1, 1)) with { ActiveSeconds = 50 };
        var summary = StudyReportSummary.Create(session,
        [
            Case(0, CaseStatus.Completed, 2000, null, new StudyImage("s", "Side", [1])),
            Case(1, CaseStatus.Failed, 4000, null, new StudyImage("v", "View", [1], "Capture failed")),
            Case(2, CaseStatus.TimedOut, 9000, Guid.NewGuid()),
            Case(3, CaseStatus.Interrupted, -5, null, new StudyImage("t", "Top", [])),
            Case(4, CaseStatus.Completed, double.NaN),
        ]);

        // Five are recorded, so 1 remains. Indices 0 and 4 are completed, and index 2 is reused.
        Assert.Equal((6L, 5, 2, 1, 1, 1, 1L, 1), (summary.Planned, summary.Recorded, summary.Completed, summary.Failed,
            summary.TimedOut, summary.Interrupted, summary.Remaining, summary.Reused));
        // 2000 + 4000 ms gives 6 s. The reused 9000 ms, the negative -5 and NaN are left out, so
        // the mean is 6 / 2 = 3.
        Assert.Equal((50d, 6d, (double?)3d), (summary.ActiveSeconds, summary.CalculationSeconds, summary.MeanCaseSeconds));
        // Warnings number cases from 1 (index 1 becomes 2). An image error is shown after the
        // capture name, and an empty image says nothing was recorded; cases without images give no
        // warning.
        Assert.Equal(new[] { new StudyReportWarning(2, "View: Capture failed"), new StudyReportWarning(4, "Top: No screenshot was recorded.") },
            summary.Warnings);
    }

    [Fact]
    public void RemainingNeverGoesNegativeAndMeanIsNullWithoutFreshRuns()
    {
        var reused = Guid.NewGuid();
        // A 0..0 variable plans a single case, yet two are recorded.
        var summary = StudyReportSummary.Create(Studies.Session("Tower", new StudyVariable("a", "A", 0, 0, 1)),
            [Case(0, CaseStatus.Completed, 100, reused), Case(1, CaseStatus.Completed, 100, reused)]);
        // Remaining stops at 0 instead of -1. With only reused runs there is no time, and the mean
        // is null rather than zero.
        Assert.Equal((1L, 0L, 0d, (double?)null), (summary.Planned, summary.Remaining, summary.CalculationSeconds, summary.MeanCaseSeconds));
    }
}
