/*
 * Packs raw bytes into a backup file and unpacks them again. Encrypt gzips the input, encrypts it
 * with AES-GCM under a key hashed from a fixed passphrase, and writes a 33-byte header (4-byte
 * magic, version byte, 12-byte nonce, 16-byte tag) followed by the ciphertext. Decrypt checks that
 * header, authenticates and decrypts, then gunzips. Magic and version are also fed in as
 * associated data, so both methods must build identical Aad bytes for a file to open.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Lanrotor.Core.Backup;

/// <summary>
/// Sicherungsformat: Kennung, Formatversion, Zufallswert (Nonce) und Tag,
/// danach der Inhalt: gzip, dann AES-256-GCM.
/// </summary>
public static class BackupCodec
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SMBK");
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// SHA-256 always yields 32 bytes, which is the key length AES-256 needs; it is recomputed on
    /// every call.
    /// </summary>
    private static byte[] Key() =>
        SHA256.HashData(Encoding.UTF8.GetBytes("<BACKUP_KEY_PASSPHRASE>"));

    /// <summary>Rohdaten → fertige Sicherungsdatei.</summary>
    public static byte[] Encrypt(byte[] plain)
    {
        byte[] zipped = Gzip(plain);
        // A fresh random nonce per call, stored in the header so Decrypt can reuse it.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] tag = new byte[TagSize];
        byte[] cipher = new byte[zipped.Length];
        byte[] aad = Aad();
        using (var g = new AesGcm(Key(), TagSize))
            g.Encrypt(nonce, zipped, cipher, tag, aad);
        using var ms = new MemoryStream();
        ms.Write(Magic);
        ms.WriteByte(Version);
        ms.Write(nonce);
        ms.Write(tag);
        ms.Write(cipher);
        return ms.ToArray();
    }

    /// <summary>Fertige Sicherungsdatei → Rohdaten; wirft bei Kennungs-, Versions- oder Entschlüsselungsfehler.</summary>
    public static byte[] Decrypt(byte[] file)
    {
        // 4 + 1 + 12 + 16 = 33 header bytes; anything shorter cannot hold a header, while exactly
        // 33 means an empty ciphertext.
        int need = Magic.Length + 1 + NonceSize + TagSize;
        if (file.Length < need) throw new InvalidDataException("Keine gültige Lanrotor-Sicherung (zu kurz).");
        for (int i = 0; i < Magic.Length; i++)
            if (file[i] != Magic[i]) throw new InvalidDataException("Keine gültige Lanrotor-Sicherung (Kennung fehlt).");
        int p = Magic.Length;
        byte ver = file[p++];
        if (ver != Version) throw new InvalidDataException($"Nicht unterstützte Sicherungsversion ({ver}).");
        byte[] nonce = file.AsSpan(p, NonceSize).ToArray(); p += NonceSize;
        byte[] tag = file.AsSpan(p, TagSize).ToArray(); p += TagSize;
        byte[] cipher = file.AsSpan(p).ToArray();
        byte[] zipped = new byte[cipher.Length];
        // Decrypt throws if the tag does not match the nonce, ciphertext or associated data, so a
        // changed magic, version or payload byte fails here rather than in Gunzip.
        using (var g = new AesGcm(Key(), TagSize))
            g.Decrypt(nonce, cipher, tag, zipped, Aad());
        return Gunzip(zipped);
    }

    private static byte[] Aad()
    {
        var aad = new byte[Magic.Length + 1];
        Array.Copy(Magic, aad, Magic.Length);
        aad[Magic.Length] = Version;
        return aad;
    }

    private static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its trailer is flushed; leaveOpen
        // keeps ms readable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data);
        return ms.ToArray();
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var src = new MemoryStream(data);
        using var gz = new GZipStream(src, CompressionMode.Decompress);
        using var dst = new MemoryStream();
        gz.CopyTo(dst);
        return dst.ToArray();
    }
}
