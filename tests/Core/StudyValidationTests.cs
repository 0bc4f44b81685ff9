/*
 * Tests the StudyValidation helpers. Duration turns entered minutes and seconds into whole
 * seconds, Options accepts or refuses study limits and completion choices, and FormatTime renders
 * a seconds count for display.
 */
using Telretec.AltaVex.Application;
using Xunit;
using static Telretec.AltaVex.Application.StudyValidation;

namespace Telretec.AltaVex.Tests.Core;

public class StudyValidationTests
{
    [Fact]
    public void ValidatesEnteredLimitsAndFormatsTheirTime()
    {
        // 2 minutes and 5 seconds give 2 × 60 + 5 = 125.
        var timeout = Duration(2, 5, allowZero: false);
        Assert.Equal(125, timeout);
        // Options returns nothing; these options are valid when it does not throw.
        Options(new StudyOptions(1.5, timeout, new StudyCompletionOptions(true, CompletionAction.ShutdownWindows)));
        Assert.Equal("2m 5s", FormatTime(timeout));
    }

    [Fact]
    public void DurationRefusesPartsThatAreNotWholeMinutesAndSeconds()
    {
        Assert.Equal(0, Duration(0, 0, allowZero: true));
        // Each pair breaks one rule: fractional minutes, fractional seconds, negative minutes,
        // seconds of 60 or more, and a missing part.
        foreach (var (minutes, seconds) in new (decimal?, decimal?)[] { (1.5m, 0), (1, 0.5m), (-1, 0), (1, 60), (null, 0) })
            Assert.Throws<ArgumentException>(() => Duration(minutes, seconds, allowZero: true));
        // Zero is refused only when allowZero is false, and the message names the one-second
        // minimum.
        var zero = Assert.Throws<ArgumentException>(() => Duration(0, 0, allowZero: false));
        Assert.Contains("at least one second", zero.Message);
    }

    [Fact]
    public void OptionsRefuseOutOfRangeLimitsAndClosingWithoutSavedCopies()
    {
        // The upper bounds are inclusive: 86,400 for the first value and 604,800 for the time
        // limits.
        Options(new StudyOptions(86_400, 604_800, null, 604_800));
        // The lower bounds hold too, and CloseDesktop may run without saved copies.
        Options(new StudyOptions(0, 1, new StudyCompletionOptions(false, CompletionAction.CloseDesktop)));
        // Each entry breaks one rule: a value out of range, NaN, closing Rhino or Windows without
        // saved copies, or an undefined completion action.
        var refused = new StudyOptions[]
        {
            new(-1), new(86_401), new(double.NaN),
            new(TimeoutSeconds: 0), new(TimeoutSeconds: 604_801),
            new(RunLimitSeconds: -1), new(RunLimitSeconds: 604_801),
            new(Completion: new(false, CompletionAction.CloseRhino)),
            new(Completion: new(false, CompletionAction.ShutdownWindows)),
            new(Completion: new(true, (CompletionAction)9)),
        };
        foreach (var options in refused) Assert.Throws<ArgumentException>(() => Options(options));
    }

    [Fact]
    public void FormatTimeShowsDashOverflowAndDayOrHourForms()
    {
        // NaN and negative times show a dash instead of a figure.
        Assert.Equal("—", FormatTime(double.NaN));
        Assert.Equal("—", FormatTime(-1));
        // Anything beyond 36,500 days is shown as a capped phrase.
        Assert.Equal("Over 100 years", FormatTime(36_501 * 86_400d));
        // 90,061 s is 1 day, 1 hour, 1 minute and 1 second. The day form drops the seconds.
        Assert.Equal("1d 1h 1m", FormatTime(90_061));
        // Below a day the hour form keeps seconds, so 3,605 s shows "1h 0m 5s".
        Assert.Equal("1h 0m 5s", FormatTime(3_605));
    }
}
