/*
 * Adds query helpers that hide rows whose Status is zero or below. Each helper adds the filter
 * "Status > 0", either as a Where clause or inside the final Any or FirstOrDefault call. The
 * request-aware AsStatus leaves the query unfiltered when the request names a specific Id or Ids.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace MIROVIA.SQL;

public static class StatusExtensions
{

    public static IQueryable<TSource> AsStatus<TSource, TKey>(this IQueryable<TSource> query, IRequestBase<TKey> request, int status = 0)
        where TSource : IStatus
    {
        // The filter applies only to list-style requests, with a default Id and no Ids; "?.Any()
        // != true" treats null Ids like an empty list. A request by id still reaches rows with
        // Status of zero or below.
        if (request.Id.Equals(default(TKey)) && request.Ids?.Any() != true)
            return query.AsStatus(status);
        return query;
    }

    public static IQueryable<TSource> AsStatus<TSource>(this IQueryable<TSource> query, int status = 0)
        where TSource : IStatus
    {
        return query.Where(d => d.Status > 0);
    }

    public static IQueryable<TSource> AsNoTrackings<TSource>(this IQueryable<TSource> query, int status = 0)
        where TSource : class, IStatus
    {
        return query.AsNoTracking().Where(d => d.Status > 0);
    }

    public static Task<bool> AnyCodes<TSource, TKey>(this IQueryable<TSource> query, string code, TKey id, CancellationToken cancellationToken = default)
        where TSource : ICode, IStatus, IId<TKey>
        => query.AnyCodes(code, id, true, cancellationToken);

    public static async Task<bool> AnyCodes<TSource, TKey>(this IQueryable<TSource> query, string code, TKey id, bool isAllowNull = true, CancellationToken cancellationToken = default)
        where TSource : ICode, IStatus, IId<TKey>
    {
        // With isAllowNull, an empty code is never reported as taken; with false, an empty code is
        // looked up like any other.
        if (isAllowNull && string.IsNullOrEmpty(code)) return false;
        // Rows with the given id are excluded, so a record being updated does not clash with its
        // own stored code.
        return await query.AnyAsyncs(x => x.Code == code && !x.Id.Equals(id), cancellationToken);
    }

    public static Task<bool> AnyAsyncs<TSource>(this IQueryable<TSource> query, Expression<Func<TSource, bool>> predicate, CancellationToken cancellationToken = default)
        where TSource : IStatus
    {
        return query.Where(predicate).AnyAsync(d => d.Status > 0, cancellationToken);
    }

    public static Task<TSource?> FirstOrDefaultAsyncs<TSource>(this IQueryable<TSource> query, CancellationToken cancellationToken = default)
        where TSource : IStatus
    {
        return query.Where(d => d.Status > 0).FirstOrDefaultAsync(cancellationToken);
    }

    public static Task<TSource?> FirstOrDefaultAsyncs<TSource>(this IQueryable<TSource> query, Expression<Func<TSource, bool>> predicate, CancellationToken cancellationToken = default)
        where TSource : IStatus
    {
        return query.Where(predicate).FirstOrDefaultAsync(d => d.Status > 0, cancellationToken);
    }

    public static IQueryable<TSource> Wheres<TSource>(this IQueryable<TSource> query, Expression<Func<TSource, bool>> predicate)
        where TSource : IStatus

    {
        return query.Where(predicate).Where(d => d.Status > 0);
    }

}
