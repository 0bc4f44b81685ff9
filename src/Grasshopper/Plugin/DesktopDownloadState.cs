/*
 * Immutable download progress: a status text, a failure flag and an optional fraction.
 */
namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed record DesktopDownloadState(string Status, bool Failed = false, double? Fraction = null);
