/*
 * Syncs a stored set of entities with a new one. It updates the rows that match by Id and
 * soft-deletes the rest by setting Status to -2. Changes whose Id is not stored are inserted, and
 * all of this is saved in one SaveChangesAsync call. The overloads only fix the key to long or
 * turn collections into lists before reaching the List-based worker.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL
{
    /// <summary>
    /// 批量更新
    /// </summary>
    public static class UpdateExtentions
    {
        /// <summary>
        /// 批量更新
        /// </summary>
        public static Task Updates<TContext, TSource>(this TContext context, ICollection<TSource> modelsChange, ICollection<TSource> modelsTracking, CancellationToken cancellationToken = default)
            where TContext : DbContext
            where TSource : class, ITracking<long>
        {
            return context.Updates<TContext, TSource, long>(modelsChange, modelsTracking, cancellationToken);
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        public static Task Updates<TContext, TSource, TKey>(this TContext context, ICollection<TSource> modelsChange, ICollection<TSource> modelsTracking, CancellationToken cancellationToken = default)
            where TContext : DbContext
            where TSource : class, ITracking<TKey>
            where TKey : struct
        {
            // ToList copies both collections, so the worker enumerates lists rather than the
            // caller's collections.
            return context.Updates<TContext, TSource, TKey>(modelsChange.ToList(), modelsTracking.ToList(), cancellationToken);
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        public static Task Updates<TContext, TSource>(this TContext context, List<TSource> modelsChange, List<TSource> modelsTracking, CancellationToken cancellationToken = default)
            where TContext : DbContext
            where TSource : class, ITracking<long>
        {
            return context.Updates<TContext, TSource, long>(modelsChange, modelsTracking, cancellationToken);
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        public static async Task Updates<TContext, TSource, TKey>(this TContext context, List<TSource> modelsChange, List<TSource> modelsTracking, CancellationToken cancellationToken = default)
            where TContext : DbContext
            where TSource : class, ITracking<TKey>
            where TKey : struct
        {
            foreach (var item in modelsTracking)
            {
                // Marking each entity Modified has every column written, whether or not it
                // changed.
                context.Entry(item).State = EntityState.Modified; //状态
                // With tracked ids {1,2} and changed ids {2,3}: id 2 is passed to CloneModel with
                // its change, id 1 gets Status -2, and id 3 is inserted below.
                if (modelsChange.Any(x => x.Id.Equals(item.Id)))
                    //注入新数据
                    modelsChange.FirstOrDefault(x => x.Id.Equals(item.Id)).CloneModel(item);
                else
                    item.Status = -2;   //不存在，则删除 
            }

            /*  INSERT  */
            await context.Set<TSource>().AddRangeAsync(modelsChange.Where(d => !modelsTracking.Select(e => e.Id).Contains(d.Id)), cancellationToken);

            /*  保存  */
            await context.SaveChangesAsync(cancellationToken);
        }

    }
}
