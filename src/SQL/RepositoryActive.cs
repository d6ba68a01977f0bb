using System.Security.Claims;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Khởi tạo Cơ sở dữ liệu (Repository, IDisposable)
    /// </summary>
    /// <typeparam name="TSource">Bảng cần thay đổi</typeparam>
    /// <typeparam name="TValidate">Dữ liệu cần thay đổi</typeparam>
    /// <typeparam name="TContext">DbContext</typeparam>
    public abstract class RepositoryActive<TSource, TValidate, TContext> : RepositoryActive<TSource, TValidate, TContext, long>
        where TSource : class, ITracking<long>
        where TValidate : class
        where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActive(TContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// Khởi tạo Cơ sở dữ liệu (Repository, IDisposable)
    /// </summary>
    /// <typeparam name="TSource">Bảng cần thay đổi</typeparam>
    /// <typeparam name="TValidate">Dữ liệu cần thay đổi</typeparam>
    /// <typeparam name="TContext">DbContext</typeparam>
    /// <typeparam name="TKey">Kiểu Id</typeparam>
    public abstract class RepositoryActive<TSource, TValidate, TContext, TKey> : Repository<TSource, TValidate, TContext, TKey>
        where TSource : class, ITracking<TKey>
        where TValidate : class
        where TKey : struct
        where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Cơ sở dữ liệu tương tác (Cập nhật hoặc đọc)
        /// </summary>
        private readonly TContext context;

        /// <summary>
        /// Khởi tạo Cơ sở dữ liệu
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActive(TContext context) : base(context)
        {
            // The context is kept in this class as well so its own members can reach it without
            // going through the base.
            this.context = context;
        }

        /// <summary>
        /// Thêm phủ quyết
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Inserts(TSource model, long userId, bool isActive) => InsertsBase(model, isActive, userId, null);

        /// <summary>
        /// Thêm phủ quyết
        /// </summary>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Inserts(TSource model, ClaimsPrincipal user, bool isActive) => InsertsBase(model, isActive, user.GetUserId(), user);

        /// <summary>
        /// Thêm phủ quyết
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Inserts<TResult>(TResult model, long userId, bool isActive) where TResult : IId<TKey> => InsertsBases(model, isActive, userId, null);

        /// <summary>
        /// Thêm phủ quyết
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Inserts<TResult>(TResult model, ClaimsPrincipal user, bool isActive) where TResult : IId<TKey> => InsertsBases(model, isActive, user.GetUserId(), user);

        /// <summary>
        /// Sửa phủ quyết
        /// </summary>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Updates(TSource model, ClaimsPrincipal user, bool isActive = true) => UpdatesBase(model, isActive, user.GetUserId(), user);

        /// <summary>
        /// Sửa phủ quyết
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Updates(TSource model, long userId, bool isActive = true) => UpdatesBase(model, isActive, userId, null);

        /// <summary>
        /// Sửa phủ quyết
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Updates<TResult>(TResult model, ClaimsPrincipal user, bool isActive = true) where TResult : IId<TKey> => UpdatesBases(model, isActive, user.GetUserId(), user);

        /// <summary>
        /// Sửa phủ quyết
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public Task<Response> Updates<TResult>(TResult model, long userId, bool isActive = true) where TResult : IId<TKey> => UpdatesBases(model, isActive, userId, null);

        /// <summary>
        /// Huỷ phủ quyết
        /// </summary>
        /// <param name="id"></param>
        /// <param name="user"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public async Task<Response> Deletes(TKey id, ClaimsPrincipal user, bool isActive = true)
        {
            // The record is loaded before deleting so DeletesBase can check rights and make a
            // backup from the stored values; a missing id gives a null model.
            TSource model = await GetById(id, true);
            return await DeletesBase(model, isActive, user.GetUserId(), user);
        }

        /// <summary>
        /// Huỷ phủ quyết
        /// </summary>
        /// <param name="id"></param>
        /// <param name="userId"></param>
        /// <param name="isActive"></param>
        /// <returns></returns>
        public async Task<Response> Deletes(TKey id, long userId, bool isActive = true)
        {
            // Same as the overload taking a user, but without a ClaimsPrincipal, so no tenant
            // check is run.
            TSource model = await GetById(id, true);
            return await DeletesBase(model, isActive, userId, null);
        }
    }
}
