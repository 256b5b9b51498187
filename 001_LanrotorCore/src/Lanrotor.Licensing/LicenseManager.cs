using System.Security.Cryptography;
using System.Text.Json;

namespace Lanrotor.Licensing;

/// <summary>
/// Unterstützer-Lizenz: eine .prxlic-Datei ist JSON mit „payload" (Base64 der <see cref="LicenseData"/>)
/// und „signature" (RSA-SHA256 über die Payload-Bytes). Gültig ist sie nur, wenn die Signatur gegen den
/// öffentlichen Schlüssel des Herstellers stimmt. Die aktivierte Datei liegt in appDataDir.
/// </summary>
public sealed class LicenseManager
{
    // PLATZHALTER: Der öffentliche Lizenzschlüssel des Herstellers (PEM) gehört nicht in dieses Repository.
    // Solange hier kein echter Schlüssel steht, wird jede Lizenzdatei abgewiesen (kostenlose Version).
    private const string PublicKeyPem = "<LICENSE_PUBLIC_KEY_PEM>";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly string _stored;

    public LicenseManager(string appDataDir)
    {
        _stored = Path.Combine(appDataDir, "license.prxlic");
        Current = ReadStored();
    }

    public LicenseStatus Current { get; private set; }

    public bool HasStoredLicense => File.Exists(_stored);

    /// <summary>Liest und prüft eine Lizenzdatei; wirft, wenn sie keine gültige Lizenz ist.</summary>
    public LicenseData Preview(string path)
    {
        LicenseFile? file;
        try { file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(path), Json); }
        catch (JsonException) { file = null; }
        if (file is null || string.IsNullOrWhiteSpace(file.Payload))
            throw new InvalidDataException("Diese Datei ist keine Cantivo-Lizenz.");
        if (string.IsNullOrWhiteSpace(file.Signature))
            throw new InvalidDataException("Die Lizenzdatei ist nicht signiert.");

        byte[] payload, signature;
        try { payload = Convert.FromBase64String(file.Payload); signature = Convert.FromBase64String(file.Signature); }
        catch (FormatException) { throw new InvalidDataException("Diese Datei ist keine Cantivo-Lizenz."); }
        if (!VerifySignature(payload, signature))
            throw new InvalidDataException("Die Signatur der Lizenz ist ungültig – die Datei wurde verändert oder stammt nicht vom Hersteller.");

        try { return JsonSerializer.Deserialize<LicenseData>(payload, Json) ?? throw new InvalidDataException("Die Lizenz ist leer."); }
        catch (JsonException) { throw new InvalidDataException("Der Lizenzinhalt ist unlesbar."); }
    }

    /// <summary>Aktiviert eine gültige Lizenzdatei für die E-Mail-Adresse des Lizenznehmers.</summary>
    public bool Activate(string path, string email, out string message)
    {
        LicenseData data;
        try { data = Preview(path); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            message = ex.Message;
            return false;
        }
        if (!SameEmail(data.Email, email))
        {
            message = "Die E-Mail-Adresse passt nicht zu dieser Lizenz.";
            return false;
        }
        var status = LicenseStatus.From(data, DateTime.UtcNow);
        if (!status.IsLicensed)
        {
            message = "Diese Lizenz ist abgelaufen.";
            return false;
        }
        File.Copy(path, _stored, overwrite: true);
        Current = status;
        message = "Lizenz aktiviert.";
        return true;
    }

    /// <summary>Entfernt die gespeicherte Lizenz; danach gilt die kostenlose Version.</summary>
    public void Remove()
    {
        if (File.Exists(_stored)) File.Delete(_stored);
        Current = new LicenseStatus();
    }

    /// <summary>Gehört die aktive Lizenz zu dieser E-Mail-Adresse?</summary>
    public bool MatchesEmail(string email)
    {
        if (!Current.IsLicensed || !HasStoredLicense) return false;
        try { return SameEmail(Preview(_stored).Email, email); }
        catch (Exception ex) when (ex is InvalidDataException or IOException) { return false; }
    }

    private LicenseStatus ReadStored()
    {
        if (!File.Exists(_stored)) return new LicenseStatus();
        try { return LicenseStatus.From(Preview(_stored), DateTime.UtcNow); }
        catch (Exception ex) when (ex is InvalidDataException or IOException) { return new LicenseStatus { State = LicenseState.Invalid }; }
    }

    private static bool VerifySignature(byte[] payload, byte[] signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException) { return false; }
    }

    private static bool SameEmail(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a);

    private sealed class LicenseFile
    {
        public string? Payload { get; set; }
        public string? Signature { get; set; }
    }
}
