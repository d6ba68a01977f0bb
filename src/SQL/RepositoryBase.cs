/*
 * Adds URL rows, activity records and pre-save checks for tenant-owned models on top of the core
 * repository. The Insert methods only queue entities in the shared context. The Save variants then
 * call SaveChangesAsync, and the Thread variants do both through StartThread. ValidateModel and
 * CheckRequest fill the tenant id from the user before comparing tenants, so that order decides
 * which tenant a model is judged against.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL
{
    public abstract class RepositoryBase<TSource, TValidate, TContext, TKey> : RepositoryCore<TSource, TContext, TKey>
        where TSource : class, IId<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
    {
        /// <summary>
        /// This is the same context the core class holds, kept here because the core field is
        /// private; both use one change tracker.
        /// </summary>
        private readonly TContext context;
        public RepositoryBase(TContext context) : base(context)
        {
            this.context = context;
        }

        protected async Task InsertUrlSave(string url, TKey id, CancellationToken token = default)
        {
            await InsertUrl(url, id, token);
            await SaveChangesAsync(token);
        }
        protected async Task InsertUrl(string url, TKey id, CancellationToken token = default)
        {
            // The row is added only when no stored row has this Url; AnyAsync queries the
            // database, so unsaved pending adds are not counted.
            if (!await context.Set<CM_Url>().AnyAsync(d => d.Url == url, token))
            {
                // ParentId is a string, so the key is stored through ToString; an id of 42 becomes
                // "42".
                CM_Url modelUrl = new CM_Url { Url = url, ParentId = id.ToString() };
                await context.Set<CM_Url>().AddAsync(modelUrl, token);
            }
        }

        protected virtual Task<string> ChangeUrl(string url, TKey id = default, CancellationToken token = default) => Task.FromResult(string.Empty);

        public virtual async Task InsertActive(CM_Active active, ClaimsPrincipal user = null, CancellationToken token = default)
        {
            // The record is stamped with the id taken from the user and then queued; nothing is
            // written until a save.
            active.Tracking(user.GetUserId());
            await context.Set<CM_Active>().AddAsync(active, token);
        }
        public async Task InsertActiveSave(CM_Active active, ClaimsPrincipal user = null, CancellationToken token = default)
        {
            await InsertActive(active, user, token);
            await SaveChangesAsync(token);
        }
        /// <summary>
        /// A change is recorded only when one happened: the record uses code 1, its Details come
        /// from comparing the model with its clone, and an empty comparison adds nothing.
        /// </summary>
        protected virtual async Task InsertActives<TResult>(TResult getModel, TResult cloneModel, ClaimsPrincipal user = null, CancellationToken token = default)
            where TResult : IId<TKey>
        {
            CM_Active activeModel = getModel.CreateActiveModel<TResult, TKey>(1);
            activeModel.Details = getModel.Compare(cloneModel);
            if (activeModel.Details.Count > 0) await InsertActive(activeModel, user, token);
        }
        /// <summary>
        /// This returns at once, and the compare, insert and save run later on another thread.
        /// StartThread swallows any error, so the caller does not learn whether the record was
        /// written.
        /// </summary>
        protected void InsertActivesSaveThread<TResult>(TResult getModel, TResult cloneModel, ClaimsPrincipal user = null, CancellationToken token = default)
            where TResult : IId<TKey>
        {
            StartThread(async () =>
            {
                await InsertActives(getModel, cloneModel, user, token);
                await SaveChangesAsync(token);
            });
        }
        public Task InsertActives<TResult>(TResult model, int active, string content = null, ClaimsPrincipal user = null, CancellationToken token = default) where TResult : IId<TKey>
        {
            CM_Active activeModel = model.CreateActiveModel<TResult, TKey>(active, content);
            return InsertActive(activeModel, user, token);
        }
        public void InsertActivesSaveThread<TResult>(TResult model, int active, string content = null, ClaimsPrincipal user = null, CancellationToken token = default) where TResult : IId<TKey>
        {
            StartThread(async () =>
            {
                await InsertActives(model, active, content, user, token);
                await SaveChangesAsync(token);
            });
        }

        /// <summary>
        /// This base hook only sets the tenant id, passing whether active is 2, and always
        /// succeeds.
        /// </summary>
        protected virtual Task<Response> FillModel(TSource model, int active, ClaimsPrincipal user = null, CancellationToken token = default)
        {
            model.SetTenantId(user, active == 2);
            return Task.FromResult(new Response());
        }
        protected virtual Task<Response> ValidateModel(TValidate model, int active, ClaimsPrincipal user = null, CancellationToken token = default)
        {
            // The checks stop at the first failure: missing model, then tenant, then edit or
            // remove rights, and only then the model's own Validate.
            if (model == null) return Task.FromResult(new Response("File không tồn tại"));
            // The tenant id is set before IsOtherTenant runs, so the comparison sees the value
            // filled in here.
            model.SetTenantId(user, active == 2);
            if (IsOtherTenant(model, user)) return Task.FromResult(new Response("Bạn không có quyền này"));
            // A model exposing IEditRemove can forbid editing or removal per record; other active
            // codes pass this step.
            if (model is IEditRemove editRemove)
            {
                if (active == (int)Active_Enum.Edit && !editRemove.IsEdit) return Task.FromResult(new Response("Bạn không có quyền này"));
                if (active == (int)Active_Enum.Remove && !editRemove.IsRemove) return Task.FromResult(new Response("Bạn không có quyền này"));
            }
            return Task.FromResult(model.Validate());
        }
        /// <summary>
        /// Checks a request's tenant as ValidateModel checks a model's: TenantId 0 takes the
        /// user's tenant, another tenant is refused unless the user has the "full" role.
        /// </summary>
        protected virtual Task<Response> CheckRequest<TRequest>(TRequest request, ClaimsPrincipal user = null, CancellationToken token = default)
        {
            request.SetTenantId(user, true);
            if (IsOtherTenant(request, user)) return Task.FromResult(new Response("Bạn không có quyền này"));
            return Task.FromResult(new Response());
        }
        /// <summary>
        /// A tenant-owned model or request of another tenant than the user's, and the user lacks
        /// the "full" role.
        /// </summary>
        static bool IsOtherTenant(object model, ClaimsPrincipal user) => model is ITenant tenant && tenant.TenantId != user.GetTenantId() && user?.IsInRole("full") != true;
    }
}
