/*
 * Decides whether a saved study may be resumed or reused against the live model and sampling
 * domain, using SHA-256 hashes of the model, inputs and variable bounds. SameModel gates both
 * CanApplyOriginal and Explain. CaseKey joins a model string with canonical inputs, so identical
 * cases hash alike.
 */
using Telretec.AltaVex.Protocol;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telretec.AltaVex.Application;

public static class StudyCompatibility
{
    /// <summary>
    /// Accepts either the current fingerprint or the verified previous one. The legacy fingerprint
    /// counts only for saved studies that carry no model parts.
    /// </summary>
    public static bool SameModel(StudySchema saved, StudySchema live) =>
        saved.Fingerprint == live.Fingerprint || saved.Fingerprint == live.VerifiedPreviousFingerprint
        || (saved.ModelParts is null && saved.Fingerprint == live.LegacyFingerprint);
    /// <summary>
    /// Keys are sorted ordinally and values are formatted with the invariant culture, so the same
    /// inputs give the same JSON of key and value pairs whatever the dictionary order or locale.
    /// </summary>
    public static string Inputs(IReadOnlyDictionary<string, decimal> values) => JsonSerializer.Serialize(values.OrderBy(x => x.Key, StringComparer.Ordinal)
        .Select(x => new[] { x.Key, x.Value.ToString("G29", CultureInfo.InvariantCulture) }));
    public static string CaseKey(string model, IReadOnlyDictionary<string, decimal> values) => Hash(model + "\n" + Inputs(values));
    public static string DomainKey(StudySchema schema) => Hash(JsonSerializer.Serialize(schema.Variables.Select(v => new { v.Key, v.Minimum, v.Maximum, v.Step, v.Values })));
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as uppercase hex, 64 characters long.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public static bool CanApplyOriginal(StudySchema saved, StudySchema live)
    {
        if (!SameModel(saved, live)) return false;
        foreach (var variable in saved.Variables)
        {
            var currentVariable = live.Variables.SingleOrDefault(v => v.Key == variable.Key);
            if (currentVariable is null) return false;
            if (currentVariable.Values is not null)
            {
                if (variable.Count > currentVariable.Values.Count) return false;
                for (long i = 0; i < variable.Count; i++) if (!currentVariable.Values.Contains(variable.ValueAt(i))) return false;
            }
            else
            {
                // A range variable must keep its first and last saved values inside the live
                // bounds and on the live grid. For example, a live minimum of 0 with step 0.5
                // accepts a saved minimum of 2, but a saved step of 0.75 leaves 0.75 % 0.5 = 0.25
                // and is rejected.
                if (variable.ValueAt(0) < currentVariable.Minimum || variable.ValueAt(variable.Count - 1) > currentVariable.Maximum) return false;
                var valuesOutsideGrid = variable.Values?.Any(value => (value - currentVariable.Minimum) % currentVariable.Step != 0m) == true;
                var endpointOutsideGrid = variable.Values is null && (variable.Minimum - currentVariable.Minimum) % currentVariable.Step != 0m;
                var artificialUpper = variable.Values is null && variable.Count > 1 && variable.Step % currentVariable.Step != 0m;
                if (valuesOutsideGrid || endpointOutsideGrid || artificialUpper) return false;
            }
        }
        // Every saved key was found above, so equal counts mean the live schema adds no variables.
        return saved.Variables.Count == live.Variables.Count;
    }
    public static string Explain(StudySchema saved, StudySchema live)
    {
        if (SameModel(saved, live)) return "The calculation is compatible. Only the sampling domain may differ.";
        if (saved.ModelParts is null || live.ModelParts is null) return "The calculation differs, or this older study cannot be verified with the current definition.";
        var old = saved.ModelParts.ToDictionary(p => p.Key);
        var now = live.ModelParts.ToDictionary(p => p.Key);
        // A key counts as changed when either side lacks it or the part hashes differ. At most
        // eight names are listed, and the live name is preferred.
        var changed = old.Keys.Union(now.Keys).Where(key => !old.TryGetValue(key, out var a) || !now.TryGetValue(key, out var b) || a.Hash != b.Hash)
            .Take(8).Select(key => now.GetValueOrDefault(key)?.Name ?? old[key].Name);
        return $"Calculation changed: {string.Join(", ", changed)}. Resume and reuse are blocked. Restore the model-backups/baseline model.3dm and definition.gh files (models/baseline for older studies), or restart.";
    }
}
