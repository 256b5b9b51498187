/*
 * Persistence contract for service plans: save returning the stored plan, lookup by integer id,
 * listing and deletion.
 */
using Lanrotor.Domain;

namespace Lanrotor.Core.Repositories;

public interface IPlanRepository
{
    Task<ServicePlan> SaveAsync(ServicePlan plan, CancellationToken ct = default);
    Task<ServicePlan?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<ServicePlan>> GetAllAsync(CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
