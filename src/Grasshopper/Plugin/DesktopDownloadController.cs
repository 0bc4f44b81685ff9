/*
 * Checks the newest published release against the installed desktop, falling back to this plug-in
 * assembly's version when no executable is found. It then either stops there or installs the
 * release and refreshes the remote examples. Every step is reported by replacing State and raising
 * Changed. Run uses two cancellation sources in turn, one for the check and one for the install.
 * Cancel and Busy always act on whichever source is current.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed class DesktopDownloadController {
    private readonly Func<string?> _findPath;
    private readonly Func<HttpClient>? _createClient;
    private readonly string? _installationRoot;
    /// <summary>
    /// Holds the current phase's source. Each finally clears it only if it still holds that phase's
    /// instance, so a newer Run is not wiped out.
    /// </summary>
    private CancellationTokenSource? _operation;

    public DesktopDownloadController(Func<string?> findPath, Func<HttpClient>? createClient = null, string? installationRoot = null) {
        _findPath = findPath;
        _createClient = createClient;
        _installationRoot = installationRoot;
        State = new DesktopDownloadState("Download or update AltaVex.", false, null);
    }

    internal bool Busy => _operation is not null;
    internal bool UpdateAvailable { get; private set; }
    internal DesktopDownloadState State { get; private set; }
    internal event Action? Changed;

    internal void Fail(string message) => Update(new DesktopDownloadState(message, true, null));
    private void Update(DesktopDownloadState state) { State = state; Changed?.Invoke(); }
    /// <summary>
    /// The source may already be disposed by Run's finally, so that exception is ignored.
    /// </summary>
    internal void Cancel() { try { _operation?.Cancel(); } catch (ObjectDisposedException) { } }

    internal async Task Run(bool checkOnly) {
        _operation?.Dispose();
        var operation = new CancellationTokenSource();
        _operation = operation;
        var cancel = operation.Token;
        var fallback = typeof(DesktopDownloadController).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        // One client serves the check, the install and the example sync, and it is disposed when
        // Run returns.
        using var client = _createClient?.Invoke() ?? new HttpClient(DesktopServices.CreateProxyHandler()) { Timeout = TimeSpan.FromMinutes(15) };
        DesktopRelease release;
        Version latest;
        try {
            Update(new DesktopDownloadState("Checking AltaVex…", false, null));
            release = await DesktopUpdate.GetLatestRelease(client, cancel);
            latest = new Version(release.Version);
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
            throw;
        } catch {
            UpdateAvailable = false;
            Update(new DesktopDownloadState("Unable to check for updates. Reopen to retry.", true, null));
            return;
        } finally {
            if (ReferenceEquals(_operation, operation)) _operation = null;
            operation.Dispose();
        }
        // The installed desktop's version is compared, and the plug-in's only when none is found.
        // An equal version counts as up to date, so nothing is downloaded.
        string? installedPath = _findPath();
        // A folder path is turned into the executable path inside it, so File.Exists checks the
        // program itself.
        if (Directory.Exists(installedPath)) installedPath = DesktopInstallation.ExecutablePath(installedPath!);
        var installed = File.Exists(installedPath) ? ReleaseService.InstalledVersion(installedPath!) : null;
        if (latest <= (installed ?? fallback)) {
            UpdateAvailable = false;
            SetStatus("AltaVex and examples are up to date.");
            return;
        }
        UpdateAvailable = true;
        // A check-only run ends here with UpdateAvailable left true.
        if (checkOnly) { SetStatus($"AltaVex {latest} is available."); return; }
        // A fresh source is used so that Cancel during download stops the install phase.
        var installation = new CancellationTokenSource();
        _operation = installation;
        var install = installation.Token;
        try {
            if (DesktopInstallation.IsRunning()) throw new InvalidOperationException("Close AltaVex before updating.");
            string? found = _findPath();
            string destination = DesktopInstallation.Root;
            // A found "Desktop" folder, matched case-insensitively, installs into its parent. A
            // folder holding the executable installs in place. Anything else uses the default
            // Root.
            if (!string.IsNullOrWhiteSpace(found) && Directory.Exists(found)) {
                DirectoryInfo info = new(found);
                if (string.Equals(info.Name, "Desktop", StringComparison.OrdinalIgnoreCase) && info.Parent is not null) destination = info.Parent.FullName;
                else if (File.Exists(DesktopInstallation.ExecutablePath(info.FullName))) destination = info.FullName;
            }
            var progress = new Progress<DownloadProgress>(ReportProgress);
            await DesktopInstallation.Update(release, destination, client, progress, install, _installationRoot);
            // A shortcut failure does not fail the update. It only adds a repair note to the
            // message.
            bool shortcut = EnsureManagedDesktopShortcut();
            (int count, string? sampleError) = await RefreshSamplesAsync(client, install);
            UpdateAvailable = false;
            Update(new DesktopDownloadState(
                sampleError is null
                    ? $"Updated to AltaVex {release.Version}" + (shortcut ? "" : "; repair the shortcut.") + $" {count} examples ready."
                    : "Updated to AltaVex " + release.Version + (shortcut ? "" : "; repair the shortcut.") + " Remote examples unavailable: " + sampleError,
                false,
                null));
        } catch (OperationCanceledException) when (install.IsCancellationRequested) {
            SetStatus("Update canceled.");
        } catch (Exception exception) {
            Update(new DesktopDownloadState(exception.Message, true, null));
        } finally {
            if (ReferenceEquals(_operation, installation)) _operation = null;
            installation.Dispose();
        }
    }

    /// <summary>
    /// Returns false when no path is found or it differs from the registered path. The paths are
    /// compared case-insensitively after full-path normalization.
    /// </summary>
    private bool EnsureManagedDesktopShortcut() {
        string? found = _findPath();
        return !string.IsNullOrWhiteSpace(found) &&
            string.Equals(Path.GetFullPath(found), Path.GetFullPath(DesktopInstallation.RegisteredPath), StringComparison.OrdinalIgnoreCase) &&
            DesktopInstallation.EnsureDesktopShortcut(found, null);
    }

    /// <summary>
    /// Network, IO, archive-data and JSON errors give a count of 0 plus the message. Other
    /// exceptions reach Run's general catch.
    /// </summary>
    private async Task<(int Count, string? Error)> RefreshSamplesAsync(HttpClient client, CancellationToken token) {
        try {
            int count = await RemoteSampleLibrary.SyncAsync(client, _installationRoot ?? DesktopInstallation.Root, token);
            return (count, null);
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            throw;
        } catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or JsonException) {
            return (0, exception.Message);
        }
    }

    private void SetStatus(string text) => Update(new DesktopDownloadState(text, false, null));

    /// <summary>
    /// Called through Progress&lt;T&gt;, so an update can arrive on a captured synchronization
    /// context.
    /// </summary>
    private void ReportProgress(DownloadProgress progress) => Update(new DesktopDownloadState(progress.Text, false, progress.Fraction));
}
