/*
 * Fixes the paging repository's key type to long and passes the context straight to the keyed
 * base.
 */
namespace MIROVIA.SQL;

public abstract class RepositoryPaging<TSource, TRequest, TValidate, TContext> : RepositoryPaging<TSource, TRequest, TValidate, TContext, long>, IRepositoryPaging<TSource, TRequest> where TSource : class, ITracking<long> where TRequest : IRequestBase<long> where TValidate : class where TContext : DbContext, INDbContext { public RepositoryPaging(TContext context) : base(context) { } }
