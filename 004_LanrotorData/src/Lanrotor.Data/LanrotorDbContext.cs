/*
 * Maps Song and ServicePlan to relational tables with fluent configuration. Songs own blocks,
 * blocks own lines, and plans own entries. Each owned level gets its own table, an int shadow key
 * "Id" and a shadow foreign key to its owner.
 */
using Microsoft.EntityFrameworkCore;
using Lanrotor.Domain;

namespace Lanrotor.Data;

/// <summary>EF Core Kontext. Als Plain-.NET-Klasse (code-first via Fluent API) zur Design-Laufzeit nutzbar.</summary>
public sealed class LanrotorDbContext : DbContext
{
    public DbSet<Song> Songs => Set<Song>();
    public DbSet<ServicePlan> Plans => Set<ServicePlan>();

    public LanrotorDbContext(DbContextOptions<LanrotorDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder b)
    {
        var s = b.Entity<Song>();
        s.ToTable("Songs");
        s.HasKey(x => x.Id);
        s.Property(x => x.Title).IsRequired();
        s.HasIndex(x => x.Title);
        s.HasIndex(x => x.SongNumber);
        s.HasIndex(x => x.CcliNumber);
        // These two properties get no column, so their values are never written to or read from
        // the database.
        s.Ignore(x => x.IsFromFeiernUndLoben);
        s.Ignore(x => x.PlainText);
        s.OwnsMany(x => x.Blocks, block =>
        {
            block.ToTable("SongBlocks");
            // "SongId" and the block "Id" exist only in the EF model, not on the block class.
            block.WithOwner().HasForeignKey("SongId");
            block.Property<int>("Id");
            block.HasKey("Id");
            // Stores the enum as its member name (at most 20 characters), so renaming a member
            // breaks reading existing rows.
            block.Property(x => x.Type).HasConversion<string>().HasMaxLength(20);
            block.OwnsMany(x => x.Lines, line =>
            {
                line.ToTable("SongLines");
                line.WithOwner().HasForeignKey("BlockId");
                line.Property<int>("Id");
                line.HasKey("Id");
            });
        });

        var p = b.Entity<ServicePlan>();
        p.ToTable("Plans");
        p.HasKey(x => x.Id);
        p.Property(x => x.Name).IsRequired();
        p.OwnsMany(x => x.Entries, entry =>
        {
            entry.ToTable("PlanEntries");
            entry.WithOwner().HasForeignKey("PlanId");
            entry.Property<int>("Id");
            entry.HasKey("Id");
        });
    }
}
