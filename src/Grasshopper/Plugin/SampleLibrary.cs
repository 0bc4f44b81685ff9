/*
 * Keeps a local folder of sample definitions in step with a source, then lists or copies those
 * samples for the user. Resolve chooses the source. A folder with a remote catalog is left alone,
 * and a desktop installation's Samples folder is mirrored when its version matches. Otherwise the
 * samples embedded in the plug-in assembly are written out. Sync copies under a catalog that
 * records the version, file names and content hash, so unchanged content is skipped later.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Grasshopper;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class SampleLibrary
{
    private const string Prefix = "AltaVex.Samples.";

    /// <summary>
    /// A missing folder yields an empty list. Only .gh and .ghx files that are not links are
    /// returned, sorted by name ignoring case.
    /// </summary>
    internal static IReadOnlyList<SampleFile> List(string folder) =>
        !Directory.Exists(folder) ? [] :
        Directory.EnumerateFiles(folder)
            .Where(IsSample)
            .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Select(path => new SampleFile(Path.GetFileName(path), Path.GetFullPath(path)))
            .ToArray();

    internal static bool IsSample(string path) =>
        Path.GetExtension(path).Equals(".gh", StringComparison.OrdinalIgnoreCase) ||
        Path.GetExtension(path).Equals(".ghx", StringComparison.OrdinalIgnoreCase);

    internal static string Resolve(
        Assembly plugin,
		string? desktopPath = null,
		string? pluginFolder = null)
	{
        // With no explicit folder, the shared root is used and an exclusive lock file stays open
        // until Resolve returns, so a second process fails to open it instead of syncing
        // concurrently.
        if (pluginFolder == null) Directory.CreateDirectory(DesktopInstallation.Root);
        using var installLock = pluginFolder == null
            ? new FileStream(Path.Combine(DesktopInstallation.Root, "install.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
            : null;
        var folder = pluginFolder ?? DesktopInstallation.SamplesFolder;
        Directory.CreateDirectory(folder);
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The sample library cannot be a linked folder.");
        if (RemoteSampleLibrary.HasCatalog(folder)) return folder;
        desktopPath ??= DesktopInstallation.RegisteredPath;
        if (File.Exists(desktopPath))
        {
            var desktopFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(desktopPath))!, "Samples");
            var desktopVersion = ReleaseService.InstalledVersion(desktopPath);
            var versionPath = Path.Combine(desktopFolder, "version.txt");
            // Desktop samples are used only when version.txt parses and equals the installed
            // desktop version after normalizing, and IsNewer reports the plug-in's version and
            // build id as not newer than the installed build.
            if (File.Exists(versionPath) && Version.TryParse(File.ReadAllText(versionPath).Trim(), out var sampleVersion) &&
                ReleaseService.Normalize(sampleVersion) == ReleaseService.Normalize(desktopVersion ?? new(0, 0)) &&
                !ReleaseService.IsNewer(desktopVersion, ReleaseService.InstalledBuildId(desktopPath),
                    new DesktopRelease(plugin.GetName().Version, string.Empty, string.Empty, string.Empty, string.Empty,
                        ReleaseService.BuildId(plugin.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion))))
            {
                if (Path.GetFullPath(desktopFolder).Equals(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                    return folder;
                var files = Directory.EnumerateFiles(desktopFolder)
                    .Where(path => IsSample(path) || Path.GetFileName(path) == "README.md")
                    .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                    .Order(StringComparer.Ordinal).ToArray();
                Sync(folder, sampleVersion.ToString(), files.Select(Path.GetFileName).ToArray(),
                    name => File.OpenRead(Path.Combine(desktopFolder, name)));
                return folder;
            }
        }
        var version = plugin.GetName().Version!.ToString();
        var resources = plugin.GetManifestResourceNames()
            .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal))
            .Select(name => name[Prefix.Length..]).Where(ValidName)
            .Order(StringComparer.Ordinal).ToArray();
        Sync(folder, version, resources, name => plugin.GetManifestResourceStream(Prefix + name));
        return folder;
    }

    private static void Sync(string folder, string version, string[] resources, Func<string, Stream?> open)
    {
        var manifestPath = Path.Combine(folder, ".catalog.json");
        Catalog? old = null;
        if (File.Exists(manifestPath))
            try { old = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(manifestPath)); }
            catch (JsonException) { }
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var name in resources)
        {
            // The hash covers each name plus a newline and the SHA-256 of its content, in the
            // given sorted order, so a rename, reorder or content change alters it.
            hasher.AppendData(Encoding.UTF8.GetBytes(name + "\n"));
            using var source = open(name)!;
            hasher.AppendData(SHA256.HashData(source));
        }
        var contentHash = Convert.ToHexString(hasher.GetHashAndReset());
        // All writes are skipped when the version, hash and file list match the catalog and every
        // listed file is still on disk.
        if (old?.Version == version && old.ContentHash == contentHash &&
            resources.SequenceEqual(old.Files ?? []) && resources.All(name => File.Exists(Path.Combine(folder, name))))
            return;
        foreach (var oldFile in old?.Files ?? [])
            if (ValidName(oldFile) && !resources.Contains(oldFile, StringComparer.Ordinal))
                File.Delete(Path.Combine(folder, oldFile));
        foreach (var name in resources)
        {
            var outputPath = Path.Combine(folder, name);
            if (File.Exists(outputPath) && (File.GetAttributes(outputPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A sample file cannot be a link.");
            using var source = open(name)!;
            // Content is written to a .tmp file and then moved over the target, so an interrupted
            // copy leaves no half-written sample, and the finally removes any leftover temp file.
            var temp = outputPath + ".tmp";
            try
            {
                using (var write = File.Create(temp)) source.CopyTo(write);
                File.Move(temp, outputPath, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // The catalog and version.txt are written last, so an earlier failure leaves a stale
        // catalog and the next call syncs again.
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(new Catalog(version, resources, contentHash)));
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);
    }

    private static bool ValidName(string name) =>
        name.Length > 0 && name == Path.GetFileName(name) && !name.Contains(':') && !name.Contains('/') && !name.Contains('\\') &&
        (IsSample(name) || name == "README.md");

    internal static string WorkingCopy(string sample, string? projectsFolder = null)
    {
        if (!IsSample(sample) || !File.Exists(sample))
            throw new FileNotFoundException("The sample is no longer available. Refresh the sample list.");
        projectsFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AltaVex", "Sample Projects");
        Directory.CreateDirectory(projectsFolder);
        // The first eight hex digits of a new GUID are appended, so Bridge.gh becomes something
        // like Bridge-3f9a1c2e.gh. With overwrite off, a name clash throws rather than replacing a
        // file.
        var target = Path.Combine(projectsFolder,
            Path.GetFileNameWithoutExtension(sample) + "-" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(sample));
        File.Copy(sample, target, false);
        return target;
    }

    /// <summary>
    /// ContentHash defaults to empty, so a catalog lacking that field still deserializes, then
    /// fails the hash comparison and forces a sync.
    /// </summary>
    private sealed record Catalog(string Version, string[] Files, string ContentHash = "");
}

internal sealed record SampleFile(string Name, string Path);

/// <summary>
/// Samples that the desktop program downloaded into a folder, recorded in its remote catalog.
/// </summary>
internal static class RemoteSampleLibrary
{
    internal const string CatalogFile = ".remote-catalog.json";

    internal static bool HasCatalog(string folder) => File.Exists(Path.Combine(folder, CatalogFile));
}
