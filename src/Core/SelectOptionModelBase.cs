/*
 * Property-only option model holding a generic-keyed Id, a skin number, a name, a code, an image
 * and a description. The non-generic subclass fixes the key type as long.
 */
namespace MIROVIA.Core
{
    public class SelectOptionModelBase : SelectOptionModelBase<long>
    {
        public SelectOptionModelBase() { }
    }
    public class SelectOptionModelBase<TKey> : IId<TKey>
    {
        public TKey Id { set; get; }

        public int Skin { set; get; }

        public string Name { set; get; }

        public string Code { set; get; }

        public NImage Image { set; get; }

        public string Description { set; get; }

    }
}
