using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using MIROVIA.Core;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Mẫu Repository cho bảng có quản lý Actived và Url
    /// </summary>
    /// <typeparam name="TSource">Nguồn dữ liệu đầu</typeparam>
    /// <typeparam name="TValidate">Mô hình validate</typeparam>
    /// <typeparam name="TContext">Ngữ cảnh kết nối CSDL</typeparam>
    /// <typeparam name="TKey">Kiểu dữ liệu của phím</typeparam>
    public abstract class RepositoryActiveUrl<TSource, TValidate, TContext, TKey> : RepositoryActive<TSource, TValidate, TContext, TKey>
        where TSource : class, IUrl, ITracking<TKey>
        where TValidate : class
        where TContext : DbContext, INDbContext
        where TKey : struct
    {
        private readonly TContext context;
        
        public RepositoryActiveUrl(TContext context) : base(context)
        {
            this.context = context;
        }

        /// <summary>
        /// Lấy dữ liệu theo Url
        /// </summary>
        /// <param name="url">Url cần tìm</param>
        /// <returns>Dữ liệu tìm thấy theo Url hiện tại hoặc Url cũ</returns>
        public async Task<TSource> GetByUrl(string url)
        {
            // The current address is checked first, so it wins over a matching former address.
            var model = await context.Set<TSource>().AsNoTracking().FirstOrDefaultAsync(d => d.Url == url);
            if (model is not null) return model;
            var modelUrl = await context.Set<CM_Url>().AsNoTracking().FirstOrDefaultAsync(d => d.Url == url);
            // This fallback returns a tracked entity, unlike the no-tracking lookups above. It
            // returns null if the former-address row points to a record that no longer exists. The
            // stored key is text, so it is converted back to TKey before the lookup.
            return modelUrl is not null ? await context.Set<TSource>().FindAsync(System.ComponentModel.TypeDescriptor.GetConverter(typeof(TKey)).ConvertFromInvariantString(modelUrl.ParentId)) : null;
        }

        /// <summary>
        /// Thêm Url trước khi insert dữ liệu vào SQL
        /// - Nếu Url nguồn trùng thì tự động đổi Url (random) theo SQL
        /// </summary>
        /// <param name="model">Mô hình nguồn cần thêm</param>
        protected async override Task Insert(TSource model)
        {
            // The record has no id yet, so every existing record counts as taking the address.
            model.Url = await ChangeUrl(model.Url);
            await base.Insert(model);
        }

        /// <summary>
        /// Thêm Url vào bảng Url nếu chưa tồn tại
        /// </summary>
        /// <param name="url">Url cần thêm</param>
        /// <param name="id">Id của dữ liệu gốc</param>
        /// <param name="userId">Tài khoản thực hiện</param>
        public async override Task InsertUrl(string url, string id, long userId)
        {
            // An address already in the lookup table is never added twice. The new row is only
            // added to the context here, and nothing is saved.
            if (!await context.Set<CM_Url>().AnyAsync(d => d.Url == url))
            {
                CM_Url url1 = new CM_Url { Url = url, ParentId = id };
                url1.Tracking(userId);
                await context.Set<CM_Url>().AddAsync(url1);
            }
        }

        /// <summary>
        /// Cập nhật dữ liệu
        /// - Nếu Url mới khác Url cũ=> thực hiện insert Url cũ vào bảng Url, đồng thời cập nhật, sau đó tiếp tục cập nhật dữ liệu như bình thường
        /// </summary>
        /// <param name="model">Mô hình mới</param>
        /// <param name="modelOld">Mô hình cũ</param>
        /// <param name="userId">Tài khoản thực hiện</param>
        public override async Task Update(TSource model, TSource modelOld, long userId)
        {
            // The base update runs before the address is normalised and the old one is recorded,
            // both on the same model.
            await base.Update(model, modelOld, userId);
            if (model.Url != modelOld.Url)
            {
                string newUrl = await ChangeUrl(model.Url, modelOld.Id.ToString());
                // If the normalised or altered address is the old address again, nothing changes
                // and no former-address row is written.
                if (newUrl != modelOld.Url)
                {
                    model.Url = newUrl;
                    await InsertUrl(modelOld.Url, model.Id.ToString(), userId);
                }
            }
        }

        /// <summary>
        /// Thay đổi Url nếu trùng thông qua cách Random
        /// </summary>
        /// <param name="url">Url cần kiểm tra</param>
        /// <param name="id">Id của dữ liệu được bỏ qua khi kiểm tra trùng</param>
        /// <returns>Url không trùng</returns>
        protected async override Task<string> ChangeUrl(string url, string id = null)
        {
            // A null or empty address gives null and skips the uniqueness check.
            if (string.IsNullOrEmpty(url)) return null;
            url = url.ToUrl(96);
            // A null id counts every record as taken, which is the insert case. Otherwise the
            // record's own row is skipped by comparing ids as strings. The loop keeps altering the
            // address until no other record uses it, with no retry limit.
            while (await context.Set<TSource>().AnyAsync(d => d.Url == url && d.Id.ToString() != id))
            {
                url = url.ChangeUrl();
            }
            return url;
        }
    }
}
