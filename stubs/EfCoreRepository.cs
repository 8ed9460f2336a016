// Stand-in for the Galralin framework: the EF Core repository base.
using System.Linq.Expressions;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.Domain.Repositories.EntityFrameworkCore;

public abstract class EfCoreRepository<TDbContext, TEntity, TKey>(IDbContextProvider<TDbContext> dbContextProvider)
    : IRepository<TEntity, TKey>
    where TDbContext : IEfCoreDbContext
    where TEntity : class, IEntity<TKey>
{
    protected virtual Task<TDbContext> GetDbContextAsync()
    {
        return dbContextProvider.GetDbContextAsync();
    }

    protected virtual async Task<DbSet<TEntity>> GetDbSetAsync()
    {
        return (await GetDbContextAsync().ConfigureAwait(false)).Set<TEntity>();
    }

    public virtual async Task<IQueryable<TEntity>> GetQueryableAsync()
    {
        return await GetDbSetAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// No details are configured for these entities, so this is the plain set.
    /// </summary>
    public virtual Task<IQueryable<TEntity>> WithDetailsAsync()
    {
        return GetQueryableAsync();
    }

    protected virtual CancellationToken GetCancellationToken(CancellationToken preferredValue = default)
    {
        return preferredValue;
    }

    public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true,
        CancellationToken cancellationToken = default)
    {
        return await FindAsync(predicate, includeDetails, cancellationToken).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"There is no such {typeof(TEntity).Name}.");
    }

    public virtual async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true,
        CancellationToken cancellationToken = default)
    {
        return await (await GetListQueryAsync(predicate, includeDetails).ConfigureAwait(false))
            .FirstOrDefaultAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false);
    }

    public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate,
        bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        return await (await GetListQueryAsync(predicate, includeDetails).ConfigureAwait(false))
            .ToListAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false);
    }

    public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true,
        CancellationToken cancellationToken = default)
    {
        return await (await GetDbSetAsync().ConfigureAwait(false))
                   .FindAsync([id], GetCancellationToken(cancellationToken)).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"There is no {typeof(TEntity).Name} with id {id}.");
    }

    public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        var dbContext = await GetDbContextAsync().ConfigureAwait(false);
        await dbContext.Set<TEntity>().AddAsync(entity, GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        return await SaveIfAsync(dbContext, entity, autoSave, cancellationToken).ConfigureAwait(false);
    }

    public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        var dbContext = await GetDbContextAsync().ConfigureAwait(false);
        dbContext.Set<TEntity>().Update(entity);
        return await SaveIfAsync(dbContext, entity, autoSave, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IQueryable<TEntity>> GetListQueryAsync(Expression<Func<TEntity, bool>> predicate,
        bool includeDetails)
    {
        var query = includeDetails
            ? await WithDetailsAsync().ConfigureAwait(false)
            : await GetQueryableAsync().ConfigureAwait(false);
        return query.Where(predicate);
    }

    private async Task<TEntity> SaveIfAsync(TDbContext dbContext, TEntity entity, bool autoSave,
        CancellationToken cancellationToken)
    {
        if (autoSave)
        {
            await dbContext.SaveChangesAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        }

        return entity;
    }
}
