using System.Security.Claims;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Mở rộng model
    /// </summary>
    public static class ModelSortExtentions
    {
        /// <summary>
        /// Kiểm tra dữ liệu cần sao
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <param name="minute"></param>
        /// <returns></returns>
        public static bool CheckBackup<TSource, TKey>(this TSource model, long userId, int minute = 15)
        where TSource : IId<TKey>
        where TKey : struct
        {
            // Math.Abs lets a negative minute count the same as a positive one: minute 15 or -15
            // both give a cutoff of now minus 15 minutes.
            DateTime dateTime = DateTime.Now.AddMinutes(-Math.Abs(minute));

            // Xoá url
            if (model is IUrl classUrl) classUrl.Url = null;

            // Kiểm tra
            if (model is ITracking<TKey> classChange && (!(userId == 0 || classChange.UserUpdated == userId) || classChange.DateUpdated < dateTime))
            {
                // Thay đổi model
                classChange.SourceId = classChange.Id;
                // A backup is needed when another user made the last change or the last change is
                // older than the cutoff; userId 0 counts as any user, so only the age check
                // applies.
                classChange.Status = -99;
                // The copy keeps the old Id in SourceId, gets status -99 and a default Id, so
                // saving it inserts a new row rather than overwriting the original.
                model.NewId<TSource, TKey>(default);
                // Url is cleared on every call, whether or not a backup is made.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Thêm các mục trong list
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="seq"></param>
        /// <param name="action"></param>
        public static void ForEach<TSource>(this ICollection<TSource> seq, Action<TSource> action)
        {
            // Runs the action on each item in order; an empty collection does nothing.
            foreach (var item in seq) action(item);
        }
        /// <summary>
        /// Cập nhật danh sách mới và danh sách cũ, nếu dữ liệu cũ, dữ liệu mới không chứa thì sẽ xoá đi
        /// Modelà các matcj thay đổi
        /// </summary>
        /// <typeparam name="TContext">Table</typeparam>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="context"></param>
        /// <param name="modelsChange"></param>
        /// <param name="modelsTracking"></param>
        /// <returns></returns>
        public static Task Updates<TContext, TSource>(this TContext context, ICollection<TSource> modelsChange, ICollection<TSource> modelsTracking)
            where TContext : DbContext where TSource : class, ITracking<long> => Updates<TContext, TSource, long>(context, modelsChange, modelsTracking);

        /// <summary>
        /// Cập nhật danh sách mới và danh sách cũ, nếu dữ liệu cũ, dữ liệu mới không chứa thì sẽ xoá đi
        /// Modelà các matcj thay đổi
        /// </summary>
        /// <typeparam name="TContext">Table</typeparam>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="context"></param>
        /// <param name="modelsChange"></param>
        /// <param name="modelsTracking"></param>
        /// <returns></returns>
        public static Task Updates<TContext, TSource, TKey>(this TContext context, ICollection<TSource> modelsChange, ICollection<TSource> modelsTracking)
            where TContext : DbContext
            where TSource : class, ITracking<TKey>
            where TKey : struct =>
            Updates<TContext, TSource, TKey>(context, modelsChange.ToList(), modelsTracking.ToList());

        /// <summary>
        /// Cập nhật danh sách mới và danh sách cũ, nếu dữ liệu cũ, dữ liệu mới không chứa thì sẽ xoá đi
        /// Modelà các matcj thay đổi
        /// </summary>
        /// <typeparam name="TContext">Table</typeparam>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="context"></param>
        /// <param name="modelsChange"></param>
        /// <param name="modelsTracking"></param>
        /// <returns></returns>
        public static Task Updates<TContext, TSource>(this TContext context, List<TSource> modelsChange, List<TSource> modelsTracking)
            where TContext : DbContext where TSource : class, ITracking<long> =>
            Updates<TContext, TSource, long>(context, modelsChange, modelsTracking);

        /// <summary>
        /// Cập nhật danh sách mới và danh sách cũ, nếu dữ liệu cũ, dữ liệu mới không chứa thì sẽ xoá đi
        /// Modelà các matcj thay đổi
        /// </summary>
        /// <typeparam name="TContext">Table</typeparam>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="context"></param>
        /// <param name="modelsChange"></param>
        /// <param name="modelsTracking"></param>
        /// <returns></returns>
        public static async Task Updates<TContext, TSource, TKey>(this TContext context, List<TSource> modelsChange, List<TSource> modelsTracking)
            where TContext : DbContext
            where TSource : class, ITracking<TKey>
            where TKey : struct
        {
            // Xoá nếu không giống
            foreach (TSource item in modelsTracking)
            {
                // Every tracked row is marked Modified, so it is written back even when nothing in
                // it changed.
                context.Entry(item).State = EntityState.Modified;

                // Matching is by Id; a tracked row with no match in the new list is soft-deleted
                // with status -2 rather than removed.
                if (modelsChange.Any(d => d.Id.Equals(item.Id)))
                    modelsChange.FirstOrDefault(d => d.Id.Equals(item.Id)).CopyTo(item);
                else item.Status = -2;
            }

            // Thêm các mục khác
            await context.Set<TSource>().AddRangeAsync(modelsChange.Where(d => !modelsTracking.Select(d => d.Id).Contains(d.Id)));

            // Lưu thay đổi
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Tạo select option
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="query"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static Task<SelectOptionViewModel> ToSelectOption<TSource>(this IQueryable<TSource> query, CancellationToken cancellationToken = default)
            => query.ToSelectOption<TSource, long>(cancellationToken);

        /// <summary>
        /// Tạo select option
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<SelectOptionViewModel> ToSelectOption<TSource, TKey>(this IQueryable<TSource> query, CancellationToken cancellationToken = default)
        {
            // With no matching row, model is null and the result depends on how CloneModel treats
            // null.
            TSource model = await query.FirstOrDefaultAsync(cancellationToken);
            return model.CloneModel<TSource, SelectOptionViewModel>();
        }

        /// <summary>
        /// Tạo select options
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="query"></param>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<SelectOptionViewModel>> ToSelectOptions<TSource, TKey>(this IQueryable<TSource> query, IRequestBase<TKey> request, CancellationToken cancellationToken = default)
        {
            // Page is 1-based: page 3 with size 20 skips 40 rows and takes rows 41 to 60; page 0
            // or less gives a negative skip.
            List<TSource> models = await query.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToListAsync(cancellationToken);
            return models.Select(d => d.CloneModel<TSource, SelectOptionViewModel>()).ToList();
        }

        /// <summary>
        /// Phân trang
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static Task<PageList<TSource>> ToListAsync<TSource, TKey>(this IQueryable<TSource> source, IRequestBase<TKey> request, CancellationToken cancellationToken = default)
            => source.ToListAsync(request.Page, request.PageSize, cancellationToken);

        /// <summary>
        /// Phân trang
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="pageCurrent"></param>
        /// <param name="pageSize"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<PageList<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source, int pageCurrent, int pageSize, CancellationToken cancellationToken = default)
        {
            // Không đúng số trang
            if (pageCurrent < 1) return null;

            // Tải số lượng
            var count = await source.CountAsync(cancellationToken);

            // Phân trang
            List<TSource> results = await source.Skip((pageCurrent - 1) * pageSize).Take(pageSize)
                .ToListAsync(cancellationToken);

            // Trả lại kết quả
            return new PageList<TSource>(results, count, pageCurrent, pageSize);
        }
    }
}
