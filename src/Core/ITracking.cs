using System;

namespace MIROVIA.Core
{
    /// <summary>
    /// Status &gt; 0 is active, 2 is the default on insert, -2 is soft-deleted, -99 is a backup copy.
    /// </summary>
    public interface IStatus
    {
        int Status { set; get; }
    }

    /// <summary>
    /// Who created and last updated the record, and when.
    /// </summary>
    public interface ITrackingBase : IStatus
    {
        long UserCreated { set; get; }

        long UserUpdated { set; get; }

        DateTime DateCreated { set; get; }

        DateTime DateUpdated { set; get; }
    }

    /// <summary>
    /// A tracked record: deletes of it are soft (Status -2).
    /// </summary>
    public interface ITracking : ITrackingBase { }

    /// <summary>
    /// A tracked record keyed by TKey; SourceId is the Id of the row a backup copy was made from.
    /// </summary>
    public interface ITracking<TKey> : ITracking, IId<TKey>
    {
        TKey SourceId { set; get; }
    }
}
