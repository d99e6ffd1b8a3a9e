// Stand-in for nopCommerce (not the real framework): the linq2db data connection, repositories and async query terminals.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>A linq2db connection to the SQLite database, mapped by the stand-in's conventions.</summary>
public class NopDataConnection(string connectionString) : DataConnection(new DataOptions()
    .UseSQLite(connectionString, SQLiteProvider.Microsoft)
    .UseMappingSchema(NopMappingSchema.Instance))
{
}

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Table { get; }
    Task<TEntity> GetByIdAsync(int? id);
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);
    Task InsertAsync(TEntity entity, bool publishEvent = true);
    Task UpdateAsync(TEntity entity, bool publishEvent = true);
    Task DeleteAsync(TEntity entity, bool publishEvent = true);
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

// publishEvent is accepted for the callers' sake; the stand-in raises no per-entity events.
public class EntityRepository<TEntity>(NopDataConnection dataConnection) : IRepository<TEntity> where TEntity : BaseEntity
{
    public IQueryable<TEntity> Table => dataConnection.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id)
    {
        if (id is null or 0)
            return null;

        return await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);
    }

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || ids.Count == 0)
            return [];

        var found = (await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync()).ToDictionary(entity => entity.Id);
        return ids.Where(found.ContainsKey).Select(id => found[id]).ToList();
    }

    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        entity.Id = await dataConnection.InsertWithInt32IdentityAsync(entity);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await dataConnection.UpdateAsync(entity);
    }

    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // This stub always removes the row outright, even for entities with a Deleted flag such as
        // Order; nopCommerce sets the flag on such entities and updates the row instead.
        await dataConnection.DeleteAsync(entity);
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await LinqExtensions.DeleteAsync(dataConnection.GetTable<TEntity>(), predicate);
    }
}

/// <summary>Async terminals for IQueryable: linq2db's own when the query is a linq2db one, else run synchronously.</summary>
public static class AsyncIQueryableExtensions
{
    private static bool IsLinqToDb<T>(IQueryable<T> source) => source.Provider is LinqToDB.Internal.Async.IQueryProviderAsync;

    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
    {
        return IsLinqToDb(source) ? LinqToDB.Async.AsyncExtensions.ToListAsync(source) : Task.FromResult(source.ToList());
    }

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source)
    {
        return IsLinqToDb(source) ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source) : Task.FromResult(source.FirstOrDefault());
    }

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
    {
        return IsLinqToDb(source)
            ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate)
            : Task.FromResult(source.FirstOrDefault(predicate));
    }

    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source)
    {
        return IsLinqToDb(source) ? LinqToDB.Async.AsyncExtensions.AnyAsync(source) : Task.FromResult(source.Any());
    }

    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
    {
        return IsLinqToDb(source) ? LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate) : Task.FromResult(source.Any(predicate));
    }

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source)
    {
        return IsLinqToDb(source) ? LinqToDB.Async.AsyncExtensions.CountAsync(source) : Task.FromResult(source.Count());
    }

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
    {
        return IsLinqToDb(source) ? LinqToDB.Async.AsyncExtensions.CountAsync(source, predicate) : Task.FromResult(source.Count(predicate));
    }

    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        // A negative page index is read as page 0, and the skip is capped at int.MaxValue, so page
        // 3 of size 10 skips 30 rows. A null source throws here, where nopCommerce returns an
        // empty page.
        pageIndex = Math.Max(pageIndex, 0);
        pageSize = Math.Max(pageSize, 1);

        var totalCount = await source.CountAsync();
        var items = await source.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize).ToListAsync();
        return new PagedList<T>(items, pageIndex, pageSize, totalCount);
    }
}
