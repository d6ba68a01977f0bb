namespace MIROVIA.Core
{
    /// <summary>
    /// A record with a key of type TKey.
    /// </summary>
    public interface IId<TKey>
    {
        TKey Id { set; get; }
    }

    /// <summary>
    /// Shorthand for records keyed by long.
    /// </summary>
    public interface IId : IId<long> { }

    /// <summary>
    /// A record of a sub-system, keyed by TKey.
    /// </summary>
    public interface ISubSystemKey<TKey> : IId<TKey> { }
}
