/*
 * Property-only model holding a generic-keyed Id with table id, name, tenant id and type. The
 * non-generic subclass fixes the key type as long.
 */
using System;

namespace MIROVIA.Core
{
    public class ActiveModelBase : ActiveModelBase<long>
    {
        public ActiveModelBase() { }
    }

    public class ActiveModelBase<TKey>: IId<TKey>, ITenant, IType
    {
        public TKey Id { set; get; }

        public int TableId { set; get; }

        public string Name { set; get; }

        public long TenantId { set; get; }

        public int Type { set; get; }

    }
}
