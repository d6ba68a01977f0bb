/*
 * Fixes the key type of the generic repository base to long, so long-keyed entities need only
 * three type arguments.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

public abstract class Repository<TSource, TValidate, TContext> : Repository<TSource, TValidate, TContext, long>, IRepository<TSource>
    where TSource : class, IId
    where TValidate : class
    where TContext : DbContext, INDbContext
{
    public Repository(TContext context) : base(context)
    {

    }
}
