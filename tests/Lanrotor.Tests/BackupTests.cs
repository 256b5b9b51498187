using Lanrotor.Core.Backup;
using Lanrotor.Data;
using Lanrotor.Domain;

namespace Lanrotor.Tests;

/// <summary>Job 13: Sicherung exportieren, prüfen und in jedem Modus zurückspielen.</summary>
public class BackupTests
{
    /// <summary>
    /// The target holds one song shared with the backup (same title and CCLI) plus one of its own.
    /// Replace drops its own song, so 2 remain; the other modes keep it, so 3. Merge keeps the
    /// local author but fills the missing melody.
    /// </summary>
    [Theory]
    [InlineData(RestoreMode.Skip, "1 neu, 1 übersprungen (von 2).", "Bestand", 3)]
    [InlineData(RestoreMode.Merge, "1 neu, 1 ergänzt, 0 übersprungen (von 2).", "Bestand", 3)]
    [InlineData(RestoreMode.Overwrite, "1 neu, 1 überschrieben, 0 übersprungen (von 2).", "Gesichert", 3)]
    [InlineData(RestoreMode.Replace, "2 neu, 0 übersprungen (von 2).", "Gesichert", 2)]
    public async Task ExportValidateImport_InEachRestoreMode(RestoreMode mode, string report, string author, int count)
    {
        using var dir = new TempDir();
        using (var source = dir.Db("quelle.db"))
        {
            var repo = new SongRepository(source);
            var s = Songs.Make("Way Maker", "7115744", verses: [["Way maker"]]);
            s.Author = "Gesichert"; s.Melody = "Melodie";
            await repo.AddAsync(s);
            await repo.AddAsync(Songs.Make("Nur in der Sicherung", verses: [["Text"]]));
            // ExportAsync returns the number of songs written.
            Assert.Equal(2, await new BackupService(repo, "Test 1.0").ExportAsync(dir.File("b.smbak")));
        }

        using var db = dir.Db();
        var target = new SongRepository(db);
        var existing = Songs.Make("Way Maker", "7115744", verses: [["alter Text"]]);
        existing.Author = "Bestand";
        await target.AddAsync(existing);
        await target.AddAsync(Songs.Make("Nur im Bestand"));
        var service = new BackupService(target);

        var info = await service.ValidateAsync(dir.File("b.smbak"));
        Assert.True(info.Ok);
        // The target service was built without an app name, so "Test 1.0" must come from the file
        // itself.
        Assert.Equal((2, "Test 1.0"), (info.SongCount, info.App));
        var result = await service.ImportAsync(info.Data!, mode);

        Assert.Equal(report, result.ToString());
        Assert.Equal(count, await target.CountAsync());
        var way = (await target.GetAllAsync()).Single(x => x.Title == "Way Maker");
        Assert.Equal(author, way.Author);
        Assert.Equal(mode == RestoreMode.Skip ? null : "Melodie", way.Melody);
    }

    [Fact]
    public async Task ValidateAsync_RefusesForeignAndDamagedFiles()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var service = new BackupService(new SongRepository(db));
        await service.ExportAsync(dir.File("ok.smbak"));
        var bytes = File.ReadAllBytes(dir.File("ok.smbak"));
        // Flipping the last byte must be caught by validation. Plain text already fails earlier,
        // on the missing marker.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(dir.File("kaputt.smbak"), bytes);
        File.WriteAllText(dir.File("fremd.smbak"), "Das ist keine Sicherung, sondern Text.");

        var damaged = await service.ValidateAsync(dir.File("kaputt.smbak"));
        var foreign = await service.ValidateAsync(dir.File("fremd.smbak"));

        Assert.False(damaged.Ok);
        Assert.False(foreign.Ok);
        Assert.Contains("Kennung fehlt", foreign.Error);
        // The untouched export, even from an empty database, stays valid. So only the flipped byte
        // makes the copy fail.
        Assert.True((await service.ValidateAsync(dir.File("ok.smbak"))).Ok);
    }
}
