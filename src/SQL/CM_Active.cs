namespace MIROVIA.SQL;

/// <summary>
/// The activity log: one row for each insert (Active 2), edit (1) or delete (-2) of a record.
/// </summary>
public class CM_Active : IId<Guid>, ITrackingBase
{
    public Guid Id { set; get; }

    /// <summary>
    /// The action code: 2 insert, 1 edit, -2 delete.
    /// </summary>
    public int Active { set; get; }

    /// <summary>
    /// The record's key as text.
    /// </summary>
    public string? ParentId { set; get; }

    public int TableId { set; get; }

    public string? Name { set; get; }

    public long TenantId { set; get; }

    public int Type { set; get; }

    public string? Content { set; get; }

    /// <summary>
    /// One entry for each changed property, with its old and new value.
    /// </summary>
    public List<string> Details { set; get; } = new();

    public int Status { set; get; }

    public long UserCreated { set; get; }

    public long UserUpdated { set; get; }

    public DateTime DateCreated { set; get; }

    public DateTime DateUpdated { set; get; }
}
