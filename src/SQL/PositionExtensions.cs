using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL
{
    /// <summary>
    /// 位置 扩展
    /// </summary>
    public static class PositionExtensions
    {
        /// <summary>
        /// 获取 位置
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static int GetPosition<TSource>(this TSource source)
        {
            // Only a source implementing IPosition yields a position; anything else, including
            // null, gives 0. The cast to IPosition<long> throws when the source implements
            // IPosition but not the long form.
            return source is IPosition m ? ((IPosition<long>)m).Position : 0;
        }

        /// <summary>
        /// 设置 排序
        /// </summary>
        /// <param name="sources"></param>
        /// <param name="id"></param>
        /// <param name="isDown"></param>
        /// <returns></returns>
        public static List<NPosition<long>> SetPosition(this List<NPosition<long>> sources, long id, bool isDown = true)
        {
            return sources.SetPosition<long>(id, isDown);
        }

        /// <summary>
        /// 设置 排序
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="sources"></param>
        /// <param name="id"></param>
        /// <param name="isDown"></param>
        /// <returns></returns>
        public static List<NPosition<TKey>> SetPosition<TKey>(this List<NPosition<TKey>> sources, TKey id, bool isDown = true)
        {
            // An id not in the list falls back to a fresh item, so the shift below is measured
            // from that item's default position and compared against its default Id.
            var target = sources.FirstOrDefault(d => d.Id.Equals(id)) ?? new NPosition<TKey>();
            // Moving down pushes every other item at or after the target's position one step
            // later, so the target keeps its slot and a tie with it is broken in its favour;
            // moving up pulls items at or before it one step earlier.
            if (isDown) sources.Where(d => d.Position >= target.Position && !d.Id.Equals(target.Id)).ToList().ForEach(d => d.Position++);
            else sources.Where(d => d.Position <= target.Position && !d.Id.Equals(target.Id)).ToList().ForEach(d => d.Position--);
            // Renumbering restarts at 1 so gaps and negative values left by the shift collapse
            // into a dense sequence, e.g. positions 0, 2, 3 become 1, 2, 3.
            var position = 1;
            // The sort is stable, so items that still share a position keep their list order. The
            // caller gets a new list; the objects in it are the same ones held by the original
            // list.
            sources = sources.OrderBy(d => d.Position).ToList();
            sources.ForEach(d => d.Position = position++);
            return sources;
        }

        /// <summary>
        /// 获取 排序号
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="query"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static Task<int> GetNextPosition<TSource>(this IQueryable<TSource> query, CancellationToken token = default)
            where TSource : IPosition, IStatus
        {
            // Passes 1 explicitly so this call binds to the overload taking a start value rather
            // than to itself.
            return query.GetNextPosition(1, token);
        }

        /// <summary>
        /// 获取 排序号
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="query"></param>
        /// <param name="start"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static async Task<int> GetNextPosition<TSource>(this IQueryable<TSource> query, int start = 1, CancellationToken token = default)
            where TSource : IPosition, IStatus
        {
            // Only rows with a positive Status count, so inactive rows do not hold positions. The
            // nullable cast lets the maximum come back as null on an empty set instead of
            // throwing.
            var max = await query.Where(d => d.Status > 0).MaxAsync(d => (int?)((IPosition<long>)d).Position, token);
            // With no matching rows the numbering begins at start; otherwise it is one past the
            // highest position, e.g. max 7 gives 8.
            return max == null ? start : (max + 1) ?? 0;
        }

        /// <summary>
        /// 将 查询 <see cref="IQueryable{TSource}"/> 转换为 位置对象集合 <see cref="List{NPosition{TKey}}"/>。
        /// <para>这是立即执行的扩展方法。</para>
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="query"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static Task<List<NPosition<long>>> ToPositionLists<TSource>(this IQueryable<TSource> query, CancellationToken token = default)
            where TSource : class, IStatus
        {
            // Fixes the key type to long for callers that use the common key type.
            return query.ToPositionLists<TSource, long>(token);
        }

        /// <summary>
        /// 将 查询 <see cref="IQueryable{TSource}"/> 转换为 位置对象集合 <see cref="List{NPosition{TKey}}"/>。
        /// <para>这是立即执行的扩展方法。</para>
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static Task<List<NPosition<TKey>>> ToPositionLists<TSource, TKey>(this IQueryable<TSource> query, CancellationToken token = default)
            where TSource : class, IStatus
        {
            // Rows are read untracked, so changing the returned positions does not mark any entity
            // for saving.
            return query.AsNoTrackings().Select<TSource, NPosition<TKey>>().ToListAsync(token);
        }
    }
}
