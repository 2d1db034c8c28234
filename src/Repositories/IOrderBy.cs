using System;
using System.Linq.Expressions;

namespace Garretor.Repositories;

/// <summary>
/// Sets the sort order of a query: the first call sets the main order, later calls break ties.
/// </summary>
public interface IOrderBy<T>
{
    IOrderBy<T> Asc<TKey>(Expression<Func<T, TKey>> keySelector);

    IOrderBy<T> Desc<TKey>(Expression<Func<T, TKey>> keySelector);
}
