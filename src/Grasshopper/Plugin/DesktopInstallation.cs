/*
 * Downloads a release ZIP and its SHA256 checksum over HTTPS, checks the package against the hash,
 * extracts it into a fresh staging folder under the root, then swaps that folder in as App and
 * records the executable path in installation.json. ReadPath reads that record back and returns
 * the path only while the file still exists. Install holds an exclusive lock file for its whole
 * run. If it fails after the swap begins, it removes the new App and moves the previous one back
 * before rethrowing. Temporary files are removed on every outcome, and the backup is removed only
 * on success.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>User-local trusted installation.</summary>
internal static class DesktopInstallation
{
    internal const string Executable = "Telretec.AltaVex.Desktop.exe";
    internal static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltaVex");
    /// <summary>
    /// The record is read again on each access, so an install made since the last read is seen at
    /// once.
    /// </summary>
    internal static string RegisteredPath => ReadPath(Root);
    internal static string AppFolder => Path.Combine(Root, "App");
    internal static string SamplesFolder => Path.Combine(Root, "Samples");

    internal static string ReadPath(string root)
    {
        var registration = Path.Combine(root, "installation.json");
        // A missing record, an unreadable or malformed file, or a missing Executable property all
        // give "", the same result as having no installation.
        if (!File.Exists(registration)) return "";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(registration));
            string value = document.RootElement.GetProperty("Executable").GetString() ?? "";
            return File.Exists(value) ? value : "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or KeyNotFoundException) { return ""; }
    }

    internal static async Task<string> Install(HttpClient client, DesktopRelease release,
        Action<string> report, CancellationToken token, string? root = null)
    {
        if (release.Package.Length == 0 || release.Checksum.Length == 0)
            throw new InvalidOperationException("The release is missing the Windows ZIP or its SHA256 checksum.");
        root ??= Root;
        Directory.CreateDirectory(root);
        // FileShare.None makes a second Install on the same root fail when it opens this lock,
        // instead of both runs competing over App.
        using var installLock = new FileStream(Path.Combine(root, "install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var app = Path.Combine(root, "App");
        // Random names keep stage and backup apart from each other and from folders left behind by
        // earlier runs.
        var stage = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(root, ".previous-" + Guid.NewGuid().ToString("N"));
        var zip = stage + ".zip";
        var registrationFile = Path.Combine(root, "installation.json");
        var temporaryRegistration = stage + ".json";
        var oldMoved = false;
        var installed = false;
        try
        {
            report("Checking packageâ€¦");
            using (var checksumResponse = await client.GetAsync(ReleaseService.Https(release.Checksum),
                HttpCompletionOption.ResponseHeadersRead, token))
            {
                checksumResponse.EnsureSuccessStatusCode();
                using var stream = await checksumResponse.Content.ReadAsStreamAsync(token);
                // The buffer is one byte over the 1024-byte limit, so filling it proves the file
                // is too large without reading the rest of the stream.
                var buffer = new byte[1025];
                int length = 0;
                while (length < buffer.Length)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(length), token);
                    if (read == 0) break;
                    length += read;
                }
                if (length > 1024) throw new InvalidDataException("The checksum file is too large.");
                string checksumText = Encoding.UTF8.GetString(buffer, 0, length).Trim();
                // Only the first whitespace-separated token is kept, so a line such as "hash
                // AltaVex-Windows-x64.zip" yields just the hash.
                string expected = checksumText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? "";
                if (!System.Text.RegularExpressions.Regex.IsMatch(expected, "^[0-9a-fA-F]{64}$"))
                    throw new InvalidDataException("Invalid SHA256 checksum.");
                report("Downloadingâ€¦");
                using var response = await client.GetAsync(ReleaseService.Https(release.Package),
                    HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                // HttpClient may follow redirects, and RequestMessage.RequestUri then holds the
                // final address, so the scheme is checked after the response arrives.
                if (response.RequestMessage?.RequestUri?.Scheme != "https")
                    throw new InvalidDataException("The download redirected away from HTTPS.");
                using (var source = await response.Content.ReadAsStreamAsync(token))
                {
                    using var target = new FileStream(zip, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 81_920, true);
                    var packageBuffer = new byte[81_920];
                    long total = 0, lastReport = 0;
                    int count;
                    while ((count = await source.ReadAsync(packageBuffer, token)) != 0)
                    {
                        total += count;
                        if (total > 512L * 1024 * 1024)
                            throw new InvalidDataException("The download exceeds 512 MB.");
                        await target.WriteAsync(packageBuffer.AsMemory(0, count), token);
                        // Progress is reported each time more than 4 MB has arrived since the last
                        // report. With 81,920-byte reads, the first report comes near 4.06 MB and
                        // shows "Downloading 4 MB".
                        if (total - lastReport > 4L * 1024 * 1024)
                        {
                            report($"Downloading {total / 1048576} MBâ€¦");
                            lastReport = total;
                        }
                    }
                }
                using (var target = File.OpenRead(zip))
                {
                    // The hash covers the whole written file and is compared case-insensitively. A
                    // mismatch stops the run before App is touched.
                    if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(target, token))
                        .Equals(expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Package verification failed. The current installation was preserved.");
                }
            }
            report("Installingâ€¦");
            Extract(zip, stage, token);
            if (!File.Exists(Path.Combine(stage, Executable)))
                throw new InvalidDataException("The package does not contain the AltaVex executable.");
            // Only a running copy whose main module is this root's App executable blocks the
            // install. When a module path cannot be read, the install stops.
            foreach (Process running in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Executable)))
            {
                using (running)
                {
                    try
                    {
                        if (string.Equals(running.MainModule?.FileName, Path.Combine(app, Executable),
                            StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Close AltaVex before installing an update.");
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        throw new InvalidOperationException(
                            "Cannot verify whether AltaVex is running. Close it before installing.");
                    }
                }
            }
            // This is the last cancellation check, because the move sequence below does not
            // observe the token.
            token.ThrowIfCancellationRequested();
            var registration = JsonSerializer.Serialize(new
            {
                Executable = Path.Combine(app, Executable), Version = release.Version.ToString()
            });
            // The record is written beside the stage and moved over installation.json only after
            // App is in place, so it never points into a folder that is still moving.
            File.WriteAllText(temporaryRegistration, registration);
            if (Directory.Exists(app)) { Directory.Move(app, backup); oldMoved = true; }
            Directory.Move(stage, app);
            installed = true;
            File.Move(temporaryRegistration, registrationFile, true);
        }
        catch
        {
            // When installed is set, the stage has already become App, so it is deleted before the
            // backup is moved back. This also covers a failure of the registration move.
            if (installed) Directory.Delete(app, true);
            if (oldMoved) Directory.Move(backup, app);
            throw;
        }
        finally
        {
            // After a successful swap the stage folder no longer exists, so deleting it does
            // nothing.
            TryDelete(stage); TryDelete(zip); TryDelete(temporaryRegistration);
        }
        TryDelete(backup);
        report("Installed");
        return Path.Combine(app, Executable);
    }

internal static void Extract(string zip, string directory, CancellationToken token)
{
    // Questo impedisce che zip bomb e percorsi malevoli riescano a farsi spazio nel sistema file
    // Limiti: massimo 3000 file, 1 GB totali; nessun percorso assoluto o contenente "..", "."
    // o drive letters (Contains(':')) 
    const int MAX_FILES = 3000;
    const long MAX_TOTAL_SIZE = 1_073_741_824; // 1 GB
    Directory.CreateDirectory(directory);
    // The trailing separator stops a sibling folder that shares the prefix, such as "stage2", from
    // passing the StartsWith check.
    var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
    using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
    if (archive.Entries.Count > MAX_FILES)
        throw new InvalidDataException("Too many files in the package.");
    long totalSize = 0;
    foreach (var entry in archive.Entries)
    {
        token.ThrowIfCancellationRequested();
        // The total uses each entry's declared uncompressed Length, summed before anything is
        // written.
        totalSize += entry.Length;
        if (totalSize > MAX_TOTAL_SIZE)
            throw new InvalidDataException("The extracted package exceeds 1 GB.");
        var name = entry.FullName.Replace('\\', '/');
        if (name.Contains(':') || name.Split('/').Any(part => part is ".." or "."))
            throw new InvalidDataException("Unsafe package path.");
        var target = Path.GetFullPath(Path.Combine(directory, name));
        // The high 16 bits of ExternalAttributes hold a Unix mode, and 0xA000 in its file-type
        // bits marks a symbolic link.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
            throw new InvalidDataException("Unsafe package entry.");
        // Names ending in '/' are directory entries. ExtractToFile without overwrite throws when
        // two entries map to the same file.
        if (name.EndsWith('/')) Directory.CreateDirectory(target);
        else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, false); }
    }
}
    /// <summary>
    /// IO and access errors are swallowed, so cleanup in finally never replaces the exception that
    /// triggered it.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
