namespace MIROVIA.SQL;

/// <summary>
/// A context that can also save without the tracking pass (ids, dates, users, status).
/// </summary>
public interface INDbContext
{
    Task<int> SaveChangesNoTrackingAsync(CancellationToken token = default);
}
