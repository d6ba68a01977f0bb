/*
 * Empty contract interfaces that the repository base classes name. Each form without TKey fixes
 * the key to long by inheriting the keyed form with long.
 */
namespace MIROVIA.SQL;

/// <summary>
/// The repository contracts that the base classes declare.
/// </summary>
public interface IRepository<TSource, TKey> { }

/// <summary>
/// The shorthand for long keys; the other pairs below follow the same pattern.
/// </summary>
public interface IRepository<TSource> : IRepository<TSource, long> { }

public interface IRepositoryBase<TSource, TKey> { }

public interface IRepositoryPaging<TSource, TRequest, TKey> { }

public interface IRepositoryPaging<TSource, TRequest> : IRepositoryPaging<TSource, TRequest, long> { }

public interface IRepositoryUrl<TSource, TKey> { }

public interface IRepositoryUrl<TSource> : IRepositoryUrl<TSource, long> { }

public interface IRepositoryUrlPaging<TSource, TRequest, TKey> { }

public interface IRepositoryUrlPaging<TSource, TRequest> : IRepositoryUrlPaging<TSource, TRequest, long> { }

public interface ILocalization<TSource, TKey> { }

public interface ILocalization<TSource> : ILocalization<TSource, long> { }
