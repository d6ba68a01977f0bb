/*
 * Specializes RepositoryActiveUrl with long as its fourth type argument, matching the
 * ITracking<long> constraint on TSource.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

public abstract class RepositoryActiveUrl<TSource, TValidate, TContext> : RepositoryActiveUrl<TSource, TValidate, TContext, long> where TSource : class, IUrl, ITracking<long> where TValidate : class where TContext : DbContext, INDbContext
{
    /// <summary>
    /// Hands the context unchanged to the base constructor.
    /// </summary>
    public RepositoryActiveUrl(TContext context) : base(context) { }
}
