namespace MIROVIA.Core
{
    /// <summary>
    /// A model that is validated as given rather than merged onto the stored record.
    /// </summary>
    public class ValidateId<TKey> : IId<TKey>
    {
        public TKey Id { set; get; }
    }
}
