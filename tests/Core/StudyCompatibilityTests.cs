/*
 * Checks when a saved study schema may be reapplied to a live one, and the text that explains the
 * outcome. A saved study is accepted only when it shows the same model by fingerprint and every
 * saved value lies on the live variable's range grid or in its value list. Canonical input
 * strings, case keys and domain keys are checked for stability across key order, trailing zeros
 * and the current culture.
 */
using System.Globalization;
using Telretec.AltaVex.Protocol;
using Xunit;
using static Telretec.AltaVex.Application.StudyCompatibility;

namespace Telretec.AltaVex.Tests.Core;

public class StudyCompatibilityTests
{
    /// <summary>
    /// The key doubles as the display name; Range spells out a minimum, maximum and step grid.
    /// </summary>
    static StudyVariable Range(string key, decimal min, decimal max, decimal step) => new(key, key, min, max, step);
    /// <summary>
    /// A list variable keeps a dummy 0..0 range with step 1, so only the explicit Values decide
    /// which values it allows.
    /// </summary>
    static StudyVariable List(string key, params decimal[] values) => new(key, key, 0, 0, 1, Values: values);
    /// <summary>
    /// Every schema here shares one document path and leaves its two trailing collections empty, so
    /// only the fingerprint and variables differ.
    /// </summary>
    static StudySchema Model(string fingerprint, params StudyVariable[] variables) => new("doc.gh", fingerprint, variables, [], []);

    /// <summary>
    /// The live grids allow x in {0,2,...,12} and y in {0,2,...,10}; m may be 1, 2 or 3.
    /// </summary>
    static readonly StudySchema Live = Model("fp", Range("x", 0, 12, 2), List("m", 1, 2, 3), Range("y", 0, 10, 2));

    [Fact]
    public void SavedStudyOfTheSameModelInsideTheLiveDomainCanBeApplied()
    {
        // x at 2, 6 and 10 lands on the step-2 grid, and m {1,3} is a subset of the live list. y
        // is saved as a list {4,8} against a live range, and that is accepted because both values
        // sit on the grid.
        var saved = Model("fp", Range("x", 2, 10, 4), List("m", 1, 3), List("y", 4, 8));
        Assert.True(CanApplyOriginal(saved, Live));
        Assert.StartsWith("The calculation is compatible.", Explain(saved, Live));
    }

    [Fact]
    public void SameModelAcceptsTheVerifiedPreviousAndTheLegacyFingerprintOnlyWithoutModelParts()
    {
        // The live schema carries three fingerprints it will recognise: its own, a verified
        // previous one and a legacy one.
        var live = Model("new") with { VerifiedPreviousFingerprint = "previous", LegacyFingerprint = "legacy" };
        Assert.True(SameModel(Model("previous"), live));
        Assert.True(SameModel(Model("legacy"), live));
        // Setting ModelParts, even to an empty list, is enough to refuse the legacy fingerprint.
        Assert.False(SameModel(Model("legacy") with { ModelParts = [] }, live));
        Assert.False(SameModel(Model("other"), live));
    }

    [Fact]
    public void CanApplyOriginalRefusesOtherModelsAndValuesOffTheLiveDomain()
    {
        StudyVariable x = Range("x", 2, 10, 4), m = List("m", 1, 3), y = List("y", 4, 8);
        // Each entry differs from the accepted saved study in exactly one way, so every refusal
        // rule is exercised alone.
        var refused = new[]
        {
            Model("other", x, m, y),
            Model("fp", Range("x", 2, 14, 4), m, y), // past the maximum
            Model("fp", Range("x", 1, 9, 4), m, y), // off the grid
            Model("fp", Range("x", 2, 11, 3), m, y), // step off the grid
            Model("fp", x, List("m", 1, 4), y), // not in the list
            Model("fp", x, m, List("y", 4, 5)), // listed value off the grid
            Model("fp", x, m, y, Range("z", 0, 1, 1)), // not live
            Model("fp", x, m), // live has one more
        };
        Assert.All(refused, saved => Assert.False(CanApplyOriginal(saved, Live)));
    }

    [Fact]
    public void ExplainNamesChangedAddedAndRemovedParts()
    {
        // Geometry keeps its id, name and version, so it counts as unchanged. Material changes
        // version, "old" disappears and "new" appears.
        var saved = Model("a") with { ModelParts = [new("geo", "Geometry", "1"), new("mat", "Material", "2"), new("old", "Old load", "3")] };
        var live = Model("b") with { ModelParts = [new("geo", "Geometry", "1"), new("mat", "Material v2", "9"), new("new", "New load", "4")] };
        // A changed part is named by its live name, a removed part by its saved name and an added
        // part by its live name, in the order changed, removed, added.
        Assert.StartsWith("Calculation changed: Material v2, Old load, New load.", Explain(saved, live));
        // A saved study with no model parts cannot be compared part by part, and the explanation
        // says so instead.
        Assert.Contains("older study cannot be verified", Explain(Model("a"), live));
    }

    [Fact]
    public void InputsAndKeysAreCanonicalAndFollowTheirSources()
    {
        // Upper-case "B" and lower-case "b" are distinct keys, and 1.50m carries a trailing zero.
        var values = new Dictionary<string, decimal> { ["b"] = 1.50m, ["a"] = 2m, ["B"] = -0.25m };
        var reordered = new Dictionary<string, decimal> { ["B"] = -0.25m, ["a"] = 2.0m, ["b"] = 1.5m };
        var culture = CultureInfo.CurrentCulture;
        // A German culture writes decimals with a comma, so switching to it proves Inputs formats
        // invariantly; the finally block restores the caller's culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // Keys are sorted ordinally, so "B" comes before "a". Values lose trailing zeros, so 1.50
        // becomes "1.5".
        try { Assert.Equal("[[\"B\",\"-0.25\"],[\"a\",\"2\"],[\"b\",\"1.5\"]]", Inputs(values)); }
        finally { CultureInfo.CurrentCulture = culture; }

        var key = CaseKey("model", values);
        // 2.0m versus 2m, 1.5m versus 1.50m and a different insertion order still give the same
        // key.
        Assert.Equal(key, CaseKey("model", reordered));
        Assert.NotEqual(key, CaseKey("model 2", values));
        Assert.NotEqual(key, CaseKey("model", new Dictionary<string, decimal>(values) { ["a"] = 3m }));

        // A domain key depends on the variable grid and not on the fingerprint: the same grid
        // under "a" and "b" matches, while step 3 instead of 2 differs.
        var domain = DomainKey(Model("a", Range("x", 0, 12, 2)));
        Assert.Equal(domain, DomainKey(Model("b", Range("x", 0, 12, 2))));
        Assert.NotEqual(domain, DomainKey(Model("a", Range("x", 0, 12, 3))));
    }
}
