/*
 * Runs one pass of the companion over a client folder and prints a verdict for each file. It loads
 * and migrates the settings, then checks the upload gate: auto-upload is on, the page is trusted,
 * and the game was detected as not running. It then takes a stamp of every file, waits 2 seconds
 * and stamps them again. Each ready file is hashed, and the ledger decides whether it is
 * acknowledged, waiting or due for upload. Exit codes are 2 for usage, 1 for blocked and 0
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Fieldnotes.Core;

// One pass of the companion over a client folder; nothing is sent, since the library has no transport.
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- SETTINGS.json [PAGE-URL]");
    return 2;
}
var settings = JsonSerializer.Deserialize<CompanionSettings>(File.ReadAllText(args[0]))!;
// True means the stored destination differed or was missing; the tests show acknowledgements are
// then emptied and auto-upload is turned off.
if (settings.MigrateToCurrentDestination())
    Console.WriteLine($"destination changed to {UploadRules.Destination}: acknowledgements dropped, auto-upload off");

// Detection counts as successful unless listing processes throws; a failed detection blocks the
// gate just as a running game does.
var detected = true;
var running = false;
try
{
    running = Process.GetProcesses().Any(process => UploadRules.IsWowProcess(process.ProcessName));
}
catch (Exception)
{
    detected = false;
}
var page = args.Length > 1 ? args[1] : UploadRules.CompanionUrl;
var trusted = UploadRules.IsTrustedPage(page);
if (!UploadRules.MayUpload(settings.AutoUpload, trusted, detected, running))
{
    // Each condition is paired with its message so every blocking reason is printed; with
    // auto-upload off and the game running this prints "blocked: auto-upload is off, the game is
    // running".
    var reasons = new[]
    {
        (!settings.AutoUpload, "auto-upload is off"), (!trusted, $"{page} is not the companion page"),
        (!detected, "game detection failed"), (running, "the game is running"),
    };
    Console.WriteLine("blocked: " + string.Join(", ", reasons.Where(r => r.Item1).Select(r => r.Item2)));
    return 1;
}

// A file is ready once its stamp has stayed the same between two looks 2 seconds apart.
var files = Directory.GetFiles(settings.ClientFolder!, "*", SearchOption.AllDirectories);
var tracker = new StabilityTracker();
// The first look only records each stamp, because a file seen once is never ready yet.
foreach (var file in files) tracker.Observe(file, Stamp(file), DateTime.UtcNow);
Thread.Sleep(TimeSpan.FromSeconds(2));
var ledger = new UploadLedger(settings.AcknowledgedHashes);
foreach (var file in files)
{
    var now = DateTime.UtcNow;
    if (!tracker.Observe(file, Stamp(file), now))
    {
        Console.WriteLine($"{file}: not ready");
        continue;
    }
    // ToHexString gives uppercase hex, and the ledger compares hashes case-sensitively, so stored
    // hashes must use the same form.
    var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
    if (ledger.IsAcknowledged(file, hash)) Console.WriteLine($"{file}: acknowledged");
    else if (!ledger.CanTry(file, now)) Console.WriteLine($"{file}: waiting");
    else Console.WriteLine($"{file}: upload {ledger.Begin(file, hash, now).RequestId} {hash}");
}
return 0;

static FileStamp Stamp(string path)
{
    var info = new FileInfo(path);
    return new FileStamp(info.Length, info.LastWriteTimeUtc);
}
