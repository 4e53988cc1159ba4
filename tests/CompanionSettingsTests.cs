/*
 * Checks that migration to the current destination resets or keeps acknowledgements and
 * auto-upload, and that it normalises a null map and a blank folder.
 */
using System.Text.Json;
using Xunit;

namespace Fieldnotes.Core.Tests;

public class CompanionSettingsTests
{
    // Loaded as a caller persists them; the deserialized dictionary is case-sensitive.
    static CompanionSettings Migrated(string json, bool changed)
    {
        // Wraps the property fragment in braces, so an empty fragment gives an empty object.
        var settings = JsonSerializer.Deserialize<CompanionSettings>("{" + json + "}")!;
        Assert.Equal(changed, settings.MigrateToCurrentDestination());
        return settings;
    }

    /// <summary>
    /// A foreign destination and an absent one both count as a change, so both cases must report
    /// true.
    /// </summary>
    [Theory]
    [InlineData(@"""Destination"": ""https://old.example"",")]
    [InlineData("")]
    public void AnotherOrNoDestinationDropsAcknowledgementsAndAutoUpload(string destination)
    {
        var settings = Migrated(destination + @"""ClientFolder"": ""/c"", ""AutoUpload"": true, ""AcknowledgedHashes"": {""a"": ""H""}", true);
        Assert.Equal(UploadRules.Destination, settings.Destination);
        Assert.Empty(settings.AcknowledgedHashes);
        Assert.False(settings.AutoUpload);
    }

    [Fact]
    public void SameDestinationKeepsAcknowledgementsLookedUpIgnoringCase()
    {
        // Reports no change for this destination, and the mixed-case lookup succeeds, so after
        // migration the map ignores key case even though deserialization made it case-sensitive.
        var settings = Migrated(@"""Destination"": ""https://notes-archive.example"", ""ClientFolder"": ""/c"", ""AutoUpload"": true, ""AcknowledgedHashes"": {""WTF/a.lua"": ""H""}", false);
        Assert.Equal("H", settings.AcknowledgedHashes["wtf/A.LUA"]);
        Assert.True(settings.AutoUpload);
    }

    [Fact]
    public void NullAcknowledgementsBecomeEmptyAndBlankFolderTurnsAutoUploadOff()
    {
        // The destination is unchanged, yet a whitespace-only folder still turns auto-upload off
        // and a null map becomes empty.
        var settings = Migrated(@"""Destination"": ""https://notes-archive.example"", ""ClientFolder"": "" "", ""AutoUpload"": true, ""AcknowledgedHashes"": null", false);
        Assert.Empty(settings.AcknowledgedHashes);
        Assert.False(settings.AutoUpload);
    }
}
