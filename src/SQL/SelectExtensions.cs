using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MIROVIA.SQL
{
    /// <summary>
    /// 查询映射 扩展
    /// </summary>
    /// <remarks>相当于投影视图</remarks>
    public static class SelectExtensions
    {
        /// <summary>
        /// 投影
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static IQueryable Select<TSource>(this IQueryable<TSource> source, string param)
        {
            // Names may be separated by spaces, semicolons or commas; empty pieces from repeated
            // separators are dropped. Matching is exact and case-sensitive.
            var resultProperties = param.Split(' ', ';', ',').Where(d => !string.IsNullOrEmpty(d));

            // Only writable properties can be assigned in the new object, so read-only ones are
            // never copied.
            var sourceProperties = typeof(TSource).GetProperties().Where(p => p.CanWrite);

            // The parameter uses the query's element type, which must expose every bound property
            // by name or building the expression throws.
            var s = Expression.Parameter(source.ElementType, "s");
            //设置赋值表达式
            var memberBindings = sourceProperties.Where(d => resultProperties.Any(e => e == d.Name)).Select(p => Expression.Bind(typeof(TSource).GetMember(p.Name)[0], Expression.Property(s, p.Name))).OfType<MemberBinding>();

            //设置创建并赋值表达式
            Expression body = Expression.MemberInit(Expression.New(typeof(TSource)), memberBindings);

            //设置选择列表达式
            var exp = Expression.Call(typeof(Queryable), nameof(Queryable.Select), new Type[] { source.ElementType, body.Type },
                source.Expression, Expression.Lambda(body, s));
            // The result is untyped because the projected type is TSource itself, holding only the
            // named fields; the rest keep their defaults.
            return source.Provider.CreateQuery(exp);
        }

        /// <summary>
        /// 投影
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        /// <remarks>字段名称相同的属性映射</remarks>
        public static IQueryable<TResult> Select<TSource, TResult>(this IQueryable<TSource> source)
        {
            // Writable result properties decide which members are set; source properties are
            // filtered the same way before names are compared.
            var resultProperties = typeof(TResult).GetProperties().Where(p => p.CanWrite);
            var sourceProperties = typeof(TSource).GetProperties().Where(p => p.CanWrite);

            // Names are matched by string only, so a property with the same name but an
            // incompatible type makes Expression.Bind throw when the query is built.
            var s = Expression.Parameter(source.ElementType, "s");
            //设置赋值表达式
            var memberBindings = resultProperties.Where(d => sourceProperties.Any(e => e.Name == d.Name))
                .Select(p => Expression.Bind(typeof(TResult).GetMember(p.Name)[0], Expression.Property(s, p.Name))).OfType<MemberBinding>();

            //设置创建并赋值表达式
            var body = Expression.MemberInit(Expression.New(typeof(TResult)), memberBindings);

            //设置选择列表达式
            var exp = Expression.Call(typeof(Queryable), nameof(Queryable.Select), new Type[] { source.ElementType, body.Type },
                source.Expression, Expression.Lambda(body, s));
            // Properties with no counterpart in the source stay at their default values in each
            // result.
            return source.Provider.CreateQuery<TResult>(exp);
        }

        /// <summary>
        /// 投影
        /// </summary>
        /// <typeparam name="TSource">源对象</typeparam>
        /// <typeparam name="TResult">映射到对象</typeparam>
        /// <param name="source"></param>
        /// <param name="maps">复杂的属性映射关系</param>
        /// <returns></returns>
        public static IQueryable<TResult> Select<TSource, TResult>(this IQueryable source, params (string, string)[] maps)
        {
            // The source type comes from TSource while the expression runs over the untyped
            // query's element type, so the two must share the referenced property names.
            var resultProperties = typeof(TResult).GetProperties().Where(p => p.CanWrite);
            var sourceProperties = typeof(TSource).GetProperties().Where(p => p.CanWrite);

            // maps holds pairs of source name and result name, for fields whose names differ
            // between the two types.
            var s = Expression.Parameter(source.ElementType, "s");
            //设置赋值表达式
            var memberBindings = resultProperties.Where(d => sourceProperties.Any(e => e.Name == d.Name) || maps?.Any(e => e.Item2 == d.Name && sourceProperties.Any(f => f.Name == e.Item1)) == true)
                .Select(d =>
                {
                    // The first member with the result property's name is taken as the binding
                    // target.
                    var p = typeof(TResult).GetMember(d.Name)[0];
                    // A mapped source name takes precedence over the matching field name; with
                    // several pairs for one result name, the first whose source name exists wins.
                    var name = maps?.Where(e => e.Item2 == d.Name && sourceProperties.Any(f => f.Name == e.Item1)).Select(d => d.Item1).FirstOrDefault() ?? d.Name;

                    // A mapping whose source name does not exist is passed over, here and above, so
                    // only real source properties are read here.
                    return Expression.Bind(p, Expression.Property(s, name));
                }).OfType<MemberBinding>();

            //设置创建并赋值表达式
            var body = Expression.MemberInit(Expression.New(typeof(TResult)), memberBindings);

            //设置选择列表达式
            var exp = Expression.Call(typeof(Queryable), nameof(Queryable.Select), new Type[] { source.ElementType, body.Type },
                source.Expression, Expression.Lambda(body, s));
            return source.Provider.CreateQuery<TResult>(exp);
        }
    }
}
