/*
 * Checks a fixed JSON endpoint for a newer release, downloads and verifies the installer, then
 * launches it elevated and asks the host to exit. CheckAsync drives the whole flow through an
 * UpdateWindow. The window's DismissalToken cancels network work, its prompts decide whether to
 * continue, and ShowResult or Finish decide how it ends. Parse rejects any release record whose
 * version, hash or download address does not match the expected shape, so only a hash-pinned
 * installer from one HTTPS path is fetched. A static semaphore lets one check run at a time; the
 * caller's saveState runs just before the installer is launched and exit just after it starts.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using FenveVex.Core.Diagnostics;

namespace FenveVex.App;

public static class UpdateService
{
    /// <summary>
    /// Held for the whole of CheckAsync and released in its finally block; a second caller that
    /// finds it taken gets false at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Property names match case-insensitively during Parse, so a JSON key "sha256" fills Sha256.
    /// </summary>
    public sealed record Release(string Version, string Url, string Sha256);

    /// <summary>
    /// Throws InvalidDataException for a null document and for any failed check; malformed JSON
    /// surfaces instead as the deserializer's own JsonException.
    /// </summary>
    public static Release Parse(string json)
    {
        var release = JsonSerializer.Deserialize<Release>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Missing update details.");

        // Every condition must hold: a version of at least 1, exactly 64 hex digits for the hash,
        // and an absolute HTTPS address on the expected host with no query or fragment, whose file
        // name embeds that same version string, so a record for 2.3.1 must point at the 2.3.1
        // setup file.
        if (!System.Version.TryParse(release.Version, out var version) || version.Major < 1
            || release.Sha256 is not { Length: 64 }
            || !release.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(release.Url, UriKind.Absolute, out var installer)
            || installer.Scheme != Uri.UriSchemeHttps
            || installer.Host != "updates.example"
            || installer.Query.Length != 0 || installer.Fragment.Length != 0
            || installer.AbsolutePath != "/deskstats/downloads/DeskStats-Setup-" + release.Version + ".exe")
        {
            throw new InvalidDataException("The update details could not be verified.");
        }
        return release;
    }

    /// <summary>
    /// Returns true only when the installer process has started and exit has been invoked; every
    /// other outcome, including errors, returns false. manual controls whether an up-to-date result
    /// is reported, and startup moves consent before the download and suppresses error dialogs.
    /// </summary>
    public static async Task<bool> CheckAsync(bool manual, Action saveState, Action exit, bool startup = false)
    {
        // Packaged builds never update themselves here; only a manual check explains why.
        if (PawnIOInstaller.IsPackaged)
        {
            if (manual)
                MessageBox.Show("This edition receives updates through Microsoft Store.",
                    "DeskStats updates");
            return false;
        }
        if (!await Gate.WaitAsync(0)) return false;
        string? download = null;
        // The window is shown before any network call so the user can dismiss the check;
        // keepStatus decides whether finally closes it or leaves a result on screen.
        var status = new UpdateWindow();
        status.Show();
        var keepStatus = false;
        try
        {
            // With redirects off, a 3xx reply to either request is a non-success status and
            // throws, so the installer is fetched only from the exact URL Parse accepted.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DeskStats/" + Assembly.GetExecutingAssembly().GetName().Version);
            using var checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(status.DismissalToken);
            // Network discovery is bounded. The download below intentionally
            // keeps its generous five-minute limit for slower connections.
            checkTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var release = Parse(await client.GetStringAsync("https://updates.example/deskstats/updates.json",
                checkTimeout.Token));
            // Store/MSIX and release builds carry a four-part assembly version
            // whose fourth part is a channel revision, not a semantic release.
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            var latest = Version.Parse(release.Version);
            if (new Version(latest.Major, latest.Minor, Math.Max(0, latest.Build))
                <= new Version(current.Major, current.Minor, Math.Max(0, current.Build)))
            {
                if (manual) status.ShowResult("You have the latest version of DeskStats.");
                keepStatus = manual;
                return false;
            }
            // On startup, consent comes before the download; choosing Later also cancels the
            // dismissal token, but the false answer returns here first.
            if (startup && !await status.AskBeforeStartupAsync(release.Version))
                return false;

            // A fresh folder per attempt keeps this download apart from any file left by an
            // earlier run; the installer log is written alongside it.
            var folder = Path.Combine(AppPaths.DataDirectory, "updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            download = Path.Combine(folder, $"DeskStats-Setup-{release.Version}.exe");
            status.SetStatus($"Downloading DeskStats {release.Version}…", null);

            // ResponseHeadersRead lets the declared size be checked before any body is read.
            using (var response = await client.GetAsync(release.Url,
                HttpCompletionOption.ResponseHeadersRead, status.DismissalToken))
            {
                response.EnsureSuccessStatusCode();
                // 262_144_000 bytes is 250 MiB; the declared length is checked up front and the
                // running total again in the loop, since the header may be absent or understated.
                if (response.Content.Headers.ContentLength is > 262_144_000)
                    throw new InvalidDataException("Update is larger than expected.");

                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(download);
                var buffer = new byte[81_920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, status.DismissalToken)) > 0)
                {
                    total += read;
                    if (total > 262_144_000)
                        throw new InvalidDataException("Update is larger than expected.");
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    // A percentage is reported only when a positive length is known, otherwise
                    // null keeps the bar indeterminate; 52_428_800 of 104_857_600 bytes gives 50.0
                    // and shows "50.0 MB".
                    var percent = response.Content.Headers.ContentLength is > 0
                        ? total * 100.0 / response.Content.Headers.ContentLength.Value
                        : (double?)null;
                    status.SetStatus($"Downloading DeskStats {release.Version}… {total / 1_048_576.0:0.0} MB", percent);
                }
            }

            status.SetStatus("Verifying the downloaded update…");
            // The hash is taken from the file on disk after the write stream has closed, and
            // compared ignoring case because ToHexString yields upper-case digits.
            await using (var check = File.OpenRead(download))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(check))
                        .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update checksum does not match. Installation was stopped.");

            // A startup run already consented before downloading, so only other runs are asked
            // here.
            if (!startup && !await status.AskToInstallAsync(release.Version))
                return false;
            // Catches a dismissal that arrived after the last awaited call, so no installer starts
            // for a user who has cancelled.
            status.DismissalToken.ThrowIfCancellationRequested();
            status.SetStatus("Starting the update installer…");
            // State is saved before launching because exit follows immediately once the process
            // starts.
            saveState();
            var log = Path.Combine(folder, "install.log");
            Log.Info($"Starting update {release.Version}. Installer log: {log}");
            // UseShellExecute with the runas verb requests elevation; the arguments ask for a
            // silent install and direct its log into the per-attempt folder.
            using var process = Process.Start(new ProcessStartInfo(download,
                "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /UPDATEAPP=1 " +
                $"/LOG=\"{log}\"")
            { UseShellExecute = true, Verb = "runas" });
            if (process is null)
                throw new InvalidOperationException("The update installer could not start.");
            // Clearing download stops finally from deleting the installer the new process is
            // running.
            download = null;
            exit();
            return true;
        }
        // Only a dismissal ends quietly; a timeout is reported below like any other failure.
        catch (OperationCanceledException) when (status.DismissalToken.IsCancellationRequested)
        {
            Log.Info("Update check or download canceled; continuing startup.");
        }
        catch (System.ComponentModel.Win32Exception exception)
            when (exception.NativeErrorCode == 1223)
        {
            // Reached when launching the installer fails with native error 1223, which this branch
            // reports as a cancellation; a startup run stays silent and the window closes.
            if (!startup) status.ShowResult("Update canceled. DeskStats will keep running.");
            keepStatus = !startup;
        }
        catch (Exception exception)
        {
            // Any other failure, such as a timed-out check, a failed Parse, or a size or checksum
            // rejection, is logged; outside startup the message is shown and the window stays open
            // with a Close button.
            Log.Warn("Update check failed: " + exception.Message);
            if (!startup) status.ShowResult("Could not update DeskStats. " + exception.Message);
            keepStatus = !startup;
        }
        finally
        {
            // Runs on every return path: the window closes unless a result is displayed, an
            // installer that was never launched is deleted, and the semaphore is released.
            if (!keepStatus) status.Finish();
            if (download is not null)
                try { File.Delete(download); } catch (IOException) { }
            Gate.Release();
        }
        return false;
    }
}
