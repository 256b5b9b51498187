using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lanrotor.Data;

/// <summary>Erzeugt frische Kontexte auf eine feste Datei. Stellt sicher, dass Tabellen da sind.</summary>
public sealed class LanrotorDbContextFactory
{
    private readonly string _dbPath;
    public LanrotorDbContextFactory(string dbPath) { _dbPath = dbPath; }

    public LanrotorDbContext Create()
    {
        var opts = new DbContextOptionsBuilder<LanrotorDbContext>()
            .UseSqlite($"Data Source={_dbPath}")
            .Options;
        var ctx = new LanrotorDbContext(opts);
        // EnsureCreated leaves an existing database untouched, so the upgrader must follow it to
        // add the tables and columns an older file lacks.
        ctx.Database.EnsureCreated();
        SchemaUpgrader.EnsureUpToDate(ctx);
        new SongSearchIndex(ctx).EnsureSchema();
        return ctx;
    }
}

/// <summary>Nur zur Laufzeit von <c>dotnet ef</c> für Migrationen nutzbar.</summary>
public sealed class LanrotorDesignTimeFactory : IDesignTimeDbContextFactory<LanrotorDbContext>
{
    public LanrotorDbContext CreateDbContext(string[] args)
    {
        // Fixed file for the tooling only, independent of the path given at runtime.
        var opts = new DbContextOptionsBuilder<LanrotorDbContext>().UseSqlite("Data Source=lanrotor_design.db").Options;
        return new LanrotorDbContext(opts);
    }
}
