using System.Security.Claims;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActives, IDisposable)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    public abstract class RepositoryActivesUrl<TSource, TRequest, TValidate, TContext> : RepositoryActivesUrl<TSource, TRequest, TValidate, TContext, long>
        where TSource : class, IUrl, ITracking<long>
        where TRequest : IRequestBase<long>
        where TValidate : class
        where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesUrl(TContext context) : base(context)
        {
        }
    }
}
