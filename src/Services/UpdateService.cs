/*
 * Checks a remote JSON manifest for a newer build, downloads and hash-checks the installer, and
 * hands the install to a batch helper that runs after the application exits. CheckAndPromptAsync
 * calls CheckAsync, asks the user, then calls DownloadAndInstallAsync. Both network paths go
 * through GetWithRetryAsync on one shared HttpClient and accept only URLs that pass
 * ValidateUpdateUri. Installers, helper scripts and result files sit in the Updates data folder
 * under version-stamped names, and CleanupUpdateArtifacts later removes those for this build or
 * older ones once they are old enough. Failures are logged and become result messages or a warning
 * dialog rather than exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using IoPath = System.IO.Path;

namespace SelreFen.Services;

/// <summary>
/// Read from JSON without regard to name case. CheckAsync rejects a blank Version, InstallerUrl or
/// Sha256, while Required and Notes only shape the prompt.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool Required { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>
/// Success false means the check itself failed, and Message says why; Manifest is set only on
/// success.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool Success { get; init; }
    public bool UpdateAvailable { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public string Message { get; init; } = "";
}

public sealed class UpdateService
{
    private const string ManifestUrl = "https://updates.example/downloads/latest.json";
    /// <summary>
    /// 350 MiB, which is 367,001,600 bytes. It is checked against the Content-Length header and
    /// again against the bytes actually streamed.
    /// </summary>
    private const long MaxInstallerBytes = 350L * 1024 * 1024;
    /// <summary>
    /// Built once by CreateClient and shared by every instance and call.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Matches the installer and its partial download as DownloadAndInstallAsync names them, for
    /// example PRT-Setup-v1.4.2.exe or PRT-Setup-v1.4.2.exe.download. The version must have three
    /// or four numeric parts.
    /// </summary>
    private static readonly Regex InstallerArtifactName = new(@"^PRT-Setup-v(?<version>\d+(?:\.\d+){2,3})\.exe(?:\.download)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the helper script and its result file, for example install-v1.4.2.cmd and
    /// install-v1.4.2.result.txt. A bare .result ending is also accepted.
    /// </summary>
    private static readonly Regex HelperArtifactName = new(@"^install-v(?<version>\d+(?:\.\d+){2,3})\.(?:cmd|result(?:\.txt)?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Deletes update files whose version is not newer than the running build. Any error is logged,
    /// and none reaches the caller.
    /// </summary>
    public static void CleanupUpdateArtifacts()
    {
        try
        {
            string updatesFolder = SecurityPolicy.DataPath("Updates");
            // Stops if the folder is missing or is itself a reparse point such as a junction or
            // symbolic link, so cleanup does not follow a link elsewhere.
            if (!Directory.Exists(updatesFolder) || (File.GetAttributes(updatesFolder) & FileAttributes.ReparsePoint) != 0) return;

            // The running version gets the same formatting and normalizing as the version in the
            // file names, so the two parse alike. An unparsable version ends cleanup quietly.
            string? currentText = NormalizeVersion(FormatVersion(Assembly.GetExecutingAssembly().GetName().Version));
            if (!Version.TryParse(currentText, out Version? current)) return;

            DateTime now = DateTime.UtcNow;
            int removedCount = 0;
            // Only top-level files are looked at; subfolders are never entered.
            foreach (string path in Directory.EnumerateFiles(updatesFolder, "*", SearchOption.TopDirectoryOnly))
            {
                // Each file has its own try block, so an I/O, access or argument error, such as a
                // locked file, skips just that file and the loop goes on.
                try
                {
                    string fileName = IoPath.GetFileName(path);
                    Match match = InstallerArtifactName.Match(fileName);
                    if (!match.Success) match = HelperArtifactName.Match(fileName);
                    // Unrecognised names and artifacts newer than the running build are left
                    // alone. The second group includes an installer kept after the helper's silent
                    // install failed, because the old build is still the one running.
                    if (!match.Success || !Version.TryParse(match.Groups["version"].Value, out Version? artifactVersion) || artifactVersion > current) continue;
                    if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) continue;

                    TimeSpan age = now - File.GetLastWriteTimeUtc(path);
                    // Older-build files go after 30 minutes and same-build files after 48 hours.
                    // For example, with 1.4.2 running, an install-v1.4.1.cmd written an hour ago
                    // is deleted, while a PRT-Setup-v1.4.2.exe written an hour ago is kept.
                    bool supersededBuild = artifactVersion < current;
                    TimeSpan requiredAge = supersededBuild ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(48);
                    if (age < requiredAge) continue;

                    // The path goes through SecurityPolicy.EnsureUnderDataRoot first, and only
                    // deletions that did not throw are counted.
                    File.Delete(SecurityPolicy.EnsureUnderDataRoot(path));
                    removedCount++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }

            if (removedCount > 0) App.WriteDiagnostic($"Updater cleanup removed {removedCount} obsolete update artifacts.");
        }
        catch (Exception exception)
        {
            // Folder-level errors, such as a failed enumeration, end the whole cleanup here and
            // are logged instead of thrown.
            App.WriteDiagnostic($"Updater cleanup skipped: {exception.Message}");
        }
    }

    /// <summary>
    /// Has three parts unless the assembly version has a nonzero revision, as FormatVersion
    /// decides.
    /// </summary>
    public string CurrentVersion => FormatVersion(Assembly.GetExecutingAssembly().GetName().Version);

    /// <summary>
    /// Returns a result instead of throwing. A bad status, an oversize or incomplete manifest and
    /// an invalid version each give their own message. A canceled token gives "canceled", while a
    /// client timeout, a refused installer URL or any other exception is logged and reported as an
    /// unreachable service.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken token = default)
    {
        try
        {
            using HttpResponseMessage response = await GetWithRetryAsync(ValidateUpdateUri(ManifestUrl, mustBeJson: true), token);
            // Redirects are not followed, so a 3xx reply also ends up here after three attempts,
            // for example "Update server returned 302.".
            if (!response.IsSuccessStatusCode)
                return new UpdateCheckResult { Success = false, Message = $"Update server returned {(int)response.StatusCode}." };

            string json = await response.Content.ReadAsStringAsync(token);
            // The cap is 65,536 characters of decoded text, checked after the whole body has been
            // read.
            if (json.Length > 64 * 1024) return new UpdateCheckResult { Success = false, Message = "Update manifest was unexpectedly large." };
            UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.InstallerUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
                return new UpdateCheckResult { Success = false, Message = "Update manifest is incomplete." };
            // Throws SecurityException for an installer URL outside the allowed path, and the
            // general catch turns that into the unreachable-service message. Such a manifest is
            // therefore never reported as available.
            ValidateUpdateUri(manifest.InstallerUrl, mustBeJson: false);

            // Both versions are normalized first. For example, manifest "v1.5.0" and local "1.4.2"
            // parse to 1.5.0 and 1.4.2, so an update is available; an equal or lower remote
            // version reports as up to date.
            if (!Version.TryParse(NormalizeVersion(manifest.Version), out Version? remote) || !Version.TryParse(NormalizeVersion(CurrentVersion), out Version? local))
                return new UpdateCheckResult { Success = false, Message = "Update manifest contains an invalid version." };

            bool available = remote > local;
            return new UpdateCheckResult
            {
                Success = true,
                UpdateAvailable = available,
                Manifest = manifest,
                Message = available ? $"PRT v{manifest.Version} is available." : $"PRT v{CurrentVersion} is up to date."
            };
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return new UpdateCheckResult { Success = false, Message = "Update check canceled." }; }
        catch (Exception exception)
        {
            App.WriteDiagnostic($"Update check failed: {exception.Message}");
            return new UpdateCheckResult { Success = false, Message = "Couldn't reach the PRT update service." };
        }
    }

    /// <summary>
    /// Sends up to three GETs and returns the first success. The third response comes back whatever
    /// its status, so callers must still check it. Each earlier failed response is disposed, and
    /// the next try follows after 450 ms, then 900 ms.
    /// </summary>
    private static async Task<HttpResponseMessage> GetWithRetryAsync(Uri uri, CancellationToken token)
    {
        // Holds the last exception that was retried; a cancellation the caller did not request
        // counts as a timeout. Exceptions on the third attempt, and any cancellation of the
        // caller's token, are not caught here and reach the caller directly.
        Exception? last = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // Waits only for the headers, so the caller can stream the body itself.
                HttpResponseMessage response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
                if (response.IsSuccessStatusCode || attempt == 3) return response;
                response.Dispose();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && attempt < 3) { last = new TimeoutException("The update request timed out."); }
            catch (HttpRequestException exception) when (attempt < 3) { last = exception; }

            // The back-off also honours the token, so a cancellation during the wait throws at
            // once.
            await Task.Delay(TimeSpan.FromMilliseconds(450 * attempt), token);
        }
        throw last ?? new HttpRequestException("The PRT update request failed.");
    }

    /// <summary>
    /// Redirects are off, so each request goes only to the URL that was validated. Compressed
    /// replies are unpacked, a connection must open within 10 seconds and headers must arrive
    /// within 45.
    /// </summary>
    private static HttpClient CreateClient()
    {
        HttpClient client = new(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SelreFen-Updater/1.0");
        return client;
    }

    /// <summary>
    /// Throws SecurityException unless the URL passes SecurityPolicy.ValidateHttpsUri for the
    /// update host and its path starts with /downloads/. The path must also end in .json for a
    /// manifest or .exe for an installer; for example, /downloads/setup.zip is refused as an
    /// installer. None of the checks care about case.
    /// </summary>
    private static Uri ValidateUpdateUri(string value, bool mustBeJson)
    {
        Uri uri = SecurityPolicy.ValidateHttpsUri(value, "updates.example");
        if (!uri.AbsolutePath.StartsWith("/downloads/", StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("PRT refused an update URL outside the approved downloads path.");
        if (mustBeJson && !uri.AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("PRT refused an invalid update manifest path.");
        if (!mustBeJson && !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("PRT refused a non-installer update payload.");
        return uri;
    }

    /// <summary>
    /// Returns true only once the helper is running and shutdown has been requested. Any failure
    /// shows a warning dialog owned by owner and returns false.
    /// </summary>
    public async Task<bool> DownloadAndInstallAsync(UpdateManifest manifest, Window? owner = null, CancellationToken token = default)
    {
        // Set to the temp path once that path is known and cleared after the verified file is
        // renamed. The catch can then delete a partial or unverified download but never the final
        // installer.
        string? incompleteDownload = null;
        try
        {
            Uri installerUri = ValidateUpdateUri(manifest.InstallerUrl, mustBeJson: false);
            string updatesPath = SecurityPolicy.DataPath("Updates");
            Directory.CreateDirectory(updatesPath);
            // Each name embeds the normalized manifest version, matching the patterns
            // CleanupUpdateArtifacts looks for. For example, "v1.5.0" gives PRT-Setup-v1.5.0.exe,
            // install-v1.5.0.cmd and install-v1.5.0.result.txt.
            string installerPath = SecurityPolicy.EnsureUnderDataRoot(IoPath.Combine(updatesPath, $"PRT-Setup-v{NormalizeVersion(manifest.Version)}.exe"));
            string tempPath = SecurityPolicy.EnsureUnderDataRoot(installerPath + ".download");
            incompleteDownload = tempPath;
            string helperPath = SecurityPolicy.EnsureUnderDataRoot(IoPath.Combine(updatesPath, $"install-v{NormalizeVersion(manifest.Version)}.cmd"));
            string resultPath = SecurityPolicy.EnsureUnderDataRoot(IoPath.Combine(updatesPath, $"install-v{NormalizeVersion(manifest.Version)}.result.txt"));
            // Leftovers from an earlier attempt at the same version are removed, and errors are
            // ignored. Removing the old result file means any result file found later came from
            // this run's helper.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { }

            using (HttpResponseMessage response = await GetWithRetryAsync(installerUri, token))
            {
                response.EnsureSuccessStatusCode();
                // Rejects an oversize installer by its declared length before writing anything.
                // The running total below also catches a body with no length or one longer than
                // announced.
                if (response.Content.Headers.ContentLength is > MaxInstallerBytes)
                    throw new InvalidDataException("Update installer exceeded the allowed size.");
                using Stream input = await response.Content.ReadAsStreamAsync(token);
                using FileStream output = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                // Each pass writes only the bytes it read. The total is checked before the write,
                // so the temp file never grows past the limit.
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
                {
                    total += read;
                    if (total > MaxInstallerBytes)
                        throw new InvalidDataException("Update installer exceeded the allowed size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                }
                await output.FlushAsync(token);
            }

            // The hash is taken from the file on disk after its streams are closed, so it covers
            // the exact bytes that will be renamed and run.
            string actualHash = await ComputeSha256Async(tempPath, token);
            // A malformed expected hash throws here, and the catch then deletes the temp file.
            string expectedHash = NormalizeHash(manifest.Sha256);
            // Both hex strings become 32 bytes and are compared in constant time, so letter case
            // plays no part in the match.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actualHash), Convert.FromHexString(expectedHash)))
            {
                try { File.Delete(tempPath); } catch { }
                throw new SecurityException("Update verification failed. The installer was not launched.");
            }

            // Replaces any installer of the same version already there; from here on the file
            // counts as verified, not incomplete.
            File.Move(tempPath, installerPath, overwrite: true);
            incompleteDownload = null;

            // The helper polls for this exact process ID and starts Setup only after it is gone.
            int parentProcessId = Environment.ProcessId;
            // Any double quote in the paths is doubled before they go inside the script's quoted
            // set commands.
            string installerPathForBatch = installerPath.Replace("\"", "\"\"");
            string resultPathForBatch = resultPath.Replace("\"", "\"\"");
            // Once the process is gone, the script tries the silent install up to six times, two
            // seconds apart. On exit code 0 it makes up to ten tries to delete the installer.
            // Otherwise it writes FAILED and the code to the result file and starts the installer
            // visibly without waiting. Both paths end by deleting the script.
            string script = $"""
                @echo off
                chcp 65001 >nul
                setlocal EnableExtensions
                set "PRT_PID={parentProcessId}"
                set "INSTALLER={installerPathForBatch}"
                set "RESULT={resultPathForBatch}"

                rem Wait until the exact PRT process that requested the update is gone.
                :wait_for_prt
                tasklist /FI "PID eq %PRT_PID%" /NH 2>nul | findstr /R /C:"[ ]%PRT_PID% " >nul
                if not errorlevel 1 (
                    timeout /t 1 /nobreak >nul
                    goto wait_for_prt
                )

                rem Give Windows a moment to release the application files.
                timeout /t 2 /nobreak >nul

                rem Antivirus may briefly hold a freshly downloaded installer. Retry instead of
                rem silently abandoning the update.
                set /a ATTEMPT=0
                :try_install
                set /a ATTEMPT+=1
                start "" /wait "%INSTALLER%" /SP- /SILENT /SUPPRESSMSGBOXES /NORESTART /AUTOUPDATE
                set "RC=%ERRORLEVEL%"
                if "%RC%"=="0" (
                    rem Setup finished successfully. No persistent installer or success log needed.
                    if exist "%RESULT%" del /f /q "%RESULT%" >nul 2>&1
                    goto cleanup_success
                )

                if %ATTEMPT% LSS 6 (
                    timeout /t 2 /nobreak >nul
                    goto try_install
                )

                >"%RESULT%" echo FAILED %RC%

                rem Final fallback is intentionally visible so a failed automatic update cannot
                rem disappear with no explanation.
                start "" "%INSTALLER%" /SP- /NORESTART /AUTOUPDATE
                rem A visible fallback may still need the installer; startup maintenance handles it later.
                del /f /q "%~f0" >nul 2>&1
                exit /b %RC%

                :cleanup_success
                set /a CLEANUP_ATTEMPT+=1
                if exist "%INSTALLER%" del /f /q "%INSTALLER%" >nul 2>&1
                if exist "%INSTALLER%" if %CLEANUP_ATTEMPT% LSS 10 (
                    timeout /t 2 /nobreak >nul
                    goto cleanup_success
                )
                rem Remove this helper last; Windows allows a running batch file to delete itself.
                del /f /q "%~f0" >nul 2>&1
                exit /b 0
                """;
            // Written as UTF-8 without a byte-order mark; the script's chcp 65001 makes cmd read the
            // paths in it as UTF-8 rather than in the OEM code page.
            await File.WriteAllTextAsync(helperPath, script, token);
            App.WriteDiagnostic($"Verified PRT update installer v{manifest.Version}; launching post-exit update helper.");
            // cmd's /d skips AutoRun commands, and /s strips the outer pair of quotes, leaving the
            // helper path quoted once. No window is shown.
            ProcessStartInfo helperStart = new()
            {
                FileName = "cmd.exe",
                Arguments = $"/d /s /c \"\"{helperPath}\"\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process? helperProcess = Process.Start(helperStart);
            if (helperProcess == null) throw new InvalidOperationException("Windows did not start the PRT update helper.");

            // The helper waits for this process to exit, so a nonzero exit within 500 ms means it
            // stopped early. A helper still running, or one that exited with 0, lets shutdown go
            // ahead.
            await Task.Delay(500, token);
            if (helperProcess.HasExited && helperProcess.ExitCode != 0)
                throw new InvalidOperationException($"The PRT update helper exited before the update could start (code {helperProcess.ExitCode}).");

            App.WriteDiagnostic($"Update helper started for v{manifest.Version}. PRT will now close so Setup can replace application files.");
            // Ending this process releases the helper's wait loop so Setup can replace the
            // application files.
            System.Windows.Application.Current.Shutdown();
            return true;
        }
        catch (Exception exception)
        {
            // Deletes only a partial or unverified download; an installer that was already renamed
            // stays where it is.
            if (incompleteDownload != null)
            {
                try { if (File.Exists(incompleteDownload)) File.Delete(incompleteDownload); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            App.WriteDiagnostic($"Update install failed: {exception.Message}");
            System.Windows.MessageBox.Show(owner, "PRT couldn't install the update automatically.\n\n" + exception.Message + "\n\nYour current installation was not changed.", "SelreFen Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Stays silent when the check fails or finds nothing newer. A required update offers only OK
    /// and installs whatever the dialog returns, while an optional one installs only on Yes.
    /// </summary>
    public async Task CheckAndPromptAsync(System.Windows.Window? owner, bool startupCheck, CancellationToken token = default)
    {
        UpdateCheckResult result = await CheckAsync(token);
        if (!result.Success || !result.UpdateAvailable || result.Manifest is null) return;
        UpdateManifest manifest = result.Manifest;
        string requiredText = manifest.Required ? "This Early Access update is required to continue using the current supported build." : "A newer PRT build is available.";
        // Notes are trimmed and set off by a blank line, or left out when blank.
        string notes = string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes.Trim();
        System.Windows.MessageBoxButton buttons = manifest.Required ? System.Windows.MessageBoxButton.OK : System.Windows.MessageBoxButton.YesNo;
        string prompt = $"PRT v{manifest.Version} is available.\n\n{requiredText}{notes}\n\n" + (manifest.Required ? "Click OK to update now." : "Update now?");
        System.Windows.MessageBoxResult choice = System.Windows.MessageBox.Show(owner, prompt, "SelreFen Update", buttons, System.Windows.MessageBoxImage.Information);
        if (manifest.Required || choice == System.Windows.MessageBoxResult.Yes)
            await DownloadAndInstallAsync(manifest, owner, token);
    }

    /// <summary>
    /// Returns the digest as 64 upper-case hex characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using SHA256 sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(stream, token);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Keeps only hex digits, so separators, spaces and any other characters are dropped rather
    /// than rejected. It then requires exactly 64 digits; for example, "ab:cd:…" becomes "ABCD…".
    /// </summary>
    private static string NormalizeHash(string value)
    {
        string normalized = new(value.Where(Uri.IsHexDigit).ToArray());
        normalized = normalized.ToUpperInvariant();
        if (normalized.Length != 64)
            throw new SecurityException("Update manifest contains an invalid SHA-256 value.");
        return normalized;
    }

    private static string FormatVersion(Version? version) => version is null ? "0.0.0" : version.Revision > 0 ? version.ToString(4) : version.ToString(3);
    /// <summary>
    /// Trims surrounding whitespace and any leading v or V; for example, " v1.5.0" gives "1.5.0".
    /// </summary>
    private static string NormalizeVersion(string value) => value.Trim().TrimStart('v', 'V');
}
