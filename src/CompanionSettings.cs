/*
 * Holds the companion's saved preferences. MigrateToCurrentDestination aligns them with
 * UploadRules.Destination: when the stored destination differs, it adopts the new one, turns
 * auto-upload off and drops every acknowledged hash. It returns whether that reset happened.
 */
using System;
using System.Collections.Generic;

namespace Fieldnotes.Core;

public sealed class CompanionSettings
{
    public string? ClientFolder { get; set; }

    public bool AutoUpload { get; set; }

    public Dictionary<string, string> AcknowledgedHashes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string? Destination { get; set; }

    public bool MigrateToCurrentDestination()
    {
        var changed = !string.Equals(Destination, UploadRules.Destination, StringComparison.Ordinal);
        if (changed)
        {
            Destination = UploadRules.Destination;
            AutoUpload = false;
            AcknowledgedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // With an unchanged destination the map is still rebuilt, so a null map becomes empty
            // and any map ends up with case-insensitive keys.
            AcknowledgedHashes = new Dictionary<string, string>(
                AcknowledgedHashes ?? new(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        }
        // Auto-upload needs a client folder, so a blank folder turns it off even when nothing else
        // changed.
        if (string.IsNullOrWhiteSpace(ClientFolder)) AutoUpload = false;
        return changed;
    }
}
