/*
 * Checks that LicenseManager, working on a data folder, stays free unless a license file passes
 * signature checking. LicenseFile writes a file holding a base64 JSON payload and a chosen
 * signature, so tests can feed it unsigned, wrongly signed, foreign and stored files and watch the
 * resulting state and messages.
 */
using System.Text;
using System.Text.Json;
using Lanrotor.Licensing;

namespace Lanrotor.Tests;

/// <summary>Job 14: Unterstützer-Lizenz. Ohne den Herstellerschlüssel ist keine Datei gültig; die Tests prüfen die Abweisung.</summary>
public class LicenseTests
{
    private static string LicenseFile(TempDir dir, string name, string? signature)
    {
        // The payload is serialized to UTF-8 JSON and then base64; a null signature is written as
        // JSON null, which Preview reports as unsigned.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseData
        {
            LicenseeName = "Gemeinde Test", Email = "pastor@example.org", Type = LicenseType.Lifetime, CustomBranding = "Unsere Kirche",
        });
        File.WriteAllText(dir.File(name), JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature }));
        return dir.File(name);
    }

    [Fact]
    public void FreshInstall_IsFreeVersionWithStandardBranding()
    {
        using var dir = new TempDir();
        var license = new LicenseManager(dir.Path);

        Assert.Equal(LicenseState.Free, license.Current.State);
        Assert.False(license.Current.IsLicensed);
        Assert.False(license.HasStoredLicense);
        Assert.Equal(("Kostenlose Version", "RalveNia · Liedmaster"), (license.Current.Headline, license.Current.EffectiveBranding));
        // Without a license, no address matches.
        Assert.False(license.MatchesEmail("pastor@example.org"));
    }

    [Fact]
    public void UnsignedTamperedAndForeignFiles_AreRefusedAndStatusStaysFree()
    {
        using var dir = new TempDir();
        var license = new LicenseManager(dir.Path);
        var unsigned = LicenseFile(dir, "ohne.prxlic", null);
        // Valid base64, but not a signature of this payload.
        var tampered = LicenseFile(dir, "veraendert.prxlic", Convert.ToBase64String(Encoding.UTF8.GetBytes("gefälschte Signatur")));
        File.WriteAllText(dir.File("fremd.prxlic"), "Hallo, ich bin keine Lizenz.");

        Assert.Contains("nicht signiert", Assert.Throws<InvalidDataException>(() => license.Preview(unsigned)).Message);
        Assert.False(license.Activate(tampered, "pastor@example.org", out var message));
        Assert.Contains("Signatur der Lizenz ist ungültig", message);
        Assert.False(license.Activate(dir.File("fremd.prxlic"), "pastor@example.org", out message));
        Assert.Equal("Diese Datei ist keine Cantivo-Lizenz.", message);

        // Failed activations store no file and leave the state free.
        Assert.False(license.HasStoredLicense);
        Assert.Equal(LicenseState.Free, license.Current.State);
        Assert.Equal("RalveNia · Liedmaster", license.Current.EffectiveBranding);
    }

    [Fact]
    public void StoredFileThatFailsTheCheck_IsInvalidUntilRemoved()
    {
        using var dir = new TempDir();
        // Written under the name the manager loads on construction; its 256-byte signature does
        // not verify.
        LicenseFile(dir, "license.prxlic", Convert.ToBase64String(new byte[256]));

        var license = new LicenseManager(dir.Path);
        Assert.Equal((LicenseState.Invalid, false), (license.Current.State, license.Current.IsLicensed));
        Assert.False(license.MatchesEmail("pastor@example.org"));

        // Remove deletes the stored file, so a new manager over the same folder starts free.
        license.Remove();
        Assert.False(license.HasStoredLicense);
        Assert.Equal(LicenseState.Free, new LicenseManager(dir.Path).Current.State);
    }
}
