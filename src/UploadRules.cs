/*
 * Central limits and gate checks for uploading: destination, file size and age, receipt timeout,
 * page validation and process detection.
 */
using System;

namespace Fieldnotes.Core;

public static class UploadRules
{
    public const string Destination = "https://notes-archive.example";
    public const string CompanionUrl = Destination + "/companion";
    public const int MaximumFileBytes = 5 * 1024 * 1024;
    public static readonly TimeSpan MinimumFileAge = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan ReceiptTimeout = TimeSpan.FromMinutes(2);

    public static bool IsTrustedPage(string url)
    {
        // Accepts only an absolute https URL on the fixed host and port 443, with no user info, no
        // query, and the path /companion with or without a trailing slash.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               uri.Host.Equals("notes-archive.example", StringComparison.OrdinalIgnoreCase) &&
               uri.Port == 443 &&
               uri.UserInfo.Length == 0 &&
               (uri.AbsolutePath == "/companion" || uri.AbsolutePath == "/companion/") &&
               uri.Query.Length == 0;
    }

    /// <summary>
    /// Case-insensitive prefix match. Names that start with either of the two longer excluded
    /// prefixes are rejected, and a null or empty name never matches.
    /// </summary>
    public static bool IsWowProcess(string name) =>
        !string.IsNullOrEmpty(name) &&
        name.StartsWith("Wow", StringComparison.OrdinalIgnoreCase) &&
        !name.StartsWith("Wowhead", StringComparison.OrdinalIgnoreCase) &&
        !name.StartsWith("WowVoiceProxy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If process detection failed, uploading is refused instead of assuming no matching process is
    /// running.
    /// </summary>
    public static bool MayUpload(bool enabled, bool pageReady, bool processDetectionSucceeded, bool wowRunning) =>
        enabled && pageReady && processDetectionSucceeded && !wowRunning;
}
