/*
 * Property-only models holding a tenant id and a type. One subclass adds a Name of any chosen
 * type, and the non-generic subclass fixes the key type as long.
 */
using System;

namespace MIROVIA.Core
{
    public class TenantModelBase<TName, TKey> : TenantModelBase<TKey>
    {
        public TName Name { set; get; }
    }
    public class TenantModelBase : TenantModelBase<long>
    {
        public TenantModelBase() { }
    }

    public class TenantModelBase<TKey>: ITenant,IType
    {
        public long TenantId { set; get; }

        public int Type { set; get; }
    }
}
