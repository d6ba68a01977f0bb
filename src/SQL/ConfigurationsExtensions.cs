/*
 * Entity Framework Core setup helpers. HasConversions stores a class-typed property as a JSON
 * string column, serializing on write and deserializing on read, with reference cycles ignored
 * both ways. A stored null comes back as a fresh TSource instance. AddSQLServer registers the
 * context type for injection by asking a previously registered context factory for a new instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace MIROVIA.SQL
{
    /// <summary>
    /// 配置拓展
    /// </summary>
    public static class ConfigurationsExtensions
    {
        /// <summary>
        /// 添加SQLServer类型转换
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="propertyBuilder"></param>
        public static PropertyBuilder<TSource> HasConversions<TSource>(this PropertyBuilder<TSource> propertyBuilder) where TSource : class, new()
        {
            //值转换器数据库
            return propertyBuilder.HasConversion(
                new ValueConverter<TSource, string>(
                    v => JsonSerializer.Serialize(v, new JsonSerializerOptions()
                    {
                        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
                    }),
                    v => JsonSerializer.Deserialize<TSource>(v, new JsonSerializerOptions()
                    {
                        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
                    }) ?? new TSource()
                )
            );
        }

        /// <summary>
        /// 注入SQLServer
        /// </summary>
        /// <param name="services"></param>
        public static void AddSQLServer<TContext>(this IServiceCollection services) where TContext : DbContext, INDbContext
        {
            // Each resolution builds a new context through IDbContextFactory<TContext>. That
            // factory must already be registered, because GetRequiredService throws otherwise. The
            // transient lifetime gives every consumer its own separate context.
            services.AddTransient(p => p.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContext());
        }
    }
}
