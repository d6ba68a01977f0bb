/*
 * Copies model data between objects. The two-argument CloneModel assigns each source property to
 * the target property with the same name. CopyFrom routes into it, and so does the one-argument
 * CloneModel<TSource, TResult>, after creating a TResult through its parameterless constructor.
 * The single-type CloneModel works differently: it builds a separate object graph by
 * round-tripping through JSON.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;

namespace MIROVIA.SQL
{
    /// <summary>
    /// 对象复制拓展
    /// </summary>
    public static class ObjectCopierExtensions
    {
        /// <summary>
        /// 克隆模型
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="source"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static TResult CloneModel<TSource, TResult>(this TSource source, TResult result)
            where TResult : class
        {
            // Indexes the target's properties by name, so each source property needs only one
            // lookup.
            Dictionary<string, PropertyDescriptor> resultProperties = new();
            // Properties come from the compile-time TResult, not the runtime type of result.
            // Members declared only on a derived runtime type are therefore never filled.
            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(typeof(TResult)))
                resultProperties.Add(prop.Name, prop);

            // Source properties likewise come from TSource, and any source property with no
            // same-named target property is skipped without error.
            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(typeof(TSource)))
            {
                // Matching is by name only. If the types differ, for example an int Id copied into
                // a string Id, the reflected SetValue throws.
                if (resultProperties.ContainsKey(prop.Name))
                    resultProperties[prop.Name].SetValue(result, prop.GetValue(source));
            }

            // Returns the same instance that was passed in, updated in place. The copy is shallow:
            // reference-typed values are shared with the source, not duplicated.
            return result;
        }

        /// <summary>
        /// 表模型复制，复制源模型中拥有的属性值，不会重新分配新的内存地址
        /// </summary>
        /// <typeparam name="TResult">从备份表中克隆（备份表有多余字段会被忽略)</typeparam>
        /// <typeparam name="TSource">克隆自表</typeparam>
        /// <param name="result"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TResult CopyFrom<TResult, TSource>(this TResult result, TSource source)
            where TResult : class => source.CloneModel(result);

        /// <summary>
        /// 克隆模型
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TResult CloneModel<TSource, TResult>(this TSource source)
            where TResult : class => source.CloneModel(System.Activator.CreateInstance<TResult>());

        /// <summary>
        /// 克隆新对象
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TSource CloneModel<TSource>(this TSource source)
        {
            // IgnoreCycles writes a repeated reference as null. A cyclic graph therefore
            // serializes without throwing, but the clone comes back with that link set to null.
            var options = new JsonSerializerOptions
            {
                ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
            };
            var json = JsonSerializer.Serialize(source, options);
            // Only members that System.Text.Json handles, which by default are public properties,
            // survive the round trip. A null source serializes to "null" and returns default.
            return JsonSerializer.Deserialize<TSource>(json, options);
        }
    }
}
