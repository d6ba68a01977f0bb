namespace MIROVIA.Core
{
    /// <summary>
    /// An option of a select list, as the view shows it.
    /// </summary>
    public class SelectOptionViewModel<TKey>
    {
        public TKey Id { set; get; }

        public string Name { set; get; }

        public string Code { set; get; }

        public string Description { set; get; }

        public int Skin { set; get; }

        public string Image { set; get; }
    }
}
