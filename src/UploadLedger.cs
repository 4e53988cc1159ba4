/*
 * Decides when a watched file is ready to send, and tracks one in-flight upload together with
 * per-path retry backoff. StabilityTracker.Observe is meant to be called repeatedly: a file
 * qualifies only after the same length and write time have been seen for at least two seconds.
 * UploadLedger allows a single PendingUpload. Begin creates it, and Complete, Expire or Interrupt
 * clear it. Success records the path's hash as acknowledged, and failure schedules a retry.
 */
using System;
using System.Collections.Generic;

namespace Fieldnotes.Core;

public readonly record struct FileStamp(long Length, DateTime LastWriteUtc);

public sealed class StabilityTracker
{
    readonly Dictionary<string, (FileStamp Stamp, DateTime FirstSeen)> samples =
        new(StringComparer.OrdinalIgnoreCase);

    public bool Observe(string path, FileStamp stamp, DateTime nowUtc)
    {
        // The check reads the stored sample before it is refreshed, so the first sighting of a
        // path or of a changed stamp returns false.
        var observedLongEnough = samples.TryGetValue(path, out var previous) &&
                                 previous.Stamp == stamp &&
                                 nowUtc - previous.FirstSeen >= TimeSpan.FromSeconds(2);
        // FirstSeen is kept while the stamp stays the same, and any change restarts the two-second
        // window.
        if (!samples.TryGetValue(path, out previous) || previous.Stamp != stamp)
            samples[path] = (stamp, nowUtc);
        // For example, a stamp first seen at t=0 with a write time of t=-10 passes at t=2 if its
        // length is between 1 byte and 5 MiB.
        return observedLongEnough && stamp.Length > 0 && stamp.Length <= UploadRules.MaximumFileBytes &&
               nowUtc - stamp.LastWriteUtc >= UploadRules.MinimumFileAge;
    }

    public void Reset() => samples.Clear();
}

public sealed record PendingUpload(string RequestId, string Path, string Hash, DateTime SentUtc);

public sealed class UploadLedger
{
    readonly Dictionary<string, (int Attempts, DateTime NextAttemptUtc)> retries =
        new(StringComparer.OrdinalIgnoreCase);

    public UploadLedger(IDictionary<string, string>? acknowledged = null)
    {
        AcknowledgedHashes = new(acknowledged ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    public Dictionary<string, string> AcknowledgedHashes { get; }
    public PendingUpload? Pending { get; private set; }

    public bool IsAcknowledged(string path, string hash)
    {
        return AcknowledgedHashes.TryGetValue(path, out var ack) && ack == hash;
    }

    public bool CanTry(string path, DateTime nowUtc)
    {
        // Any pending upload blocks every path, not just its own.
        return Pending is null && (!retries.TryGetValue(path, out var retry) || nowUtc >= retry.NextAttemptUtc);
    }

    public PendingUpload Begin(string path, string hash, DateTime nowUtc)
    {
        if (!CanTry(path, nowUtc)) throw new InvalidOperationException("An upload is pending or waiting to retry.");
        Pending = new PendingUpload(Guid.NewGuid().ToString(), path, hash, nowUtc);
        return Pending;
    }

    public bool Complete(string requestId, bool success, DateTime nowUtc)
    {
        // An unknown or stale request id returns false and leaves the current pending upload in
        // place.
        if (Pending is null || !string.Equals(requestId, Pending.RequestId, StringComparison.Ordinal)) return false;
        var pending = Pending;
        Pending = null;
        if (success)
        {
            AcknowledgedHashes[pending.Path] = pending.Hash;
            retries.Remove(pending.Path);
        }
        else
        {
            RecordFailure(pending.Path, nowUtc);
        }
        return true;
    }

    public bool Expire(DateTime nowUtc)
    {
        // Once the receipt timeout has passed, the pending upload is completed as a failure, which
        // schedules a retry. Before that, this returns false.
        return Pending is { } pending && nowUtc - pending.SentUtc >= UploadRules.ReceiptTimeout &&
               Complete(pending.RequestId, false, nowUtc);
    }

    public void Interrupt(DateTime nowUtc)
    {
        // Any in-flight upload is counted as a failure, so its path enters backoff.
        if (Pending is { } pending) Complete(pending.RequestId, false, nowUtc);
    }

    public void RecordFailure(string path, DateTime nowUtc)
    {
        // Attempts cap at 6. The delay is 30·2^(attempts−1) seconds, capped at 900, giving 30, 60,
        // 120, 240 and 480 seconds, then 900.
        var attempts = retries.TryGetValue(path, out var retry) ? Math.Min(retry.Attempts + 1, 6) : 1;
        var delay = Math.Min(30 * Math.Pow(2, attempts - 1), 900);
        retries[path] = (attempts, nowUtc.AddSeconds(delay));
    }
}
