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
    /// 查询选项 扩展
    /// </summary>
    public static class SelectOptionExtensions
    {
        /// <summary>
        /// 将 查询 <see cref="IQueryable{TSource}"/> 转换为 选择 <see cref="SelectOptionViewModel{TKey}"/>。
        /// <para>这是立即执行的扩展方法。</para>
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<SelectOptionViewModel<TKey>> ToSelectOption<TSource, TKey>(this IQueryable<TSource> query, CancellationToken cancellationToken = default)
        {
            // Projects only the option fields so the query reads them alone; an empty query yields
            // null rather than throwing.
            var model = await query.Select<TSource, SelectOptionModelBase<TKey>>().FirstOrDefaultAsync(cancellationToken);
            // Null is passed through when no row matched.
            return model?.ToSelectOptionModel();
        }

        /// <summary>
        /// 将 查询 <see cref="IQueryable{TSource}"/> 转换为 选择 <see cref="SelectOptionViewModel{TKey}"/>。
        /// <para>这是立即执行的扩展方法。</para>
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="RKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<SelectOptionViewModel<RKey>> ToSelectOption<TSource, TKey, RKey>(this IQueryable<TSource> query, CancellationToken cancellationToken = default)
        {
            // The key is read in its stored type and converted only after loading, so the
            // conversion never has to run in the database.
            var model = await query.Select<TSource, SelectOptionModelBase<TKey>>().FirstOrDefaultAsync(cancellationToken);
            return model?.ToSelectOptionModel<TKey, RKey>();
        }

        /// <summary>
        /// 将 查询 <see cref="IQueryable{TSource}"/> 转换为 选择 <see cref="SelectOptionViewModel{TKey}"/>。
        /// <para>这是立即执行的扩展方法。</para>
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="RKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task<List<SelectOptionViewModel<RKey>>> ToSelectOptions<TSource, TKey, RKey>(this IQueryable<TSource> query, IRequestBase<TKey> request, CancellationToken cancellationToken = default)
        {
            // Page is 1-based, so page 3 with size 20 skips 40 rows and takes the next 20. A page
            // of 0 or less gives a negative skip.
            var models = await query.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).Select<TSource, SelectOptionModelBase<TKey>>().ToListAsync(cancellationToken);
            return models?.Select(d => d.ToSelectOptionModel<TKey, RKey>()).ToList();
        }

        /// <summary>
        /// 将 查询 <see cref="IQueryable{TSource}"/> 转换为 选择 <see cref="SelectOptionViewModel{TKey}"/>。
        /// <para>这是立即执行的扩展方法。</para>
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task<List<SelectOptionViewModel<TKey>>> ToSelectOptions<TSource, TKey>(this IQueryable<TSource> query, IRequestBase<TKey> request,  CancellationToken cancellationToken = default)
        {
            // Without an ordering on the incoming query, which rows fall on a page is left to the
            // database.
            var models = await query.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).Select<TSource, SelectOptionModelBase<TKey>>().ToListAsync(cancellationToken);
            return models?.Select(d => d.ToSelectOptionModel<TKey>()).ToList();
        }

        /// <summary>
        /// 将 模型 转换为 视图模型
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static SelectOptionViewModel<TKey> ToSelectOptionModel<TKey>(this SelectOptionModelBase<TKey> source)
        {
            // Copies the option fields one to one; only Image passes through Get before being
            // returned.
            return new SelectOptionViewModel<TKey>
            {
                Id = source.Id,
                Name = source.Name,
                Code = source.Code,
                Description = source.Description,
                Skin = source.Skin,
                Image = source.Image.Get()
            };
        }

        /// <summary>
        /// 将 模型 转换为 视图模型
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="RKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static SelectOptionViewModel<RKey> ToSelectOptionModel<TKey, RKey>(this SelectOptionModelBase<TKey> source)
        {
            return new SelectOptionViewModel<RKey>
            {
                Id = source.Id.ChangeType<RKey>(),
                Name = source.Name,
                Code = source.Code,
                Description = source.Description,
                Skin = source.Skin,
                Image = source.Image.Get()
            };
        }

        /// <summary>
        /// 泛型转换，处理可空类型转换
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TResult ChangeType<TResult>(this object source)
        {
            var type = typeof(TResult);
            // Convert.ChangeType does not accept a nullable target type, so the underlying type is
            // used instead.
            if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                // A null source becomes a null result only for a nullable target; for other
                // targets it goes on to Convert.ChangeType.
                if (source == null) return default;
                else
                {
                    type = Nullable.GetUnderlyingType(type);
                }
            }
            // The source must implement IConvertible unless it already has the target type;
            // otherwise the conversion throws.
            return (TResult)Convert.ChangeType(source, type);
        }
    }

}
