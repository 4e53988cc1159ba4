/*
 * Tables the inputs for the three static gate checks in UploadRules: which page URLs are trusted,
 * which process names count as the game, and which flag combinations allow an upload.
 */
using Xunit;

namespace Fieldnotes.Core.Tests;

public class UploadRulesTests
{
    /// <summary>
    /// Only https on the default port is accepted. The host may differ in case, port 443 may be
    /// written out and a trailing slash is allowed. Rejected are http (even on 443), another port,
    /// a longer host, user info, a query, a deeper path and a relative URL.
    /// </summary>
    [Theory]
    [InlineData("https://notes-archive.example/companion", true)]
    [InlineData("https://NOTES-ARCHIVE.example:443/companion/", true)]
    [InlineData("http://notes-archive.example:443/companion", false)]
    [InlineData("https://notes-archive.example:8443/companion", false)]
    [InlineData("https://notes-archive.example.evil/companion", false)]
    [InlineData("https://user@notes-archive.example/companion", false)]
    [InlineData("https://notes-archive.example/companion?next=x", false)]
    [InlineData("https://notes-archive.example/companion/upload", false)]
    [InlineData("/companion", false)]
    public void OnlyTheExactCompanionPageIsTrusted(string url, bool trusted) =>
        Assert.Equal(trusted, UploadRules.IsTrustedPage(url));

    /// <summary>
    /// Names that only begin with "wow", such as WowheadClient or wowvoiceproxy, are not the game,
    /// and an empty name is not either.
    /// </summary>
    [Theory]
    [InlineData("Wow", true)]
    [InlineData("wowclassic", true)]
    [InlineData("WowheadClient", false)]
    [InlineData("wowvoiceproxy", false)]
    [InlineData("Notepad", false)]
    [InlineData("", false)]
    public void GameIsDetectedByProcessName(string name, bool game) =>
        Assert.Equal(game, UploadRules.IsWowProcess(name));

    /// <summary>
    /// Only the first row, with every condition favourable, allows upload; each other row flips a
    /// single condition and is refused.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, false, true)]
    [InlineData(false, true, true, false, false)]
    [InlineData(true, false, true, false, false)]
    [InlineData(true, true, false, false, false)]
    [InlineData(true, true, true, true, false)]
    public void UploadNeedsEveryConditionOfTheGate(bool enabled, bool pageReady, bool detected, bool running, bool may) =>
        Assert.Equal(may, UploadRules.MayUpload(enabled, pageReady, detected, running));
}
