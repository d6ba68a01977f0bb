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
                if (model is ITenant classModel && classModel.TenantId == 0)
                    classModel.TenantId = user.GetTenantId();

                // Kiểm tra TenantId
                if (model is ITenant classValidate && classValidate.TenantId != user.GetTenantId() && !user.IsInRole("full"))
                    return Task.FromResult(new Response("Bạn không có quyền này"));
            }

            // Kiểm tra
            if (model is IEditRemove classBase)
            {
                // Cập nhật
                if (active == 1 && !classBase.IsEdit)
                    return Task.FromResult(new Response("Bạn không có quyền này"));

                // Xoá
                if (active == -2 && !classBase.IsRemove)
                    return Task.FromResult(new Response("Bạn không có quyền này"));
            }

            // Gán Code từ Name
            if (model is INameCode classCode && string.IsNullOrEmpty(classCode.Code))
                classCode.Code = classCode.Name?.GetCodeByName();

            // The tenant, rights and code steps run before the model's own Validate, so Validate
            // sees the filled TenantId and Code; active 1 means edit and -2 means delete.
            return Task.FromResult(model.Validate());
        }
    }
}
