/*
 * Builds a plain-text support report and writes it under the app's data folder, returning the
 * file's path. The report holds the version, runtime details, connection status and the tail of
 * the crash log. Every status string and the log text pass through SecurityPolicy.SanitizeForLog
 * before being appended. The file is written with a single AtomicWriteText call after the whole
 * report is assembled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SelreFen.Services;

/// <summary>
/// Produces a support packet that is safe to review and send to Alvinia:
/// never includes device credentials, tokens, passwords, or admin/signing material.
/// </summary>
public sealed class SupportDiagnosticService
{
    /// <summary>
    /// Upper limit on log characters kept after sanitizing; only the last 120,000 characters
    /// remain.
    /// </summary>
    private const int MaxLogChars = 120_000;

    public string CreateReport(
        ITelemetryProvider telemetry,
        EntitlementService entitlements,
        DiscordIntegrationService discord)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown";
        var folder = SecurityPolicy.DataPath("Support");
        Directory.CreateDirectory(folder);
        // The file name embeds the UTC time in yyyyMMdd-HHmmss form.
        var path = SecurityPolicy.EnsureUnderDataRoot(
            Path.Combine(folder, $"Alvinia-Support-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt"));

        var report = new StringBuilder();
        report.AppendLine("SELREFEN - SANITIZED SUPPORT REPORT");
        report.AppendLine("=================================================");
        report.AppendLine($"Created (UTC): {DateTime.UtcNow:O}");
        report.AppendLine($"App Version: {version}");
        report.AppendLine($"OS: {RuntimeInformation.OSDescription}");
        report.AppendLine($"OS Architecture: {RuntimeInformation.OSArchitecture}");
        report.AppendLine($"Process Architecture: {RuntimeInformation.ProcessArchitecture}");
        report.AppendLine($".NET Runtime: {RuntimeInformation.FrameworkDescription}");
        report.AppendLine();
        report.AppendLine("STATUS");
        report.AppendLine("------");
        report.AppendLine($"iRacing: {SecurityPolicy.SanitizeForLog(telemetry.StatusText)}");
        report.AppendLine($"Telemetry Connected: {telemetry.IsConnected}");
        report.AppendLine($"Alvinia Cloud: {SecurityPolicy.SanitizeForLog(entitlements.State.CloudStatus)}");
        report.AppendLine($"Cloud Detail: {SecurityPolicy.SanitizeForLog(entitlements.State.CloudDetail)}");
        report.AppendLine($"Discord: {SecurityPolicy.SanitizeForLog(discord.State.Status)}");
        report.AppendLine($"Discord Display: {SecurityPolicy.SanitizeForLog(discord.State.DisplayName)}");
        report.AppendLine();
        report.AppendLine("PRIVACY");
        report.AppendLine("-------");
        report.AppendLine("This report intentionally excludes device credentials, OAuth tokens,");
        report.AppendLine("passwords, signing secrets, admin keys, and other authentication material.");
        report.AppendLine();

        // Without a crash log file, the log section is left out entirely.
        if (File.Exists(App.CrashLogPath))
        {
            try
            {
                var tail = SecurityPolicy.ReadTextFile(App.CrashLogPath, 512 * 1024);
                // Sanitizing runs before trimming, so the character limit applies to the text that
                // actually goes into the report.
                tail = SecurityPolicy.SanitizeForLog(tail);
                if (tail.Length > MaxLogChars)
                {
                    // The range from the end keeps the most recent part of the log.
                    tail = tail[^MaxLogChars..];
                }
                report.AppendLine("RECENT SANITIZED LOG");
                report.AppendLine("--------------------");
                report.AppendLine(tail);
            }
            catch (Exception ex)
            {
                // A read failure still produces a report, with the sanitized exception message in
                // place of the log.
                report.AppendLine($"Recent log could not be included: {SecurityPolicy.SanitizeForLog(ex.Message)}");
            }
        }

        SecurityPolicy.AtomicWriteText(path, report.ToString());
        App.WriteDiagnostic($"Sanitized support report created: {path}");
        return path;
    }
}
