/*
 * Derives a database ID and an owner fingerprint from a normalized e-mail, creates random
 * passwords and salts, and hashes and checks salted passwords; the other classes are plain data
 * shapes for the profile, the song and plan records with their shared revision metadata, index
 * entries and the local connection. Both e-mail derivations go through NormalizeEmail, so the same
 * address in any letter case or with surrounding spaces gives the same ID and fingerprint.
 * HashPassword and VerifyPassword must be given the same Base64 salt, as produced by NewSalt.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanrotor.Core.Cloud;

/// <summary>Deterministisches Datenbank-Login aus der Google-E-Mail.</summary>
public static class CloudIdentity
{
    const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    const string PwAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Null becomes the empty string, so a null e-mail still yields an ID and a fingerprint, namely
    /// those of the empty address.
    /// </summary>
    public static string NormalizeEmail(string email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>Stabile ID 8 Zeichen aus E-Mail (nur Eigentümer, Google+E-Mail).</summary>
    public static string DatabaseIdFromEmail(string email)
    {
        // The prefix differs from the one in EmailFingerprint, so the ID is never a slice of the
        // fingerprint of the same address.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("lanrotor:db:" + NormalizeEmail(email)));
        var sb = new StringBuilder(8);
        // Each of the first 8 digest bytes picks one of 36 characters by modulo; for example byte
        // 40 gives 40 % 36 = 4, which is 'E'.
        for (int i = 0; i < 8; i++)
            sb.Append(IdAlphabet[bytes[i] % IdAlphabet.Length]);
        return sb.ToString();
    }

    public static string NewPassword()
    {
        var sb = new StringBuilder(8);
        // The buffer lives on the stack and is filled from the cryptographic random generator.
        Span<byte> buf = stackalloc byte[8];
        RandomNumberGenerator.Fill(buf);
        // Same mapping as the ID but onto lowercase letters and digits; byte 200 gives 200 % 36 =
        // 20, which is 'u'.
        for (int i = 0; i < 8; i++)
            sb.Append(PwAlphabet[buf[i] % PwAlphabet.Length]);
        return sb.ToString();
    }

    /// <summary>
    /// 16 random bytes encode to a 24-character Base64 string.
    /// </summary>
    public static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    public static string HashPassword(string salt, string password)
    {
        // The salt must be valid Base64 or decoding throws; the decoded salt bytes come first,
        // then the UTF-8 password, and the SHA-256 of that sequence is returned as Base64.
        var combined = Convert.FromBase64String(salt).Concat(Encoding.UTF8.GetBytes(password ?? "")).ToArray();
        return Convert.ToBase64String(SHA256.HashData(combined));
    }

    public static bool VerifyPassword(string salt, string hash, string password)
    {
        // A missing salt or hash counts as a mismatch instead of an error.
        if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
        // Malformed Base64 in the salt or the stored hash throws inside this block and is turned
        // into false by the catch.
        try
        {
            var expected = HashPassword(salt, password ?? "");
            var a = Convert.FromBase64String(expected);
            var b = Convert.FromBase64String(hash);
            // Compares the decoded digests without stopping at the first differing byte; digests
            // of different length give false.
            return CryptographicOperations.FixedTimeEquals(a, b);
        }
        catch { return false; }
    }

    /// <summary>SHA-256 der normalisierten E-Mail (plus Prefix), für Index-Ownership-Check.</summary>
    public static string EmailFingerprint(string email)
    {
        var normalized = NormalizeEmail(email);
        // Result is the 44-character Base64 form of the 32-byte digest.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("lanrotor:owner:" + normalized));
        return Convert.ToBase64String(bytes);
    }
}

/// <summary>profile.json im Drive-Ordner lanrotor/{DBID}/.</summary>
public sealed class CloudProfile
{
    public int Schema { get; set; } = 1;
    public string DbId { get; set; } = "";
    /// <summary>SHA-256 (Base64) der E-Mail — für Eigentümer-Prüfung vor Index-Schreiben.</summary>
    public string OwnerFingerprint { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// PasswordSalt and PasswordHash are the pair that HashPassword and VerifyPassword work on.
    /// </summary>
    public string PasswordSalt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public long PasswordUpdatedUtc { get; set; }
    public long CreatedUtc { get; set; }
    public string CreatedByApp { get; set; } = "";
}

/// <summary>
/// Sync metadata embedded in both CloudSong and CloudPlan; a new record always has a Meta object
/// because the property defaults to one.
/// </summary>
public sealed class CloudMeta
{
    public long UpdatedUtc { get; set; }
    public long Rev { get; set; }
    public bool Deleted { get; set; }
    public string? Device { get; set; }
}

public sealed class CloudSong
{
    public string Key { get; set; } = "";
    public CloudMeta Meta { get; set; } = new();
    public string Title { get; set; } = "";
    public string? Payload { get; set; }
}

public sealed class CloudPlan
{
    public string Key { get; set; } = "";
    public CloudMeta Meta { get; set; } = new();
    public string Name { get; set; } = "";
    public string? Payload { get; set; }
}

/// <summary>Eintrag im index.json (für Offline-Cache).</summary>
public sealed class CloudIndexEntry
{
    public long UpdatedUtc { get; set; }
    public long Rev { get; set; }
    public bool Deleted { get; set; }
    public string? Title { get; set; }
}

/// <summary>Lokaler Verbindungsstand (nur LocalState, nicht synchronisiert).</summary>
public sealed class CloudConnectionInfo
{
    public string DbId { get; set; } = "";
    /// <summary>
    /// Holds the password itself, unlike CloudProfile, which keeps only salt and hash.
    /// </summary>
    public string Password { get; set; } = "";
    public bool IsOwner { get; set; }
    public string DisplayName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public long ConnectedUtc { get; set; }
}
