namespace Lanrotor.Licensing;

/// <summary>Unterstützerpakete; ab <see cref="Mitgestalter"/> ist ein eigener Hinweistext erlaubt.</summary>
public enum LicenseType { Unterstuetzer, Mitgestalter, Lifetime }

public enum LicenseState { Free, Valid, SupporterGrace, SupporterExpired, Invalid }

public static class LicenseTypes
{
    public static string DisplayName(LicenseType type) => type switch
    {
        LicenseType.Unterstuetzer => "Unterstützer",
        LicenseType.Mitgestalter => "Mitgestalter",
        LicenseType.Lifetime => "Lifetime",
        _ => type.ToString(),
    };
}

/// <summary>Inhalt einer signierten Lizenzdatei (.prxlic).</summary>
public sealed class LicenseData
{
    public string LicenseeName { get; set; } = "";
    public string Email { get; set; } = "";
    public LicenseType Type { get; set; }
    /// <summary>Ablaufdatum; null = unbegrenzt (Lifetime).</summary>
    public DateTime? ExpiresUtc { get; set; }
    public string? CustomBranding { get; set; }
}

/// <summary>Lizenzstand dieser Installation. Ohne Lizenz: kostenlose Version mit allen Funktionen.</summary>
public sealed class LicenseStatus
{
    public const string StandardBranding = "RalveNia · Liedmaster";
    /// <summary>Kulanzzeit nach Ablauf eines Unterstützerpakets.</summary>
    public const int GraceDays = 30;

    public LicenseState State { get; init; } = LicenseState.Free;
    public LicenseType? Type { get; init; }
    public string? LicenseeName { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public string? CustomBranding { get; init; }

    public bool IsLicensed => State is LicenseState.Valid or LicenseState.SupporterGrace;
    public DateTime? EffectiveEndUtc => ExpiresUtc?.AddDays(GraceDays);
    public int? DaysUntilExpiry => ExpiresUtc is { } e ? (int)Math.Floor((e - DateTime.UtcNow).TotalDays) : null;
    public bool AllowsCustomBranding => IsLicensed && Type >= LicenseType.Mitgestalter && !string.IsNullOrWhiteSpace(CustomBranding);
    public string EffectiveBranding => AllowsCustomBranding ? CustomBranding!.Trim() : StandardBranding;

    public string Headline => State switch
    {
        LicenseState.Valid => "Unterstützerpaket aktiv" + (Type is { } t ? ": " + LicenseTypes.DisplayName(t) : ""),
        LicenseState.SupporterGrace => "Unterstützerpaket abgelaufen – Kulanzzeit",
        LicenseState.SupporterExpired => "Unterstützerpaket abgelaufen",
        LicenseState.Invalid => "Lizenz ungültig",
        _ => "Kostenlose Version",
    };

    /// <summary>Stand einer geprüften Lizenz zum Zeitpunkt <paramref name="nowUtc"/>.</summary>
    public static LicenseStatus From(LicenseData data, DateTime nowUtc) => new()
    {
        State = data.Type == LicenseType.Lifetime || data.ExpiresUtc is null || nowUtc <= data.ExpiresUtc ? LicenseState.Valid
              : nowUtc <= data.ExpiresUtc.Value.AddDays(GraceDays) ? LicenseState.SupporterGrace
              : LicenseState.SupporterExpired,
        Type = data.Type,
        LicenseeName = data.LicenseeName,
        ExpiresUtc = data.Type == LicenseType.Lifetime ? null : data.ExpiresUtc,
        CustomBranding = data.CustomBranding,
    };
}
