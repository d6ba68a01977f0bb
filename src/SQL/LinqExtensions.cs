/*
 * Builds Entity Framework Core queries from optional filters: each one returns the query unchanged
 * when its argument is non-positive, empty, false or default, so callers can chain them without
 * checks. Filters only build expression trees, and nothing runs against the database until
 * AnyAsync, CountAsync or ToListAsync is awaited. The paging method counts the whole filtered
 * query and then fetches one page of it. CheckBackup marks a loaded tracking entity as a backup
 * copy by moving its Id into SourceId and resetting Id.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MIROVIA.Core;

namespace MIROVIA.SQL
{
    /// <summary>
    /// 表达式 扩展类
    /// </summary>
    public static class LinqExtensions
    {
        #region ==查询条件==

        /// <summary>
        /// 按分类筛选 Where
        /// </summary>
        public static IQueryable<TSource> AsType<TSource>(this IQueryable<TSource> query, int type) where TSource : IType => type <= 0
            ? query
            : query.Where(d => d.Type == type);

        /// <summary>
        /// 按租户筛选 Where
        /// </summary>
        public static IQueryable<TSource> AsTenant<TSource>(this IQueryable<TSource> query, long tenantId) where TSource : ITenant => tenantId <= 0
            ? query
            : query.Where(d => d.TenantId == tenantId);

        /// <summary>
        /// 验证 Code 重复 Any
        /// </summary>
        public static async Task<bool> AnyCode<TSource, TKey>(this IQueryable<TSource> query, string code, TKey id, bool isAllowNull = true) where TSource : ICode, IId<TKey>
        {
            // When blanks are allowed, a null or empty code never conflicts; with isAllowNull
            // false, an empty code is still checked against stored rows.
            if (isAllowNull && string.IsNullOrEmpty(code))
            {
                return false;
            }
            else
            {
                // The row with the given id is excluded, so an entity being updated does not count
                // its own code as a duplicate.
                return await query.AnyAsync(d => d.Code == code && !d.Id.Equals(id));
            }
        }

        /// <summary>
        /// 随机排序 OrderRandom
        /// </summary>
        public static IQueryable<TSource> OrderRandom<TSource>(this IQueryable<TSource> query, bool isRandom) => !isRandom
            ? query
            : query.OrderBy(r => Guid.NewGuid());

        /// <summary>
        /// 选择读取 Include Include&lt;TEntity, TProperty&gt;
        /// <para>必须使用对象继承类重建的Query</para>
        /// </summary>
        public static IQueryable<TEntity> Include<TEntity, TProperty>(this IQueryable<TEntity> query, bool isInclude, Expression<Func<TEntity, TProperty>> navigationPropertyPath) where TEntity : class => !isInclude
            ? query
            : query.Include(navigationPropertyPath);

        /// <summary>
        /// 按IP筛选 Where
        /// </summary>
        public static IQueryable<TSource> Where<TSource, TKey>(this IQueryable<TSource> query, long userId, string browserId) where TSource : IIP, ITrackingBase => userId <= 0
            ? query.Where(d => d.BrowserId == browserId)
            : query.Where(d => d.UserCreated == userId || d.BrowserId == browserId);

        /// <summary>
        /// 筛选条件基类 Where
        /// </summary>
        public static IQueryable<TSource> Where<TSource, TKey>(this IQueryable<TSource> query, IRequestBase<TKey> request) where TSource : class, IId<TKey>
        {
            // The request-based filter always returns a no-tracking query, so entities read
            // through it are not tracked for saving.
            query = query.AsNoTracking();

            // A default id, such as 0 for long, means no single-id filter.
            if (!request.Id.Equals(default(TKey)))
            {
                query = query.Where(d => d.Id.Equals(request.Id));
            }

            // A null or empty Ids sequence adds no filter.
            if (request.Ids?.Any() == true)
            {
                // The de-duplicated sequence is written back to the request object, so the caller
                // sees the change too.
                request.Ids = request.Ids.Distinct();
                query = query.Where(d => request.Ids.Contains(d.Id));
            }

            // When both Id and Ids are set, the two conditions are combined with AND.
            return query;
        }

        /// <summary>
        /// 验证 Where
        /// </summary>
        public static IQueryable<TSource> Where<TSource>(this IQueryable<TSource> query, bool isValid, Expression<Func<TSource, bool>> predicate) => isValid
            ? query.Where(predicate)
            : query;

        /// <summary>
        /// 字符串验证 Where
        /// </summary>
        public static IQueryable<TSource> Where<TSource>(this IQueryable<TSource> query, string paramString, Expression<Func<TSource, bool>> predicate) => !string.IsNullOrEmpty(paramString)
            ? query.Where(predicate)
            : query;

        /// <summary>
        /// 双参数验证 Where
        /// </summary>
        public static IQueryable<TSource> Where<TSource, TKey>(this IQueryable<TSource> query, Expression<Func<TSource, TKey>> property, TKey value, ExpressionType opera = ExpressionType.Equal)
        {
            // A default value means "no filter", so 0, null or false can never be searched for
            // this way.
            if (!Equals(value, default(TKey)))
            {
                var constant = Expression.Constant(value, typeof(TKey));

                // Any operator other than the five listed, including NotEqual, builds a not-equal
                // comparison.
                var body = opera switch
                {
                    ExpressionType.Equal => Expression.Equal(property.Body, constant),

                    ExpressionType.GreaterThan => Expression.GreaterThan(property.Body, constant),

                    ExpressionType.GreaterThanOrEqual => Expression.GreaterThanOrEqual(property.Body, constant),

                    ExpressionType.LessThan => Expression.LessThan(property.Body, constant),

                    ExpressionType.LessThanOrEqual => Expression.LessThanOrEqual(property.Body, constant),

                    _ => Expression.NotEqual(property.Body, constant),
                };

                // Wraps the existing query expression in a Queryable.Where call and reuses the
                // selector's own parameter, so the property access in the body stays bound to the
                // lambda.
                var resultExp = Expression.Call(typeof(Queryable), nameof(Queryable.Where), new Type[] { query.ElementType }, query.Expression, Expression.Lambda<Func<TSource, bool>>(body, property.Parameters));
                return query.Provider.CreateQuery<TSource>(resultExp);
            }

            // A default value returns the query unchanged.
            return query;
        }
        #endregion

        #region ==查询结果返回类型==

        /// <summary>
        /// 分页列表异步 ToListAsync
        /// </summary>
        public static Task<PageList<TSource>> ToListAsync<TSource, TKey>(this IQueryable<TSource> query, IRequestBase<TKey> request, CancellationToken cancellationToken = default) => query.ToListAsync(request.Page, request.PageSize, cancellationToken);

        /// <summary>
        /// 分页列表异步 ToListAsync
        /// </summary>
        public static async Task<PageList<TSource>> ToListAsync<TSource>(this IQueryable<TSource> query, int pageCurrent, int pageSize, CancellationToken cancellationToken = default)
        {
            // Pages are 1-based, and a page of 0 or less returns null rather than an empty list.
            if (pageCurrent < 1) return null;
            // The count covers the whole filtered query, so it gives the total row count across
            // all pages.
            var count = await query.CountAsync(cancellationToken);
            // For example, page 3 with size 20 skips 40 rows and takes 20.
            var results = await query.Skip((pageCurrent - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return new PageList<TSource>(results, count, pageCurrent, pageSize);
        }

        #endregion

        #region ==逻辑删除==

        /// <summary>
        /// 备份删除
        /// <para>Id == &lt;see cref="TKey"/>.Default</para>
        /// <para>SourceId == &lt;see cref="TKey"/></para>
        /// <para>Status == -99</para>
        /// </summary>
        /// <returns>
        /// System.Boolean
        /// </returns>
        public static bool CheckBackup<TSource, TKey>(this TSource model, long userId, int minute = 15) where TSource : IId<TKey>
            where TKey : struct
        {
            // Math.Abs makes a minute of -15 and 15 both mean fifteen minutes ago.
            var time = DateTime.Now.AddMinutes(-Math.Abs(minute));
            // Url is cleared on any IUrl model, even when no backup is made.
            if (model is IUrl dUrl) dUrl.Url = null;
            // && binds before ||, so a backup is made when a nonzero user differs from the last
            // updater, or when the last update is older than the window; with userId 0 only the
            // age test applies, e.g. updated 20 minutes ago with minute 15 gives true.
            if (model is ITracking<TKey> dLogic && (userId != 0 && dLogic.UserUpdated != userId || dLogic.DateUpdated < time))
            {
                // SourceId has to read the Id before NewId resets it, so these steps must stay in
                // this order.
                dLogic.SourceId = dLogic.Id;
                // -99 is the backup status given in the summary above.
                dLogic.Status = -99;
                // Sets Id to default(TKey), giving the Id == default state described in the
                // summary.
                model.NewId<TSource, TKey>(default(TKey));
                return true;
            }

            return false;
        }
        #endregion
    }
}
