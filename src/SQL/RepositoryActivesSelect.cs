using System.Security.Claims;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActive, IDisposable)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    public abstract class RepositoryActivesSelect<TSource, TRequest, TValidate, TContext> : RepositoryActivesSelect<TSource, TRequest, TValidate, TContext, long>
        where TSource : class, ITracking<long>
        where TRequest : IRequestBase<long>
        where TValidate : class
        where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesSelect(TContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActives, IDisposable)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TKey"></typeparam>
    public abstract class RepositoryActivesSelect<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActives<TSource, TRequest, TValidate, TContext, TKey>
        where TSource : class, ITracking<TKey>
        where TRequest : IRequestBase<TKey>
        where TValidate : class
        where TContext : DbContext, INDbContext
        where TKey : struct
    {

        /// <summary>
        /// Khởi tạo Cơ sở dữ liệu
        /// <para>Và hướng dẫn tìm kiếm dữ liệu</para>
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesSelect(TContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Lấy danh sách Select
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<List<SelectOptionViewModel>> GetSelects(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A denied request gives an empty option list, not null.
            if (!response.IsSucceeded) return new List<SelectOptionViewModel>();
            // Options are paged with the request's Page and PageSize, so a dropdown shows one page
            // at a time.
            return await Query(request).ToSelectOptions(request);
        }

        /// <summary>
        /// Lấy một Select
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<SelectOptionViewModel> GetSelect(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A denied request gives null; when no row matches, the result comes from cloning a
            // null model.
            if (!response.IsSucceeded) return null;
            // Only the first row of the filtered query becomes the option.
            return await Query(request).ToSelectOption();
        }
    }
}
