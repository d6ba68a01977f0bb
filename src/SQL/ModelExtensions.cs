using System.ComponentModel;

namespace MIROVIA.SQL;

/// <summary>
/// Helpers over models and their types: ids, activity rows and comparisons.
/// </summary>
public static class ModelExtensions
{
    /// <summary>
    /// Whether type implements or derives from other.
    /// </summary>
    public static bool Any(this Type type, Type other) => other.IsAssignableFrom(type);

    /// <summary>
    /// Gives the model a fresh Id: a new long or Guid; for other key types the default, which
    /// the save replaces.
    /// </summary>
    public static void NewId<TSource, TKey>(this TSource model) where TSource : IId<TKey>
        => model.NewId(typeof(TKey) == typeof(Guid) ? (TKey)(object)Guid.NewGuid()
                     : typeof(TKey) == typeof(long) ? (TKey)(object)Core.Long.NewLong() : default(TKey));

    /// <summary>
    /// Gives the model the Id given.
    /// </summary>
    public static void NewId<TSource, TKey>(this TSource model, TKey id) where TSource : IId<TKey> => model.Id = id;

    /// <summary>
    /// The activity row for the record and action; the record's Id, TableId, Name, TenantId and
    /// Type are copied by name.
    /// </summary>
    public static CM_Active CreateActiveModel<TResult, TKey>(this TResult model, int active, string content = null) where TResult : IId<TKey>
    {
        var record = model.CloneModel<TResult, ActiveModelBase<TKey>>();
        return new CM_Active { Active = active, ParentId = record.Id.ToString(), TableId = record.TableId, Name = record.Name, TenantId = record.TenantId, Type = record.Type, Content = content };
    }

    /// <summary>
    /// One entry for each public property whose value differs, as "Name: old => new".
    /// </summary>
    public static List<string> Compare<T>(this T before, T after)
    {
        var details = new List<string>();
        foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(typeof(T)))
        {
            object old = property.GetValue(before), value = property.GetValue(after);
            if (!Equals(old, value)) details.Add($"{property.Name}: {old} => {value}");
        }
        return details;
    }
}
