using System.Text.Json;
using Lanrotor.Core.Backup;

namespace Lanrotor.Core.Plans;

/// <summary>
/// <c>.smplan</c> serialisation: the export object graph -> JSON -> encrypted the same way as
/// backups (<see cref="BackupCodec.Encrypt"/>), so a plan is one opaque file.
/// </summary>
public static class PlanExportCodec
{
    public const string Extension = ".smplan";

    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Serialises compact JSON, then applies the backup encryption. Decode undoes both steps, and a
    /// JSON literal null comes back as an empty PlanExport rather than null.
    /// </summary>
    public static byte[] Encode(PlanExport p) => BackupCodec.Encrypt(JsonSerializer.SerializeToUtf8Bytes(p, Json));

    /// <summary>Decode; throws if the bytes are not a (valid) Lanrotor plan file.</summary>
    public static PlanExport Decode(byte[] file) =>
        JsonSerializer.Deserialize<PlanExport>(BackupCodec.Decrypt(file), Json) ?? new PlanExport();
}
