namespace MIROVIA.SQL;

public abstract class Localization<TSource, TValidate, TContext, TKey> : Repository<TSource, TValidate, TContext, TKey>, ILocalization<TSource, TKey>, IRepository<TSource, TKey>, IRepositoryBase<TSource, TKey> where TSource : class, ISerialize, ISubSystemKey<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    public Localization(TContext context) : base(context) { }

    public virtual Task<Response> InsertsAsync(List<TSource>? models, CancellationToken token = default)
    {
        // A null list and an empty list both return the same "Data is empty" response without
        // touching the context.
        if ((models?.Count ?? 0) <= 0) return Task.FromResult(new Response($"Data is empty"));
        foreach (var model in models ?? new())
        {
            if ((model as TSource) == null) continue;
            context.Set<TSource>().Add(model);
            // Activity records are queued for each model before the single SaveChangesAsync below,
            // so a failed save still leaves those queued entries.
            InsertActivesSaveThread(model, 2);
        }
        return context.SaveChangesAsync(token).GetResponse();
    }
}

public abstract class Localization<TSource, TValidate, TContext> : Localization<TSource, TValidate, TContext, long>, ILocalization<TSource> where TSource : class, ISerialize, ISubSystemKey<long> where TValidate : class where TContext : DbContext, INDbContext { public Localization(TContext context) : base(context) { } }
