using System.Security.Claims;

namespace MIROVIA.Core
{
    /// <summary>
    /// Khởi tạo Cơ sở dữ liệu (RepositoryQueue, IDisposable)
    /// </summary>
    /// <typeparam name="TSource">Bảng cần thay đổi</typeparam>
    /// <typeparam name="TValidate">Dữ liệu cần thay đổi</typeparam>
    /// <typeparam name="TKey">Kiểu Id</typeparam>
    public abstract class RepositoryBase<TSource, TValidate, TKey> : RepositoryQueue
        where TSource : class, IId<TKey>
        where TKey : struct
    {
        /// <summary>
        /// Kiểm tra TenantId, Active, Code
        /// </summary>
        /// <param name="model"></param>
        /// <param name="active"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual Task<Response> ValidateModel(TValidate model, int active, ClaimsPrincipal user = null)
        {
            // A null model is reported as a failed Response instead of throwing.
            if (model == null) return Task.FromResult(new Response("File không tồn tại"));

            //Kiểm tra Dữ liệu thao tác
            if (user != null)
            {
                // Gán TenantId
                if (model is ITenant tenant && tenant.TenantId == 0)
                    tenant.TenantId = user.GetTenantId();

                // Kiểm tra TenantId
                if (model is ITenant otherTenant && otherTenant.TenantId != user.GetTenantId() && !user.IsInRole("full"))
                    return Task.FromResult(new Response("Bạn không có quyền này"));
            }

            // Kiểm tra
            if (model is IEditRemove editRemove)
            {
                // Cập nhật
                if (active == (int)Active_Enum.Edit && !editRemove.IsEdit)
                    return Task.FromResult(new Response("Bạn không có quyền này"));

                // Xoá
                if (active == (int)Active_Enum.Remove && !editRemove.IsRemove)
                    return Task.FromResult(new Response("Bạn không có quyền này"));
            }

            // Gán Code từ Name
            if (model is INameCode nameCode && string.IsNullOrEmpty(nameCode.Code))
                nameCode.Code = nameCode.Name?.GetCodeByName();

            // The tenant, rights and code steps run before the model's own Validate, so Validate
            // sees the filled TenantId and Code; active 1 means edit and -2 means delete.
            return Task.FromResult(model.Validate());
        }
    }
}
