/*
 * Repository for entities with a URL. Lookups try the entity's own URL first, then fall back to
 * CM_Url rows that map a URL to a parent id. Insert and Update pass the URL through ChangeUrl so
 * no two entities share one, and Update records the replaced URL through InsertUrl.
 */
namespace MIROVIA.SQL {
	using MIROVIA.Core;
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Threading;
	using System.Threading.Tasks;
	using Microsoft.EntityFrameworkCore;

	public abstract class RepositoryUrl<TSource, TValidate, TContext, TKey> : Repository<TSource, TValidate, TContext, TKey>, IRepositoryUrl<TSource, TKey>
		where TSource : class, IUrl, ITracking<TKey>
		where TValidate : class
		where TContext : DbContext, INDbContext
		where TKey : struct {
		private readonly TContext context;
		public RepositoryUrl(TContext context) : base(context) => this.context = context;
		public async Task<TSource> GetByUrl(string url, CancellationToken token = default) {
			TSource model = await (
				from d in context.Set<TSource>().AsNoTracking()
				where url == d.Url
				select d
			).FirstOrDefaultAsync(token);

			if(model != null) return model;

			// No entity holds this URL now, so look for a CM_Url row whose ParentId names the
			// owner.
			string parentId = await (
				from d in context.Set<CM_Url>()
				where url == d.Url
				select d.ParentId
			).FirstOrDefaultAsync(token);

			if(parentId == null) return null;

			// Converts the stored string id to TKey with invariant culture; for example, "42"
			// becomes 42 when TKey is long.
			object key = TypeDescriptor.GetConverter(typeof(TKey)).ConvertFromInvariantString(parentId);
			return await context.Set<TSource>().FindAsync(new object[] { key }, token);
		}
		protected override async Task Insert(TSource model, CancellationToken token = default) {
			model.Url = await ChangeUrl(model.Url, token: token);
			await base.Insert(model, token);
		}
		public override async Task Update(TSource model, TSource modelOld, long userId, CancellationToken token = default) {
			if(model.Url != modelOld.Url) {
				model.Url = await ChangeUrl(model.Url, modelOld.Id, token);
				// The normalized URL can come out equal to the old one, and then no old-URL record
				// is written.
				if(model.Url != modelOld.Url)
					await InsertUrl(modelOld.Url, model.Id, token);
			}
			await base.Update(model, modelOld, userId, token);
		}
		/// <summary>
		/// Returns null for null or empty input.
		/// </summary>
		protected override async Task<string> ChangeUrl (string url, TKey id = default, CancellationToken token = default) {
			if(string.IsNullOrEmpty(url)) return null;
			string newUrl = url.ToUrl(96);
			// Retries with newUrl.ChangeUrl() until no entity other than id holds the URL; on
			// insert, id is default.
			while (await (
				from d in context.Set<TSource>()
				where newUrl == d.Url && !d.Id.Equals(id)
				select true
			).AnyAsync(token)) newUrl = newUrl.ChangeUrl();
			return newUrl;
		}
	}
}
