/*
 * Checks plan storage and sharing. A plan goes through the repository, and the database is
 * reopened between steps. Further checks cover the export codec for shared plans, the per-entry
 * image and presentation codecs, and the plan key and name generator. Each database block opens a
 * fresh context from the same TempDir, so every reload reads what was persisted instead of objects
 * still tracked in memory.
 */
using Lanrotor.Core.Plans;
using Lanrotor.Data;
using Lanrotor.Domain;

namespace Lanrotor.Tests;

/// <summary>Job 9 (Ablaufpläne), Job 10 (.smplan teilen), Job 11 (Bildfolien).</summary>
public class PlanTests
{
    [Fact]
    public async Task PlanRepository_SavesReloadsReplacesEntriesAndDeletes()
    {
        using var dir = new TempDir();
        // The id is kept outside the first using block so that later blocks, each with a fresh
        // context, can look the plan up.
        int id;
        using (var db = dir.Db())
        {
            // The new plan has no Id set, so the Id used later is read from the object SaveAsync
            // returns.
            var plan = await new PlanRepository(db).SaveAsync(new ServicePlan
            {
                Name = "Sonntag", Entries = { new PlanEntry { Order = 0, Title = "Lied A", SongId = 1, SungBlocks = "0,2" },
                                              new PlanEntry { Order = 1, Title = "Lied B", SongId = 2 } },
            });
            id = plan.Id;
        }
        // A second context makes the load come from the database rather than from entities the
        // first context still tracks.
        using (var db = dir.Db())
        {
            var repo = new PlanRepository(db);
            var loaded = await repo.GetByIdAsync(id);
            // Entries are sorted by Order here, so the test does not depend on the repository
            // returning them in order.
            Assert.Equal(["Lied A", "Lied B"], loaded!.Entries.OrderBy(e => e.Order).Select(e => e.Title));
            Assert.Equal("0,2", loaded.Entries.Single(e => e.Title == "Lied A").SungBlocks);

            // Der Editor speichert einen neuen Planobjekt-Stand unter derselben Id.
            await repo.SaveAsync(new ServicePlan { Id = id, Name = "Sonntag neu", Entries = { new PlanEntry { Title = "Lied C", ImagesJson = "[]" } } });
        }
        using (var db = dir.Db())
        {
            var repo = new PlanRepository(db);
            // Assert.Single shows that saving under an existing Id replaced the plan instead of
            // adding a second one, and the single entry shows that both old entries were dropped.
            var replaced = Assert.Single(await repo.GetAllAsync());
            Assert.Equal(("Sonntag neu", "Lied C"), (replaced.Name, Assert.Single(replaced.Entries).Title));
            await repo.DeleteAsync(id);
            Assert.Empty(await repo.GetAllAsync());
        }
    }

    [Fact]
    public void PlanExportCodec_RoundTripsAndRefusesForeignFiles()
    {
        // One song entry is keyed by Identity with chosen blocks and secondary text turned off,
        // and one entry carries only images.
        var export = new PlanExport
        {
            Manifest = new PlanExportManifest { App = "1.0", PlanName = "Sonntag", EntryCount = 2 },
            Entries =
            {
                new PlanExportEntry { Order = 0, Title = "Way Maker", CcliNumber = "7115744", Identity = "ccli:7115744", SungBlocks = "0,1", ShowSecondary = false },
                new PlanExportEntry { Order = 1, Title = "Bilder", Images = [new PlanImage { Name = "a.png", Copyright = "© Gemeinde", Base64 = "AQID" }] },
            },
        };

        var back = PlanExportCodec.Decode(PlanExportCodec.Encode(export));

        Assert.Equal("Sonntag", back.Manifest.PlanName);
        Assert.Equal(("ccli:7115744", "0,1", false), (back.Entries[0].Identity, back.Entries[0].SungBlocks, back.Entries[0].ShowSecondary));
        // The entry whose only content is Images is expected to report IsImageCollection.
        Assert.True(back.Entries[1].IsImageCollection);
        // A payload with only an empty Manifest counts as a foreign file, and any exception type
        // is accepted.
        Assert.ThrowsAny<Exception>(() => PlanExportCodec.Decode("{\"Manifest\":{}}"u8.ToArray()));
    }

    [Fact]
    public void PlanImageCodec_FromFileEncodeDecodeKeepsImage()
    {
        using var dir = new TempDir();
        // These bytes only need to come back unchanged after the round trip.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        File.WriteAllBytes(dir.File("Foto.JPG"), jpeg);
        // FromFile takes the name from the path and keeps its case, as the Name assertion shows.
        var image = PlanImageCodec.FromFile(dir.File("Foto.JPG"));
        image.Copyright = "© Fotograf";

        var back = Assert.Single(PlanImageCodec.Decode(PlanImageCodec.Encode([image])));

        Assert.Equal(("Foto.JPG", "image/jpeg", "© Fotograf"), (back.Name, back.Mime, back.Copyright));
        Assert.Equal(jpeg, PlanImageCodec.Bytes(back));
        // Text that cannot be parsed gives an empty list rather than an exception, and invalid
        // Base64 gives empty bytes.
        Assert.Empty(PlanImageCodec.Decode("kein json"));
        Assert.Empty(PlanImageCodec.Bytes(new PlanImage { Base64 = "%%%" }));
        // The presentation codec signals damaged input with null instead of an empty value.
        Assert.Null(PlanPresentationCodec.Decode("{kaputt"));
        Assert.Equal("abc", PlanPresentationCodec.Decode(PlanPresentationCodec.Encode(new PlanPresentation { FileHash = "abc" }))!.FileHash);
    }

    [Fact]
    public void PlanKey_IsUrlSafeUniqueAndSuggestsDatedName()
    {
        // Fifty keys are generated and passed as the taken set, and New(taken) must avoid every
        // one of them.
        var taken = Enumerable.Range(0, 50).Select(_ => PlanKey.New()).ToList();
        var key = PlanKey.New(taken);
        Assert.DoesNotContain(key, taken);
        // Keys are sixteen lowercase letters or digits, so they need no escaping in URLs.
        Assert.Matches("^[a-z0-9]{16}$", key);
        // The suggested name carries the date as day.month.year with leading zeros, so 24 December
        // 2026 gives 24.12.2026.
        Assert.Contains("24.12.2026", PlanKey.SuggestName(new DateTime(2026, 12, 24)));
    }
}
