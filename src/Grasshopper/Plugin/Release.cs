using System.Text;
using System.Text.Json;

namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>
/// A published desktop release; Notes and BuildId are optional, and BuildId tells two builds of one
/// version apart.
/// </summary>
internal sealed record DesktopRelease(Version Version, string Page, string Package, string Checksum, string Notes = "", string? BuildId = null);

internal static class ReleaseService
{
    internal const string Repository = "sample-dev/AltaVex";
    internal const string PackageName = "AltaVex-Windows-x64.zip";

    internal static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AltaVex/0.1.0");
        return client;
    }

    internal static Uri Https(string value)
    {
        // Only absolute HTTPS addresses are allowed, and embedded user credentials are refused.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length != 0)
            throw new InvalidDataException("A valid HTTPS address is required.");
        return uri;
    }

    internal static async Task<DesktopRelease> Latest(HttpClient client, CancellationToken token)
    {
        var api = "https://api.github.com/repos/" + Repository + "/releases/latest";
        using var response = await client.GetAsync(api, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException(
                "No public release is available. Publish the Windows package and its checksum to GitHub Releases first.");
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        return Parse(document.RootElement);
    }

    internal static DesktopRelease Parse(JsonElement data)
    {
        // Asset download URLs must sit under this repository's release download path, so a release
        // cannot point the installer elsewhere.
        var prefix = "https://github.com/" + Repository + "/releases/download/";
        string Find(string name)
        {
            // SingleOrDefault throws if two assets share a name; a missing asset yields an empty
            // string, which Install then rejects.
            var asset = data.GetProperty("assets").EnumerateArray()
                .SingleOrDefault(a => a.GetProperty("name").GetString() == name);
            return asset.ValueKind == JsonValueKind.Undefined
                ? ""
                : Verify(asset.GetProperty("browser_download_url").GetString()!, prefix);
        }
        var tag = data.GetProperty("tag_name").GetString() ?? "";
        // Drafts, prereleases and tags other than three or four dot-separated numbers with an
        // optional leading "v" are refused, e.g. "v1.2.3" becomes version 1.2.3.
        if (data.GetProperty("draft").GetBoolean()
            || data.GetProperty("prerelease").GetBoolean()
            || !System.Text.RegularExpressions.Regex.IsMatch(tag, @"^v?\d+\.\d+\.\d+(\.\d+)?$")
            || !Version.TryParse(tag.TrimStart('v'), out var version))
            throw new InvalidDataException("The release must have a stable numeric version, such as v0.1.0.");
        return new DesktopRelease(version,
            Verify(data.GetProperty("html_url").GetString()!,
                "https://github.com/" + Repository + "/releases/tag/"),
            Find(PackageName),
            Find(PackageName + ".sha256"));
    }
    /// <summary>
    /// The file version of an installed executable, or null when it has none.
    /// </summary>
    internal static Version? InstalledVersion(string executable) =>
        Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).FileVersion, out var version) ? version : null;

    /// <summary>
    /// The build id of an installed executable, taken from its product version.
    /// </summary>
    internal static string? InstalledBuildId(string executable) =>
        BuildId(System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).ProductVersion);

    /// <summary>
    /// The build metadata after '+' in an informational version, such as "abc123" in "0.1.0+abc123".
    /// </summary>
    internal static string? BuildId(string? informationalVersion)
    {
        int plus = informationalVersion?.IndexOf('+') ?? -1;
        return plus < 0 || plus == informationalVersion!.Length - 1 ? null : informationalVersion[(plus + 1)..];
    }

    /// <summary>
    /// Undefined build and revision parts count as zero, so 1.2 equals 1.2.0.0.
    /// </summary>
    internal static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>
    /// Whether a version is newer than the release; of one version, a build other than the
    /// release's counts as newer when both builds are known.
    /// </summary>
    internal static bool IsNewer(Version? version, string? buildId, DesktopRelease release)
    {
        if (version is null) return false;
        int order = Normalize(version).CompareTo(Normalize(release.Version));
        return order > 0 || order == 0 && buildId is not null && release.BuildId is not null && buildId != release.BuildId;
    }

    static string Verify(string url, string prefix)
    {
        var uri = Https(url);
        // Compares the normalised AbsoluteUri with ordinal case, so only an exact prefix match
        // passes.
        if (!uri.AbsoluteUri.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidDataException("The release address does not belong to the AltaVex repository.");
        return uri.AbsoluteUri;
    }
}
