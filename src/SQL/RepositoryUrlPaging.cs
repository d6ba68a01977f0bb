/*
 * Fixes the key type of the URL paging repository to long, so a subclass supplies only entity,
 * request, validation and context types.
 */
namespace MIROVIA.SQL {
	using MIROVIA.Core;
	using Microsoft.EntityFrameworkCore;

	public abstract class RepositoryUrlPaging<TSource, TRequest, TValidate, TContext> : RepositoryUrlPaging<TSource, TRequest, TValidate, TContext, long>, IRepositoryUrlPaging<TSource, TRequest>
		where TSource : class, IUrl, ITracking<long>
		where TRequest : IRequestBase<long>
		where TValidate : class
		where TContext : DbContext, INDbContext {
		public RepositoryUrlPaging(TContext context) : base(context) { }
	}
}
