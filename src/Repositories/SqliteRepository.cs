/*
 * Stores and reads the registered entity types through Entity Framework Core on SQLite. The model
 * is built from the types registered through CodeFirst, and the options that hold it are cached
 * until a new type is added. Every operation gets a context from CreateContext and disposes it
 * before it returns. Types must be registered before a context uses them, and InitDatabaseAsync
 * creates their tables. GetListAsync counts the matches before it sorts and pages them, so the
 * count covers every page.
 */
using Garretor.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Repositories;

/// <summary>
/// Stores the registered entity types in a SQLite database. Every call opens a context of its own,
/// so the purge timer and concurrent saves and queries never share one.
/// </summary>
public class SqliteRepository : IRepository, ICodeFirst
{
    private readonly string _connectionString;
    /// <summary>
    /// A set, so registering the same type twice changes nothing.
    /// </summary>
    private readonly HashSet<Type> _entityTypes = new();
    /// <summary>
    /// Null means that the next CreateContext builds the model again.
    /// </summary>
    private DbContextOptions _options;

    /// <param name="connectionString">For example "Data Source=records.db".</param>
    public SqliteRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public ICodeFirst CodeFirst => this;

    public void AddEntity<T>() where T : Entity
    {
        // Add returns false for a type that is already there, which keeps the cached options.
        if (_entityTypes.Add(typeof(T)))
            _options = null;
    }

    /// <summary>
    /// The model holds the registered entity types; it is built again only after a new one is added.
    /// </summary>
    private DbContext CreateContext()
    {
        // Reads the field once, so the null check and the options it returns are the same value
        // even if AddEntity clears the field in the meantime.
        var options = _options;
        if (options == null)
        {
            // The SQLite convention set applies Entity Framework's conventions: the Id property
            // becomes the key, and a long key is generated by the database on insert.
            var modelBuilder = new ModelBuilder(SqliteConventionSetBuilder.Build());
            foreach (var entityType in _entityTypes)
                modelBuilder.Entity(entityType);
            _options = options = new DbContextOptionsBuilder()
                .UseSqlite(_connectionString)
                .UseModel(modelBuilder.FinalizeModel())
                .Options;
        }
        return new DbContext(options);
    }

    public async Task InitDatabaseAsync()
    {
        await using var context = CreateContext();
        // EnsureCreatedAsync does nothing when the database already exists, so a type registered
        // after the first call gets no table from a later call.
        await context.Database.EnsureCreatedAsync();
    }

    public Task InsertAsync<T>(T entity, CancellationToken cancellationToken = default) where T : Entity
    {
        // Goes through the same path as many inserts, with an array of one.
        return InsertManyAsync(new[] { entity }, cancellationToken);
    }

    public async Task InsertManyAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : Entity
    {
        await using var context = CreateContext();
        foreach (var entity in entities)
        {
            // Only fills a missing time, so a CreationTime set by the caller is stored as given.
            entity.CreationTime ??= DateTime.Now;
            context.Add(entity);
        }
        // A single SaveChanges stores them all together and then writes each generated Id back
        // into its entity.
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync<T>(Expression<Func<T, bool>> predicate) where T : Entity
    {
        await using var context = CreateContext();
        // Runs one DELETE in the database without loading the rows. No cancellation token is
        // passed.
        await context.Set<T>().Where(predicate).ExecuteDeleteAsync();
    }

    public Task<(IEnumerable<T>, long)> GetListAsync<T>(Expression<Func<T, bool>> predicate, int pageIndex, int pageSize, CancellationToken cancellationToken = default) where T : Entity
    {
        return GetListAsync(predicate, null, pageIndex, pageSize, cancellationToken);
    }

    public async Task<(IEnumerable<T>, long)> GetListAsync<T>(Expression<Func<T, bool>> predicate, Action<IOrderBy<T>> orderBy, int pageIndex, int pageSize, CancellationToken cancellationToken = default) where T : Entity
    {
        await using var context = CreateContext();
        // No tracking, because the entities outlive the context that is disposed on return.
        var query = context.Set<T>().AsNoTracking().Where(predicate);
        // Counted before Skip and Take, so it is the total number of matches, not the size of the
        // page.
        var count = await query.LongCountAsync(cancellationToken);
        var order = new QueryOrderBy<T>(query);
        orderBy?.Invoke(order);
        // For example, pageIndex 1 and pageSize 2 skip 2 rows and take up to 2, so with 3 matches
        // only the third row is returned.
        var page = await order.Query.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync(cancellationToken);
        return (page, count);
    }

    /// <summary>
    /// Applies Asc and Desc to a query: OrderBy on the first call, ThenBy on the later ones.
    /// </summary>
    private class QueryOrderBy<T> : IOrderBy<T>
    {
        private readonly IQueryable<T> _query;
        /// <summary>
        /// Stays null until the first Asc or Desc call.
        /// </summary>
        private IOrderedQueryable<T> _ordered;

        public QueryOrderBy(IQueryable<T> query)
        {
            _query = query;
        }

        /// <summary>
        /// Without any sort call, the filtered query is paged in the store's own order.
        /// </summary>
        public IQueryable<T> Query => _ordered ?? _query;

        public IOrderBy<T> Asc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            // For example, Desc(CreationTime) then Desc(Id) gives
            // OrderByDescending(CreationTime).ThenByDescending(Id).
            _ordered = _ordered == null ? _query.OrderBy(keySelector) : _ordered.ThenBy(keySelector);
            return this;
        }

        public IOrderBy<T> Desc<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            _ordered = _ordered == null ? _query.OrderByDescending(keySelector) : _ordered.ThenByDescending(keySelector);
            return this;
        }
    }
}
