/*
 * Fixes the key type of RepositoryUrl to long for entities implementing IUrl and ITracking<long>,
 * adding only a constructor.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

public abstract class RepositoryUrl<TSource, TValidate, TContext>
    : RepositoryUrl<TSource, TValidate, TContext, long>, IRepositoryUrl<TSource>
    where TSource : class, IUrl, ITracking<long>
    where TValidate : class
    where TContext : DbContext, INDbContext
{
    public RepositoryUrl(TContext context) : base(context) { }
}
