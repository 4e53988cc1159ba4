/*
 * Pins down the behaviour of StabilityTracker and UploadLedger. The tests cover when a file stamp
 * counts as ready and how acknowledgements match. They also cover that only one upload can be
 * pending and how failures back off per path. All times are offsets from one fixed UTC instant, so
 * waits can be checked to the tick.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Fieldnotes.Core.Tests;

public class UploadLedgerTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void SameStampSeenFor2SecondsIsReadyIgnoringPathCase()
    {
        var tracker = new StabilityTracker();
        var stamp = new FileStamp(10, T0.AddSeconds(-10));
        Assert.False(tracker.Observe("WTF/a.lua", stamp, T0));
        // The path differs only in case from the first look, yet the stamp is still treated as the
        // same file's and counts as ready after 2 seconds.
        Assert.True(tracker.Observe("wtf/A.lua", stamp, T0.AddSeconds(2)));
    }

    [Fact]
    public void ChangedStampRestartsTheWaitAndResetForgets()
    {
        var tracker = new StabilityTracker();
        tracker.Observe("a", new FileStamp(10, T0.AddSeconds(-10)), T0);
        var changed = new FileStamp(11, T0.AddSeconds(-10));
        // The stamp changed at T0+2, so the 2-second wait restarts from there: T0+3 is one second
        // in and is refused, and T0+4 is accepted.
        Assert.False(tracker.Observe("a", changed, T0.AddSeconds(2)));
        Assert.False(tracker.Observe("a", changed, T0.AddSeconds(3)));
        Assert.True(tracker.Observe("a", changed, T0.AddSeconds(4)));
        tracker.Reset();
        // After Reset the tracker has forgotten the path, so this look counts as a first look and
        // returns false.
        Assert.False(tracker.Observe("a", changed, T0.AddSeconds(10)));
    }

    /// <summary>
    /// The cases show that length 0 and one byte over the maximum are rejected, and that a write 4
    /// seconds old is too recent; exactly the maximum size with a write exactly 5 seconds old is
    /// accepted.
    /// </summary>
    [Theory]
    [InlineData(0, 10, false)]
    [InlineData(UploadRules.MaximumFileBytes + 1, 10, false)]
    [InlineData(1, 4, false)]
    [InlineData(UploadRules.MaximumFileBytes, 5, true)]
    public void ReadyNeedsASizeInRangeAndALastWriteAtLeast5SecondsOld(long length, int ageSeconds, bool ready)
    {
        var tracker = new StabilityTracker();
        // The last write is set so that its age equals ageSeconds at the second look: for age 5 it
        // is T0-3, which is 5 seconds old at T0+2.
        var stamp = new FileStamp(length, T0.AddSeconds(2 - ageSeconds));
        tracker.Observe("a", stamp, T0);
        Assert.Equal(ready, tracker.Observe("a", stamp, T0.AddSeconds(2)));
    }

    [Fact]
    public void AcknowledgedMatchesPathIgnoringCaseAndHashExactlyInACopy()
    {
        var given = new Dictionary<string, string> { ["WTF/a.lua"] = "AB" };
        var ledger = new UploadLedger(given);
        // Adding to the source after construction does not reach the ledger, which shows the
        // ledger took a copy.
        given["b"] = "CD";
        Assert.True(ledger.IsAcknowledged("wtf/A.LUA", "AB"));
        // Path case is ignored but hash case is not, so "ab" does not match "AB".
        Assert.False(ledger.IsAcknowledged("WTF/a.lua", "ab"));
        Assert.False(ledger.IsAcknowledged("b", "CD"));
    }

    [Fact]
    public void OneUploadIsPendingUntilItsReceipt()
    {
        var ledger = new UploadLedger();
        var pending = ledger.Begin("a", "AB", T0);
        Assert.Same(pending, ledger.Pending);
        Assert.False(ledger.CanTry("b", T0));
        // A second Begin while one is pending throws, and CanTry gives every path false, which
        // keeps uploads strictly one at a time.
        Assert.Throws<InvalidOperationException>(() => ledger.Begin("b", "CD", T0));
        // A receipt with an unknown id is ignored and leaves the pending upload in place.
        Assert.False(ledger.Complete("unknown", true, T0));
        Assert.Same(pending, ledger.Pending);
        Assert.True(ledger.Complete(pending.RequestId, true, T0));
        Assert.Null(ledger.Pending);
        Assert.True(ledger.IsAcknowledged("a", "AB"));
        // The receipt was already consumed, so repeating it reports false.
        Assert.False(ledger.Complete(pending.RequestId, false, T0));
    }

    // The path may be tried again exactly `seconds` after `failedUtc`, not a tick before.
    static void AssertWait(UploadLedger ledger, string path, DateTime failedUtc, int seconds)
    {
        Assert.False(ledger.CanTry(path, failedUtc.AddSeconds(seconds).AddTicks(-1)));
        Assert.True(ledger.CanTry(path, failedUtc.AddSeconds(seconds)));
    }

    [Fact]
    public void FailedReceiptExpiryAndInterruptEachCountAsAFailure()
    {
        var ledger = new UploadLedger();
        // Expire with nothing pending does nothing and returns false.
        Assert.False(ledger.Expire(T0));
        Assert.True(ledger.Complete(ledger.Begin("a", "AB", T0).RequestId, false, T0));
        AssertWait(ledger, "a", T0, 30);
        // Back-off is kept per path, so a failure on "a" does not delay "b".
        Assert.True(ledger.CanTry("b", T0));
        var sent = T0.AddSeconds(30);
        ledger.Begin("a", "AB", sent);
        var timedOut = sent + UploadRules.ReceiptTimeout;
        // Expiry happens exactly at send time plus ReceiptTimeout, and one tick earlier it is
        // refused.
        Assert.False(ledger.Expire(timedOut.AddTicks(-1)));
        Assert.True(ledger.Expire(timedOut));
        // As the second failure for "a", the expiry doubles the wait to 60 seconds; the interrupt
        // below is the third failure, giving 120.
        AssertWait(ledger, "a", timedOut, 60);
        var interrupted = timedOut.AddSeconds(60);
        ledger.Begin("a", "AB", interrupted);
        ledger.Interrupt(interrupted);
        AssertWait(ledger, "a", interrupted, 120);
    }

    [Fact]
    public void BackOffDoublesUpTo900SecondsAndSuccessClearsIt()
    {
        var ledger = new UploadLedger();
        // Waits double from 30 seconds, and the sixth would be 960, so it is capped at 900, as is
        // every later one.
        foreach (var seconds in new[] { 30, 60, 120, 240, 480, 900, 900 })
        {
            ledger.RecordFailure("a", T0);
            AssertWait(ledger, "a", T0, seconds);
        }
        var later = T0.AddSeconds(900);
        ledger.Complete(ledger.Begin("a", "AB", later).RequestId, true, later);
        ledger.RecordFailure("a", later);
        // The successful receipt cleared the failure count, so the next failure starts again at 30
        // seconds.
        AssertWait(ledger, "a", later, 30);
    }
}
