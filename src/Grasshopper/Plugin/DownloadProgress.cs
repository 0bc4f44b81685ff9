/*
 * Turns byte counts and elapsed time into a completed fraction, a remaining-time estimate and a
 * status line.
 */
namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed record DownloadProgress(long Received, long? Total, TimeSpan Elapsed) {
    /// <summary>
    /// Null when the total is unknown or zero, and clamped so an overrun reads 100%.
    /// </summary>
    internal double? Fraction => Total is > 0 ? Math.Clamp(Received / (double)Total.Value, 0, 1) : null;
    /// <summary>
    /// Bytes left times seconds per byte. For example, 25 of 100 MB in 10 s gives 30 s.
    /// </summary>
    internal TimeSpan? Remaining => Total is > 0 && Received > 0 && Elapsed.TotalSeconds >= 1
        ? TimeSpan.FromSeconds(Math.Max(0, (Total.Value - Received) * Elapsed.TotalSeconds / Received))
        : null;
    internal string Text {
        get {
            string amount = Fraction is double fraction ? $"{fraction * 100:0}%" : $"{Received / 1048576d:0.0} MB";
            // Rounded up, so 90 s reads "About 2 min left".
            string time = Remaining is TimeSpan value
                ? value.TotalSeconds < 1 ? "Finishing download..." : "About " + (value.TotalMinutes >= 1 ? $"{Math.Ceiling(value.TotalMinutes):0} min" : $"{Math.Ceiling(value.TotalSeconds):0} sec") + " left"
                : Total is > 0 ? "Estimating time..." : "Time estimate unavailable";
            return "Downloading " + amount + " | " + time;
        }
    }
}
