using System.Text.Json;
using Lanrotor.Core.Presentations;
using Lanrotor.Domain;

namespace Lanrotor.Core.Settings;

/// <summary>Programmeinstellungen (settings.json): Anzeigeprofile, Präsentation, Update-Prüfung.</summary>
public sealed class AppSettings
{
    public List<DisplayProfile> Profiles { get; set; } = new();
    public string? ActiveProfile { get; set; }
    public string? PresentationAudioDeviceId { get; set; }
    public PresentationEngineKind PresentationEngine { get; set; } = PresentationEngineKind.LibreOffice;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    public string? DeferredUpdateVersion { get; set; }
    public DateTimeOffset? DeferredUpdateUntilUtc { get; set; }
}

/// <summary>Liest und schreibt die Einstellungen; eine fehlende oder beschädigte Datei ergibt die Standardwerte.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsStore(string path) => _path = path;

    /// <summary>Die settings.json des Programms (wie beim Programmstart).</summary>
    public static SettingsStore CreateDefault() => new(AppPaths.Combine("settings.json"));

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings();
        }
        catch (JsonException) { }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Json));
    }

    /// <summary>Das aktive Anzeigeprofil, sonst das erste gespeicherte, sonst ein neues Standardprofil.</summary>
    public DisplayProfile GetActiveOrDefault()
    {
        var s = Load();
        return s.Profiles.FirstOrDefault(p => p.Name == s.ActiveProfile) ?? s.Profiles.FirstOrDefault() ?? DisplayProfile.Defaults();
    }

    /// <summary>Ersetzt das Profil gleichen Namens oder fügt es hinzu; optional wird es das aktive.</summary>
    public void UpsertProfile(DisplayProfile profile, bool makeActive)
    {
        var s = Load();
        int i = s.Profiles.FindIndex(p => p.Name == profile.Name);
        if (i >= 0) s.Profiles[i] = profile; else s.Profiles.Add(profile);
        if (makeActive) s.ActiveProfile = profile.Name;
        Save(s);
    }
}
