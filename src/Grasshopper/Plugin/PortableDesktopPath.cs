namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>
/// Resolves the AltaVex portable desktop executable for a plug-in running alongside it.
/// When no path is configured explicitly, the plugin DLL's directory is the search root.
/// </summary>
internal static class PortableDesktopPath
{
    internal static string Resolve(string configuredPath, string? pluginFile)
    {
        // An explicit path wins and is returned trimmed, without checking that the file exists.
        if (!string.IsNullOrWhiteSpace(configuredPath)) return configuredPath.Trim();
        if (string.IsNullOrWhiteSpace(pluginFile))
            throw new InvalidOperationException(
                "Cannot locate the plugin folder. Set App Path to the portable desktop executable.");
        // GetFullPath first, so a relative plug-in path still yields a directory; the executable
        // is expected in a "Desktop" subfolder beside the DLL.
        var pluginDir = Path.GetDirectoryName(Path.GetFullPath(pluginFile))!;
        return Path.Combine(pluginDir, "Desktop", DesktopInstallation.Executable);
    }
}
