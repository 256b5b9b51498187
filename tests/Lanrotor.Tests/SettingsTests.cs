/*
 * Checks that the settings store writes to its file and that a second store on the same path reads
 * back the engine choice, audio device, deferred-update time and display profiles. It also checks
 * that a damaged file falls back to defaults. Version parsing and comparison are tested as the
 * rule that decides whether a deferred update stays deferred.
 */
using Lanrotor.Core.Presentations;
using Lanrotor.Core.Settings;
using Lanrotor.Core.Updates;
using Lanrotor.Domain;

namespace Lanrotor.Tests;

/// <summary>Job 21 (Einstellungen und Anzeigeprofile), Job 20 (Versionsvergleich der Updateprüfung).</summary>
public class SettingsTests
{
    [Fact]
    public void SettingsStore_SavesLoadsAndKeepsActiveProfile()
    {
        using var dir = new TempDir();
        var store = new SettingsStore(dir.File("settings.json"));
        // A store without a file still yields an active profile named Standard.
        Assert.Equal("Standard", store.GetActiveOrDefault().Name);

        var settings = store.Load();
        settings.PresentationEngine = PresentationEngineKind.PowerPoint;
        settings.PresentationAudioDeviceId = "hdmi";
        settings.DeferredUpdateUntilUtc = new DateTimeOffset(2026, 12, 24, 8, 0, 0, TimeSpan.Zero);
        store.Save(settings);
        // Profiles are upserted by Name, so the third call changes Saal's FontMax in place and
        // Saal stays before Kapelle.
        store.UpsertProfile(new DisplayProfile { Name = "Saal", FontMax = 80 }, makeActive: false);
        store.UpsertProfile(new DisplayProfile { Name = "Kapelle", BackgroundMode = BackgroundMode.Black }, makeActive: true);
        store.UpsertProfile(new DisplayProfile { Name = "Saal", FontMax = 120 }, makeActive: false);

        // A second store instance on the same path shows the data reached the file and is not only
        // held in memory.
        var again = new SettingsStore(dir.File("settings.json"));
        var loaded = again.Load();
        Assert.Equal((PresentationEngineKind.PowerPoint, "hdmi"), (loaded.PresentationEngine, loaded.PresentationAudioDeviceId));
        Assert.Equal(settings.DeferredUpdateUntilUtc, loaded.DeferredUpdateUntilUtc);
        Assert.Equal(["Saal", "Kapelle"], loaded.Profiles.Select(p => p.Name));
        Assert.Equal(120, loaded.Profiles[0].FontMax);
        // The later Saal upsert passes makeActive false, so Kapelle stays active.
        Assert.Equal(("Kapelle", BackgroundMode.Black), (again.GetActiveOrDefault().Name, again.GetActiveOrDefault().BackgroundMode));
    }

    [Fact]
    public void SettingsStore_DamagedFileGivesDefaults()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("settings.json"), "{ kaputt");
        var store = new SettingsStore(dir.File("settings.json"));

        // A file that cannot be parsed yields default settings, including the default engine
        // value.
        Assert.Equal(PresentationEngineKind.LibreOffice, store.Load().PresentationEngine);
        Assert.Equal("Standard", store.GetActiveOrDefault().Name);
    }

    /// <summary>
    /// A missing patch part counts as zero, so 1.4 equals 1.4.0. A leading v is accepted, and parts
    /// compare as numbers, so 1.10.0 is newer than 1.9.5.
    /// </summary>
    [Theory]
    [InlineData("1.4.0", "1.4", true)]      // gleiche Version: bleibt zurückgestellt
    [InlineData("1.3.9", "v1.4.0", true)]   // ältere Version
    [InlineData("1.10.0", "1.9.5", false)]  // neuere Version: wird wieder angeboten
    public void AppVersion_ComparesAsDeferredUpdateCheckUsesIt(string incoming, string deferred, bool stillDeferred)
    {
        Assert.True(AppVersion.TryParse(incoming, out var a));
        Assert.True(AppVersion.TryParse(deferred, out var b));
        // An incoming version lower than or equal to the deferred one keeps the update deferred.
        Assert.Equal(stillDeferred, a <= b);
        // Text without version numbers fails to parse.
        Assert.False(AppVersion.TryParse("neu", out _));
        Assert.True(AppVersion.Current >= new AppVersion(0, 0, 0));
    }
}
