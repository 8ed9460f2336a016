/*
 * Gives repository tests a started module on their own SQLite database file in a fresh temp
 * folder. The constructor points the GalralinIdentity connection string at that file, registers
 * the modules reached from the EF Core module and creates the schema. Subclasses then run each
 * piece of work through InScope, so every call gets a new DI scope. Dispose tears this down in
 * reverse order.
 */
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;
using Ixtetor.Galralin.Modularity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

/// <summary>
/// Starts the module as the example host does, on a SQLite file in a temp folder, with the schema created.
/// </summary>
public abstract class StartedModule<TEntity, TRepository> : IDisposable
    where TEntity : class, IEntity<Guid>
    where TRepository : IRepository<TEntity, Guid>
{
    /// <summary>
    /// Field initializers run before the constructor body, so the folder exists when the connection
    /// string is built from it.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private readonly ServiceProvider _provider;

    protected StartedModule()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:GalralinIdentity"] = $"Data Source={Path.Combine(_folder.FullName, "test.db")}"
            })
            .Build());
        services.AddGalralinModules(typeof(IdentityDeviceEntityFrameworkCoreModule));
        _provider = services.BuildServiceProvider();
        // The schema is created in a short-lived scope that is disposed straight away, so no
        // DbContext stays open after construction.
        using var scope = NewScope();
        scope.ServiceProvider.GetRequiredService<IdentityDeviceDbContext>().Database.EnsureCreated();
    }

    protected IServiceScope NewScope() => _provider.CreateScope();

    /// <summary>
    /// Runs the work on the repository of a new DI scope, as a host does for each request.
    /// </summary>
    protected async Task<T> InScope<T>(Func<TRepository, Task<T>> work)
    {
        using var scope = NewScope();
        return await work(scope.ServiceProvider.GetRequiredService<TRepository>());
    }

    /// <summary>
    /// Wraps work that returns nothing with a dummy true, so the generic overload still owns the
    /// scope.
    /// </summary>
    protected Task InScope(Func<TRepository, Task> work) => InScope(async r =>
    {
        await work(r);
        return true;
    });

    protected Task Seed(params TEntity[] entities) => InScope(async r =>
    {
        foreach (var entity in entities)
        {
            // Entities are inserted in the order given, all inside one scope.
            await r.InsertAsync(entity, autoSave: true);
        }
    });

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled connections can keep the database file open, so they are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        _folder.Delete(true);
    }
}
