/*
 * Provides generic data access over one Entity Framework context for entities keyed by TKey.
 * Insert, Update and Delete stamp the acting user and then only stage changes in the change
 * tracker. The Save variants follow with SaveChangesAsync, and the range methods can save per
 * batch. Both insert paths do nothing when NLicense.Active() is false. Deletes either flag Status
 * and UserUpdated or remove the row, depending on whether the type implements ITracking.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL
{
    public abstract class RepositoryCore<TSource, TContext, TKey>
        where TSource : class, IId<TKey> where TContext : DbContext, INDbContext where TKey : struct
    {
        private readonly TContext context;
        public RepositoryCore(TContext context) => this.context = context;

        public async Task InsertSave(TSource model, long userId, CancellationToken token = default)
        {
            await Insert(model, userId, token);
            await SaveChangesAsync(token);
        }

        public Task Insert(TSource model, long userId, CancellationToken token = default)
        {
            model.Tracking(userId);
            return Insert(model, token);
        }

        protected virtual async Task Insert(TSource model, CancellationToken token = default)
        {
            // When NLicense.Active() is false, the method returns without adding anything and
            // without error.
            if (NLicense.Active())
            {
                // If a stored row already has this Id, NewId gives the model another id before it
                // is added, instead of colliding with the stored key.
                if (await context.Set<TSource>().AnyAsync(d => d.Id.Equals(model.Id), token)) model.NewId<TSource, TKey>();
                await context.Set<TSource>().AddAsync(model, token);
            }
        }
        public Task InsertRangeSave(List<TSource> models, long userId, bool isTracking = false, CancellationToken token = default)
            => InsertRange(models, userId, isTracking, true, token);

        public async Task InsertRange(List<TSource> models, long userId, bool isTracking = false, bool isSaveChanges = false, CancellationToken token = default)
        {
            if (!NLicense.Active()) return;
            // Tracking is stamped only for a positive userId; 0 or a negative id leaves the
            // models' tracking fields unchanged.
            if (userId > 0) models.ForEach(d => d.Tracking(userId));
            // Models are added in slices of 7500: for 16000 models the loop adds 7500, 7500 and
            // 1000, and stops when (pageIndex - 1) * 7500 reaches 22500. An empty list adds
            // nothing.
            int pageIndex = 1, pageSize = 7500;
            while (models.Count > (pageIndex - 1) * pageSize)
            {
                await context.Set<TSource>().AddRangeAsync(models.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList(), token);
                // With isSaveChanges, each slice is saved before the next is added, so a failure
                // can leave earlier slices stored. Without it, all slices stay pending for the
                // caller to save.
                if (isSaveChanges) await SaveChangesAsync(isTracking, token);
                pageIndex++;
            }
        }

        public async Task UpdateSave(TSource model, TSource modelOld, long userId, CancellationToken token = default)
        {
            await Update(model, modelOld, userId);
            await SaveChangesAsync(token);
        }

        /// <summary>
        /// The base version ignores modelOld and forwards to the plain Update; overrides can use
        /// the old copy.
        /// </summary>
        public virtual Task Update(TSource model, TSource modelOld, long userId, CancellationToken token = default)
            => Update(model, userId);
        public async Task UpdateSave(TSource model, long userId, CancellationToken token = default)
        {
            await Update(model, userId);
            await SaveChangesAsync(token);
        }

        public Task Update(TSource model, long userId)
        {
            model.Tracking(userId);
            // Update marks every property modified, so all columns are written on save, not only
            // the changed ones.
            context.Set<TSource>().Update(model);
            return Task.CompletedTask;
        }

        public Task UpdateRangeSave(List<TSource> models, long userId, bool isTracking = false, CancellationToken token = default)
            => UpdateRange(models, userId, isTracking, true, token);
        /// <summary>
        /// This uses the same 7500-row slicing as InsertRange but has no license check, and each
        /// slice is marked fully modified.
        /// </summary>
        public async Task UpdateRange(List<TSource> models, long userId, bool isTracking = false, bool isSaveChanges = false, CancellationToken token = default)
        {
            int pageIndex = 1, pageSize = 7500;
            if (userId > 0) models.ForEach(d => d.Tracking(userId));
            while (models.Count > (pageIndex - 1) * pageSize)
            {
                context.Set<TSource>().UpdateRange(models.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList());
                if (isSaveChanges) await SaveChangesAsync(isTracking, token);
                pageIndex++;
            }
        }

        /// <summary>
        /// This class carries only the columns a delete needs; CloneModel copies them into a fresh
        /// TSource stub whose other properties keep their defaults.
        /// </summary>
        public class DeleteModelBase
        {
            public TKey Id { get; set; }
            public int Status { get; set; }
            public long UserUpdated { get; set; }
        }

        public void Delete(TKey id, long userId)
        {
            TSource deleteModel = new DeleteModelBase { Id = id, UserUpdated = userId, Status = -2 }.CloneModel<DeleteModelBase, TSource>();
            // Attach tracks the stub as unchanged without a query. A key this context already
            // tracks, such as one repeated in the list overload, makes Attach throw.
            context.Set<TSource>().Attach(deleteModel);
            // For ITracking types only Status and UserUpdated are flagged, so the save updates
            // those two columns and keeps the row; other types are removed outright.
            if (typeof(TSource).Any(typeof(ITracking)))
            {
                context.Entry(deleteModel).Property("Status").IsModified = true;
                context.Entry(deleteModel).Property("UserUpdated").IsModified = true;
            }
            else context.Set<TSource>().Remove(deleteModel);
        }
        public Task DeleteSave(TKey id, long userId, CancellationToken token = default)
        {
            Delete(id, userId);
            return SaveChangesAsync(token);
        }

        public void Delete(List<TKey> models, long userId)
        {
            // Each key is staged on its own; nothing is saved here.
            foreach (TKey model in models) Delete(model, userId);
        }
        public Task DeleteSave(List<TKey> models, long userId, CancellationToken token = default)
        {
            Delete(models, userId);
            return SaveChangesAsync(token);
        }

        /// <summary>
        /// Runs work on a thread of its own, after the caller returns. Work over one context runs one
        /// at a time, and a failure there ends that work, not the process.
        /// </summary>
        protected void StartThread(Func<Task> work) => new Thread(() => { lock (context) try { work().GetAwaiter().GetResult(); } catch { } }).Start();

        public Task SaveChangesAsync(CancellationToken token) => SaveChangesAsync(true, token);
        /// <summary>
        /// isTracking chooses between the context's normal save and its SaveChangesNoTrackingAsync.
        /// </summary>
        public Task SaveChangesAsync(bool isTracking = true, CancellationToken token = default)
         => isTracking ? context.SaveChangesAsync(token) : context.SaveChangesNoTrackingAsync(token);

    }
}
