using Garretor.Entities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Repositories;

/// <summary>
/// The store that entities are written through.
/// </summary>
public interface IRepository
{
    ICodeFirst CodeFirst { get; }

    /// <summary>
    /// Creates the database and the tables of the registered entity types when they do not exist.
    /// </summary>
    Task InitDatabaseAsync();

    /// <summary>
    /// Stores the entity, with CreationTime set to now when it is null.
    /// </summary>
    Task InsertAsync<T>(T entity, CancellationToken cancellationToken = default) where T : Entity;

    /// <summary>
    /// Stores the entities, with CreationTime set to now where it is null.
    /// </summary>
    Task InsertManyAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : Entity;

    /// <summary>
    /// Deletes every entity that matches predicate.
    /// </summary>
    Task DeleteAsync<T>(Expression<Func<T, bool>> predicate) where T : Entity;

    /// <summary>
    /// Returns page pageIndex (0-based) of the entities that match predicate, in the store's own
    /// order, and the count of all that match.
    /// </summary>
    Task<(IEnumerable<T>, long)> GetListAsync<T>(Expression<Func<T, bool>> predicate, int pageIndex, int pageSize, CancellationToken cancellationToken = default) where T : Entity;

    /// <summary>
    /// Same as above, sorted by what orderBy sets.
    /// </summary>
    Task<(IEnumerable<T>, long)> GetListAsync<T>(Expression<Func<T, bool>> predicate, Action<IOrderBy<T>> orderBy, int pageIndex, int pageSize, CancellationToken cancellationToken = default) where T : Entity;
}
