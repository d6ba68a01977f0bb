/*
 * Declares short-form repository base classes that fix the key type argument of the longer generic
 * repositories to long, so subclasses with long keys name only the entity, request and context
 * types. Each short form adds no members and only passes its constructor arguments to the matching
 * base. ActiveBaseService is the exception: it derives from the three-argument Repository with a
 * Guid key for CM_Active rows. Its GetPagings builds a non-tracking query step by step and only
 * runs it at the final call.
 */
using MIROVIA.Core;
using MIROVIA.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Short form of Repository with a long key; the constructor only forwards the context.
    /// </summary>
    public abstract class Repository<T, K> : Repository<T, K, long> where T : class, IId where K : DbContext, INDbContext
    {
        public Repository(K context) : base(context) { }

    }

    /// <summary>
    /// The Active variants also take an IActiveBaseService and pass it to the base together with
    /// the context.
    /// </summary>
    public abstract class RepositoryActive<T, K> : RepositoryActive<T, K, long> where T : class, ITracking<long> where K : DbContext, INDbContext
    {
        public RepositoryActive(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    public abstract class RepositoryActives<T, R, K> : RepositoryActives<T, R, K, long> where T : class, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActives(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    public abstract class RepositoryActivesSelect<T, R, K> : RepositoryActivesSelect<T, R, K, long> where T : class, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesSelect(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    public abstract class RepositoryActivesAsync<T, R, K> : RepositoryActivesAsync<T, R, K, long> where T : class, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesAsync(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    public abstract class RepositoryActivesSelectAsync<T, R, K> : RepositoryActivesSelectAsync<T, R, K, long> where T : class, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesSelectAsync(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    /// <summary>
    /// The Url variants additionally require T to implement IUrl, on top of ITracking&lt;long&gt;.
    /// </summary>
    public abstract class RepositoryActivesUrl<T, R, K> : RepositoryActivesUrl<T, R, K, long> where T : class, IUrl, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesUrl(K context, IActiveBaseService active) : base(context, active) { }
    }

    public abstract class RepositoryActivesUrlSelect<T, R, K> : RepositoryActivesUrlSelect<T, R, K, long> where T : class, IUrl, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesUrlSelect(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    public abstract class RepositoryActivesUrlAsync<T, R, K> : RepositoryActivesUrlAsync<T, R, K, long> where T : class, IUrl, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesUrlAsync(K context, IActiveBaseService active) : base(context, active) { }
    }

    public abstract class RepositoryActivesUrlSelectAsync<T, R, K> : RepositoryActivesUrlSelectAsync<T, R, K, long> where T : class, IUrl, ITracking<long> where R : IRequestBase<long> where K : DbContext, INDbContext
    {
        public RepositoryActivesUrlSelectAsync(K context, IActiveBaseService activeService) : base(context, activeService) { }
    }

    public abstract class RepositoryActiveUrl<T, K> : RepositoryActiveUrl<T, K, long> where T : class, IUrl, ITracking<long> where K : DbContext, INDbContext
    {
        public RepositoryActiveUrl(K context, IActiveBaseService active) : base(context, active) { }
    }

    /// <summary>
    /// CM_Active uses the Guid-keyed base, so it cannot use the long-keyed short forms above.
    /// </summary>
    public class ActiveBaseService<K> : Repository<CM_Active, K, Guid>, IActiveBaseService where K : DbContext, INDbContext
    {
        private readonly K _context;
        /// <summary>
        /// The context is also kept here so GetPagings can build its own query on the CM_Active
        /// set.
        /// </summary>
        public ActiveBaseService(K context) : base(context) => _context = context;

        /// <summary>
        /// Hàm lấy trang dữ liệu
        /// </summary>
        /// <param name="request">Đối tượng tìm kiếm</param>
        public async Task<PageList<CM_Active>> GetPagings(CM_ActiveRequest request)
        {
            // AsNoTracking means the returned entities are not tracked by the context, so changing
            // them is not saved unless they are attached again.
            var query = _context.Set<CM_Active>().AsNoTracking().Where(request, request.Type, true);

            // Zero or negative UserId or TableId means no filter on that column.
            if (request.UserId > 0)
                query = query.Where(d => d.UserCreated == request.UserId);

            if (request.TableId > 0)
                query = query.Where(d => d.TableId == request.TableId);

            // Only zero skips this filter, so a negative Active value still filters for that exact
            // value.
            if (request.Active != 0)
                query = query.Where(d => d.Active == request.Active);

            // The filters above are only composed into the query; the request is passed again to
            // the final Where and ToListAsync overloads.
            return await query.Where(request).ToListAsync(request);
        }
    }
}
