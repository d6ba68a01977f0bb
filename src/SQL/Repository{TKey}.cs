/*
 * Generic repository that validates, fills and saves TSource entities, then logs activity and
 * reorders positions on background threads. The code passes 2 on insert, 1 on update and -2 on
 * delete as the mode given to ValidateModel, FillModel and activity logging. Updates build a
 * validation object from the stored row, attach a copy of the incoming model, and mark only the
 * properties whose values changed, so other columns are not written. The class also reads rows by
 * id, with or without tracking, and shapes entities into ExpandoObjects that hold only the
 * requested fields.
 */
using System.Collections;
using System.ComponentModel;
using System.Dynamic;
using System.Reflection;

namespace MIROVIA.SQL;

public abstract class Repository<TSource, TValidate, TContext, TKey> : RepositoryBase<TSource, TValidate, TContext, TKey>, IRepository<TSource, TKey>, IRepositoryBase<TSource, TKey> where TSource : class, IId<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    /// <summary>
    /// The same context instance is used by the work started on threads, such as position
    /// processing and localization updates.
    /// </summary>
    protected readonly TContext context;

    public Repository(TContext context) : base(context) => this.context = context;

    public virtual Task<Response> Inserts(TSource model, CancellationToken token = default) => Inserts(model, null, token);

    public virtual async Task<Response> Inserts(TSource model, ClaimsPrincipal? user, CancellationToken token = default)
    {
        // Validation gets a TValidate clone, while FillModel and the save work on the original
        // model. FillModel runs only when validation succeeded.
        var response = await ValidateModel(model.CloneModel<TSource, TValidate>(), 2, user, token);
        if (response.IsSucceeded) response = await FillModel(model, 2, user);
        return await response.Valid(async () => await InsertsSave(model, user, token));
    }

    protected virtual async Task<Response> InsertsSave(TSource model, ClaimsPrincipal? user = null, CancellationToken token = default)
    {
        await InsertSave(model, user.GetUserId(), token);
        // Activity and position work start only after InsertSave has been awaited, so they run
        // with the model's stored Id. A new item reorders with isDown true.
        InsertActivesSaveThread(model, 2, user: user, token: token);
        if (model is IPosition) ProcessPositionSaveThread(model.Id, true, token);
        return new();
    }

    public virtual Task<Response> Inserts<TResult>(TResult model, CancellationToken token = default) where TResult : IId<TKey> => Inserts(model, null, token);

    /// <summary>
    /// The incoming shape is mapped to TSource and then goes through the ordinary insert path.
    /// </summary>
    public virtual Task<Response> Inserts<TResult>(TResult model, ClaimsPrincipal? user, CancellationToken token = default) where TResult : IId<TKey> => Inserts(model.CloneModel<TResult, TSource>(), user, token);

    public virtual Task<Response> Updates(TSource model, CancellationToken token = default) => Updates(model, null, token);

    public virtual async Task<Response> Updates(TSource model, ClaimsPrincipal? user, CancellationToken token = default)
    {
        var response = await ValidateModel(await GetValidate(model, token), 1, user, token);
        return await response.Valid(async () => await UpdatesSave(model, user, token));
    }

    public virtual Task<Response> Updates<TResult>(TResult model, CancellationToken token = default) where TResult : IId<TKey> => Updates(model, null, token);

    public virtual async Task<Response> Updates<TResult>(TResult model, ClaimsPrincipal? user, CancellationToken token = default) where TResult : IId<TKey>
    {
        var response = await ValidateModel(await GetValidate(model, token), 1, user, token);
        return await response.Valid(async () => await UpdatesSave(model, user, token));
    }

    protected virtual async Task<Response> UpdatesSave<TResult>(TResult model, ClaimsPrincipal? user, CancellationToken token = default) where TResult : IId<TKey>
    {
        // The old values are read untracked and in the same TResult shape as the model. This lets
        // each property be compared directly, and attaching source with the same key next does not
        // clash with a tracked instance.
        var modelOld = await GetById<TResult>(model.Id, token);
        var source = model.CloneModel<TResult, TSource>();
        // Attach leaves the entry unchanged, so only the properties flagged in the loop are
        // written.
        context.Set<TSource>().Attach(source);

        bool isUrl = model is IUrl;
        // Only TResult's properties are compared. Each name must also be a mapped property of
        // TSource, because it is flagged by name on source's entry.
        var properties = TypeDescriptor.GetProperties(typeof(TResult));
        foreach (PropertyDescriptor property in properties)
        {
            // A null value on either side is compared as an empty string, so null against null or
            // against a stored empty string counts as unchanged.
            if ((property.GetValue(model) ?? string.Empty).Equals(property.GetValue(modelOld) ?? string.Empty)) continue;
            if (isUrl && property.Name == nameof(IUrl.Url) && source is IUrl urlSource)
            {
                var old = property.GetValue(modelOld)?.ToString();
                var url = property.GetValue(model)?.ToString();
                if (old != url)
                {
                    // A changed URL is passed through ChangeUrl, and the URL it gives is the one
                    // stored and the one the activity log shows. The old URL is recorded only if
                    // the final URL still differs from the stored one.
                    url = await ChangeUrl(url, model.Id);
                    urlSource.Url = ((IUrl)model).Url = url;
                    if (old != url)
                    {
                        await InsertUrl(old, model.Id);
                    }
                }
            }
            context.Entry(source).Property(property.Name).IsModified = true;
        }
        // The entry becomes Modified once any property is flagged. When nothing differs, there is
        // no save, no activity record and no position work.
        if (context.Entry(source).State == EntityState.Modified)
        {
            if (source is ITrackingBase trackingSource)
            {
                // The updating user's id is set and flagged explicitly, because the diff loop
                // would not mark it when the incoming model carries no new value.
                trackingSource.UserUpdated = user.GetUserId();
                context.Entry(source).Property("UserUpdated").IsModified = true;
            }
            await context.SaveChangesAsync(token);
            // Both the old and the new model are passed, so the activity record can show what
            // changed.
            InsertActivesSaveThread(modelOld, model, user: user, token: token);
            // Reordering runs only when the position changed. isDown is true when it moved to a
            // smaller number, for example from 5 to 2, and false for a move from 2 to 5.
            if (modelOld is IPosition && !(modelOld.GetPosition() == source.GetPosition())) ProcessPositionSaveThread(source.Id, source.GetPosition() < modelOld.GetPosition(), token);
        }
        return new();
    }

    public virtual Task<Response> Deletes(TKey id, CancellationToken token = default) => Deletes(id, null, token);

    public virtual async Task<Response> Deletes(TKey id, ClaimsPrincipal? user, CancellationToken token = default)
    {
        // Deletion validates the stored row read as TValidate, with mode -2. Because GetById
        // returns default for a default id, an id of zero reaches validation as null.
        var response = await ValidateModel(await GetById<TValidate>(id, token), -2, user, token);
        return await response.Valid(async () => await DeletesSave(id, user, token));
    }

    protected virtual async Task<Response> DeletesSave(TKey id, ClaimsPrincipal? user, CancellationToken token = default)
    {
        Delete(id, user.GetUserId());
        // The activity row is read untracked from the database before SaveChangesAsync below runs.
        await InsertActives(await GetById<ActiveModelBase<TKey>>(id, token), -2, user: user, token: token);
        await SaveChangesAsync(token);
        // There is no model instance here, so the IPosition check is made on the type. Removal
        // reorders with isDown true.
        if (typeof(TSource).Any(typeof(IPosition))) ProcessPositionSaveThread(id, true, token);
        return new();
    }

    /// <summary>
    /// A ValidateId model is cloned straight to TValidate. Otherwise the stored TValidate row is
    /// loaded and overlaid with the incoming values, so validation sees stored fields the request
    /// did not send.
    /// </summary>
    protected async Task<TValidate> GetValidate<TResult>(TResult model, CancellationToken token = default) where TResult : IId<TKey> => (model is ValidateId<TKey> ? model.CloneModel<TResult, TValidate>() : (await GetById<TValidate>(model.Id, token)).CopyFrom(model))!;

    public virtual Task<Response> UpdatesPosition(TKey id, int position, CancellationToken token = default) => UpdatesPosition(id, position, null, token);

    public virtual async Task<Response> UpdatesPosition(TKey id, int position, ClaimsPrincipal? user, CancellationToken token = default)
    {
        var response = await ValidateModel(await GetById<TValidate>(id, token), 1, user, token);
        return await response.Valid(async () => await UpdatesPositionSave(id, position, user, token));
    }

    public virtual async Task<Response> UpdatesPositionSave(TKey id, int position, ClaimsPrincipal? user, CancellationToken token = default)
    {
        // Only the position projection is loaded. UpdatesSave then compares just its properties,
        // marks Position modified, and starts reordering when the value changed.
        var model = await GetById<NPosition<TKey>>(id, token);
        model.Position = position;
        return await UpdatesSave(model, user, token);
    }

    /// <summary>
    /// The list is reordered by SetPosition, and each item is attached as a TSource copy with only
    /// Position flagged. Nothing is saved here, so the caller's save writes these changes.
    /// </summary>
    protected void UpdatePosition(TKey id, List<NPosition<TKey>> models, bool isDown)
    {
        models = models.SetPosition(id, isDown);
        foreach (NPosition<TKey> model in models)
        {
            var source = model.CloneModel<NPosition<TKey>, TSource>();
            context.Set<TSource>().Attach(source);
            context.Entry(source).Property(nameof(IPosition.Position)).IsModified = true;
        }
    }

    protected void ProcessPositionSaveThread(TKey id, bool isDown = true, CancellationToken token = default)
    {
        StartThread(async () =>
        {
            // Clearing the tracker drops entries left by earlier work on the shared context.
            // Without it, this thread's save could write them, and the attaches in UpdatePosition
            // could clash with tracked instances.
            context.ChangeTracker.Clear();
            await ProcessPosition(id, isDown, token);
            await SaveChangesAsync(false, token);
        });
    }

    /// <summary>
    /// By default there is nothing to reorder, so the position thread only clears the tracker and
    /// saves an empty change set.
    /// </summary>
    protected virtual Task ProcessPosition(TKey id, bool isDown = true, CancellationToken token = default) => Task.CompletedTask;

    public Task<TSource> GetById(TKey id, CancellationToken token) => GetById(id, false, token);

    /// <summary>
    /// A default key returns null without a query. Otherwise the row is read with or without change
    /// tracking, depending on isTracking.
    /// </summary>
    public Task<TSource?> GetById(TKey id, bool isTracking = false, CancellationToken token = default)
        => id.Equals(default(TKey)) ? Task.FromResult<TSource?>(null)
                                    : !isTracking ? context.Set<TSource>().AsNoTracking()
                                                                          .FirstOrDefaultAsync(d => d.Id.Equals(id), token)
                                                  : context.Set<TSource>().FirstOrDefaultAsync(d => d.Id.Equals(id), token);

    public Task<TResult?> GetById<TResult>(TKey id, CancellationToken token = default)
        => id.Equals(default(TKey)) ? Task.FromResult<TResult?>(default)
                                    : context.Set<TSource>().AsNoTracking()
                                                             .Where(d => d.Id.Equals(id))
                                                             .Select<TSource, TResult>()
                                                             .FirstOrDefaultAsync(token);

    /// <summary>
    /// On a thread, every property marked with LocalizationAttribute is copied from model to each
    /// item in models. The items are then saved through UpdateRangeSave with mode 0. Other
    /// properties of the items are left as they are.
    /// </summary>
    public virtual Response UpdatesLocalization(List<TSource> models, TSource model, CancellationToken token = default)
    {
        try
        {
            StartThread(async () =>
            {
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(TSource));
                foreach (PropertyDescriptor property in properties)
                {
                    MemberInfo memberInfo = typeof(TSource).GetProperty(property.Name)!;
                    if (memberInfo.GetCustomAttribute(typeof(LocalizationAttribute)) is LocalizationAttribute)
                    {
                        var newValue = property.GetValue(model);
                        // Each item receives the same value object, so for a reference-type
                        // property all items share one instance.
                        models.ForEach(d => property.SetValue(d, newValue));
                    }
                }
                await UpdateRangeSave(models, 0);
            });
            // The response is returned as soon as the thread starts. A failure inside the thread
            // ends only that thread and never reaches this response.
            return new();
        }
        catch { return new("Error UpdatesLocalization"); }
    }

    /// <summary>
    /// A null or blank fieldsString shapes every public instance property. Otherwise only the named
    /// properties are kept.
    /// </summary>
    public IEnumerable<ExpandoObject> ShapeData(IEnumerable<TSource> entities, string? fieldsString)
    {
        IEnumerable<PropertyInfo> requiredProperties = GetRequiredProperties(fieldsString);
        return FetchData(entities, requiredProperties);
    }

    public ExpandoObject ShapeData(TSource entity, string? fieldsString)
    {
        IEnumerable<PropertyInfo> requiredProperties = GetRequiredProperties(fieldsString);
        return FetchDataForEntity(entity, requiredProperties);
    }

    private static IEnumerable<PropertyInfo> GetRequiredProperties(string? fieldsString)
    {
        List<PropertyInfo> list = new List<PropertyInfo>();
        PropertyInfo[] properties = typeof(TSource).GetProperties(BindingFlags.Instance | BindingFlags.Public);
        if (!string.IsNullOrWhiteSpace(fieldsString))
        {
            // Field names are split on spaces, commas and semicolons and matched without regard to
            // case. For example, "id, Name;x" keeps Id and Name if they exist and silently drops
            // x.
            foreach (string field in fieldsString.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                PropertyInfo? propertyInfo = properties.FirstOrDefault((PropertyInfo pi) => pi.Name.Equals(field.Trim(), StringComparison.InvariantCultureIgnoreCase));
                if (propertyInfo != null) list.Add(propertyInfo);
            }
        }
        else list = properties.ToList();
        // If every listed field is unknown, the list is empty and each shaped object has no
        // members, rather than all of them.
        return list;
    }

    private static IEnumerable<ExpandoObject> FetchData(IEnumerable<TSource> entities, IEnumerable<PropertyInfo> requiredProperties)
    {
        List<ExpandoObject> list = new List<ExpandoObject>();
        foreach (TSource entity in entities) list.Add(FetchDataForEntity(entity, requiredProperties));
        return list;
    }

    private static ExpandoObject FetchDataForEntity(TSource entity, IEnumerable<PropertyInfo> requiredProperties)
    {
        ExpandoObject expando = new();
        // TryAdd keeps the first value when a field is named twice, instead of throwing on the
        // duplicate key.
        foreach (PropertyInfo property in requiredProperties) expando.TryAdd(property.Name, property.GetValue(entity));
        return expando;
    }
}
