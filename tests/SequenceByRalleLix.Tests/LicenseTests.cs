/*
 * Checks licensing from three sides: the command-line switches handled by LicenseConsole,
 * LicenseManager with an OnlineLicenseStore file when no server answers, and LicenseApi reading
 * server replies. Each test that writes files uses its own TempFolder, so stored licences do not
 * carry over between tests.
 */
using SequenceByRalleLix.Services;
using Xunit;

namespace SequenceByRalleLix.Tests;

public class LicenseTests
{
    [Fact]
    public void CheckCommandRefusesAMadeUpKey()
    {
        // A key that was never issued is reported as not valid. A switch the console does not know
        // returns null instead of text.
        Assert.Contains("IKKE gyldig", LicenseConsole.Run(["--licens-tjek", "ABCD-EFGH-IJKL"]));
        Assert.Null(LicenseConsole.Run(["--noget-andet"]));
    }

    [Fact]
    public void StatusCommandWithNoLicenceSaysTheProgramWillNotOpen()
    {
        // With no stored licence the status is Expired, and the text says the program will not
        // open.
        var output = LicenseConsole.Run(["--licens-status"])!;
        Assert.Contains("Expired", output);
        Assert.Contains("åbner ikke", output);
    }

    [Fact]
    public void KeyPairCommandWritesAKeyThatCannotIssueValidLicences()
    {
        using var folder = new TempFolder();
        var keyFile = folder.File("privat.key");

        // The key pair command writes the private key to the given file and reports success.
        var output = LicenseConsole.Run(["--licens-noeglepar", keyFile])!;

        Assert.Contains("Nøglepar oprettet", output);
        var privateKey = File.ReadAllText(keyFile).Trim();
        Assert.NotEmpty(privateKey);
        // Only the public key built into the program is trusted.
        var key = LicenseKey.Issue(privateKey, LicenseType.Premium, "Prøve", null);
        Assert.Null(LicenseKey.Verify(key));
        Assert.Contains("ikke laves", LicenseConsole.Run(["--licens-ny", keyFile, "premium", "Prøve", "altid"]));
    }

    [Fact]
    public async Task WithNothingStoredAndNoServerNoLicenceIsGranted()
    {
        using var folder = new TempFolder();
        // The store points at a file that does not exist yet, so the manager starts with nothing
        // stored.
        var manager = new LicenseManager(new OnlineLicenseStore(folder.File("licens.bin")));

        Assert.Equal(LicenseStatus.Expired, manager.Evaluate().Status);
        // A whitespace-only key gets its own fixed message rather than a connection error.
        Assert.Equal("Skriv en licensnøgle.", (await manager.ActivateAsync("  ")).Message);

        // A well-formed key still fails, with a message about the connection. Asking for a trial
        // fails the same way, and the status stays Expired.
        var activation = await manager.ActivateAsync("ABCD-EFGH-IJKL-MNOP-QRST");
        Assert.False(activation.Success);
        Assert.Contains("forbindelse", activation.Message);

        var trial = await manager.EnsureTrialAsync();
        Assert.False(trial.Granted);
        Assert.Contains("forbindelse til licensserveren", trial.Message);
        Assert.Equal(LicenseStatus.Expired, manager.Evaluate().Status);
    }

    [Fact]
    public void StoredLicenceRules()
    {
        using var folder = new TempFolder();
        var path = folder.File("licens.bin");
        var store = new OnlineLicenseStore(path);

        // A valid result with 30 days left reads back with its licensee and needs no recheck yet.
        store.Save("KEY", new LicenseApiResult(ApiOutcome.Valid, "ok", Licensee: "Skolen", ExpiresUtc: DateTime.UtcNow.AddDays(30)));
        Assert.Equal("Skolen", store.Read()!.Licensee);
        Assert.False(store.NeedsRecheck(store.Read()!));

        // Once ExpiresUtc has passed, Read hides the licence while ReadIncludingExpired still
        // returns it.
        store.Save("KEY", new LicenseApiResult(ApiOutcome.Valid, "ok", ExpiresUtc: DateTime.UtcNow.AddDays(-1)));
        Assert.NotNull(store.ReadIncludingExpired());
        Assert.Null(store.Read());

        store.Save("", new LicenseApiResult(ApiOutcome.Valid, "ok", IsTrial: true));
        Assert.Null(store.Read());

        // A confirmation 31 days old needs a new online check and has 0 grace days left.
        var old = new StoredLicense { Key = "KEY", ConfirmedUtc = DateTime.UtcNow.AddDays(-31) };
        Assert.True(store.NeedsRecheck(old));
        Assert.Equal(0, OnlineLicenseStore.GraceDaysLeft(old));

        store.Save("KEY", new LicenseApiResult(ApiOutcome.Valid, "ok", ExpiresUtc: DateTime.UtcNow.AddDays(30)));
        // Flipping bits in the file's last byte must make ReadIncludingExpired return null.
        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(path, bytes);
        Assert.Null(store.ReadIncludingExpired());

        store.Clear();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ServerAnswersAreRead()
    {
        // Parse takes the response body, whether the request succeeded, and the HTTP status. The
        // type and the seat counts come back as display labels.
        var valid = LicenseApi.Parse("""{"valid":true,"licensee":"Skolen","type":"skole","seats_total":5,"seats_used":2}""", true, 200);
        Assert.Equal(ApiOutcome.Valid, valid.Outcome);
        Assert.Equal("Skolelicens", valid.TypeLabel);
        Assert.Equal("2 af 5 pladser i brug", valid.SeatLabel);

        // A revoked key maps to Rejected with a matching message. A body that is not JSON counts
        // as Unreachable even with status 200, and an empty failed reply takes http_ plus the
        // status code as its reason.
        var refused = LicenseApi.Parse("""{"valid":false,"reason":"revoked"}""", false, 403);
        Assert.Equal(ApiOutcome.Rejected, refused.Outcome);
        Assert.Contains("trukket tilbage", refused.Message);

        Assert.Equal(ApiOutcome.Unreachable, LicenseApi.Parse("<html>", true, 200).Outcome);
        Assert.Equal("http_503", LicenseApi.Parse("{}", false, 503).Reason);
    }
}
