namespace MIROVIA.Core
{
    public interface IPosition
    {
        int Position { set; get; }
    }

    public interface IPosition<TKey> : IPosition, IId<TKey> { }

    /// <summary>
    /// A record's key and position, as the reorder reads and writes them.
    /// </summary>
    public class NPosition<TKey> : IPosition<TKey>
    {
        public TKey Id { set; get; }

        public int Position { set; get; }
    }
}
