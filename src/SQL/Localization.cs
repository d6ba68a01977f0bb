/*
 * Base repository for localized entities. Its batch insert adds every non-null model to the
 * context and saves them all in one call. It then starts an activity record for each non-null
 * model on a thread, passing 2 as the insert mode. The three-parameter variant fixes the key type
 * to long.
 */
namespace MIROVIA.SQL;

public abstract class Localization<TSource, TValidate, TContext, TKey> : Repository<TSource, TValidate, TContext, TKey>, ILocalization<TSource, TKey>, IRepository<TSource, TKey>, IRepositoryBase<TSource, TKey> where TSource : class, ISerialize, ISubSystemKey<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    public Localization(TContext context) : base(context) { }

    public virtual async Task<Response> InsertsAsync(List<TSource>? models, CancellationToken token = default)
    {
        // A null or empty list returns a failure response before the context is touched.
        if ((models?.Count ?? 0) <= 0) return new Response("Data is empty");
        foreach (var model in models ?? new())
        {
            // Null entries are skipped here and again when activity threads are started, so a list
            // holding only nulls still calls SaveChangesAsync with nothing added.
            if (model == null) continue;
            context.Set<TSource>().Add(model);
        }
        var response = await context.SaveChangesAsync(token).GetResponse();
        // Activity records are saved on threads once the single save above is done, so they never
        // run beside it and each carries its model's saved Id.
        foreach (var model in models!.Where(d => d != null)) InsertActivesSaveThread(model, 2);
        return response;
    }
}

public abstract class Localization<TSource, TValidate, TContext> : Localization<TSource, TValidate, TContext, long>, ILocalization<TSource> where TSource : class, ISerialize, ISubSystemKey<long> where TValidate : class where TContext : DbContext, INDbContext { public Localization(TContext context) : base(context) { } }
