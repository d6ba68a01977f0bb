namespace MIROVIA.SQL;

/// <summary>
/// A former address of a record; ParentId is the owner's key as text.
/// </summary>
public class CM_Url : IId<long>
{
    public long Id { set; get; }

    public string Url { set; get; }

    public string ParentId { set; get; }
}
