/*
 * Stores ServicePlan aggregates with their entries through a single context. SaveAsync inserts a
 * plan whose Id is 0. Otherwise it loads the tracked plan with its entries, copies fields onto it
 * and saves. Every read includes Entries.
 */
using Microsoft.EntityFrameworkCore;
using Lanrotor.Core.Repositories;
using Lanrotor.Domain;

namespace Lanrotor.Data;

/// <summary>EF-Core-Implementierung des Plan-Repositorys (inkl. Einträge).</summary>
public sealed class PlanRepository : IPlanRepository
{
    private readonly LanrotorDbContext _db;
    public PlanRepository(LanrotorDbContext db) { _db = db; }

    public async Task<ServicePlan> SaveAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // Id 0 marks an unsaved plan; SaveChangesAsync fills in the generated Id.
        if (plan.Id == 0)
        {
            plan.ModifiedAt = DateTime.UtcNow;
            _db.Plans.Add(plan);
            await _db.SaveChangesAsync(ct);
            return plan;
        }

        var existing = await _db.Plans.Include(p => p.Entries).FirstOrDefaultAsync(p => p.Id == plan.Id, ct);
        // A nonzero Id that no longer exists is reset to 0 and inserted as a new plan, so the
        // caller gets back a new Id.
        if (existing is null) { plan.Id = 0; return await SaveAsync(plan, ct); }
        // If the caller passed the tracked instance itself, its changes are already tracked and
        // only ModifiedAt is set.
        if (!ReferenceEquals(existing, plan))
        {
            existing.Name = plan.Name;
            existing.Date = plan.Date;
            existing.Notes = plan.Notes;
            existing.CloudKey = plan.CloudKey;
            existing.IsShared = plan.IsShared;
            // Builds the sorted list before Clear, then swaps the whole owned collection so the
            // stored entries follow ascending Order.
            var ordered = plan.Entries.OrderBy(e => e.Order).ToList();
            existing.Entries.Clear();
            foreach (var e in ordered) existing.Entries.Add(e);
        }
        existing.ModifiedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return existing;
    }

    public Task<ServicePlan?> GetByIdAsync(int id, CancellationToken ct = default)
        => _db.Plans.Include(p => p.Entries).FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Newest Date first; plans with the same Date are sorted by Name.
    /// </summary>
    public async Task<IReadOnlyList<ServicePlan>> GetAllAsync(CancellationToken ct = default)
        => await _db.Plans.Include(p => p.Entries).OrderByDescending(p => p.Date).ThenBy(p => p.Name).ToListAsync(ct);

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var p = await _db.Plans.FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown id does nothing, with no error and no save.
        if (p is not null) { _db.Plans.Remove(p); await _db.SaveChangesAsync(ct); }
    }
}
