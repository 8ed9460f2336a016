// Stand-in for the Galralin framework: DbContext base, context provider and registration, on EF Core with SQLite.
using System.Reflection;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Modularity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.EntityFrameworkCore
{
    public interface IEfCoreDbContext
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : class;

        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public abstract class GalralinDbContext<TDbContext>(DbContextOptions<TDbContext> options)
        : DbContext(options), IEfCoreDbContext
        where TDbContext : DbContext
    {
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
            CancellationToken cancellationToken = default)
        {
            foreach (var entry in ChangeTracker.Entries<IHasCreationTime>())
            {
                if (entry.State == EntityState.Added && entry.Entity.CreationTime == default)
                {
                    entry.Entity.CreationTime = DateTime.Now;
                }
            }

            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
    }

    public interface IDbContextProvider<TDbContext>
        where TDbContext : IEfCoreDbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    /// <summary>
    /// Gives the context of the DI scope that resolved it.
    /// </summary>
    public class ScopedDbContextProvider<TDbContext>(IServiceProvider serviceProvider) : IDbContextProvider<TDbContext>
        where TDbContext : IEfCoreDbContext
    {
        public Task<TDbContext> GetDbContextAsync()
        {
            return Task.FromResult(serviceProvider.GetRequiredService<TDbContext>());
        }
    }

    public class GalralinEntityFrameworkCoreModule : GalralinModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IDbContextProvider<>), typeof(ScopedDbContextProvider<>));
        }
    }

    public class GalralinDbContextRegistrationOptions(IServiceCollection services)
    {
        public GalralinDbContextRegistrationOptions AddRepository<TEntity, TRepository>()
            where TEntity : class
            where TRepository : class
        {
            services.AddTransient<TRepository>();
            foreach (var serviceType in typeof(TRepository).GetInterfaces())
            {
                services.AddTransient(serviceType, sp => sp.GetRequiredService<TRepository>());
            }

            return this;
        }
    }

    public static class GalralinDbContextServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the context on SQLite with the connection string that its [ConnectionStringName]
        /// names, under its own type and each of its interfaces that extend IEfCoreDbContext.
        /// </summary>
        public static IServiceCollection AddGalralinDbContext<TDbContext>(this IServiceCollection services,
            Action<GalralinDbContextRegistrationOptions> optionsBuilder)
            where TDbContext : DbContext, IEfCoreDbContext
        {
            var connectionStringName = typeof(TDbContext).GetCustomAttribute<ConnectionStringNameAttribute>()!.Name;
            services.AddDbContext<TDbContext>((sp, options) =>
                options.UseSqlite(sp.GetRequiredService<IConfiguration>().GetConnectionString(connectionStringName)));
            foreach (var contextType in typeof(TDbContext).GetInterfaces()
                         .Where(i => i != typeof(IEfCoreDbContext) && typeof(IEfCoreDbContext).IsAssignableFrom(i)))
            {
                services.AddScoped(contextType, sp => sp.GetRequiredService<TDbContext>());
            }

            optionsBuilder(new GalralinDbContextRegistrationOptions(services));
            return services;
        }
    }
}

namespace Ixtetor.Galralin.EntityFrameworkCore.Modeling
{
    public static class GalralinEntityTypeBuilderExtensions
    {
        /// <summary>
        /// Maps what the base types add: the CreationTime column of IHasCreationTime.
        /// </summary>
        public static void ConfigureByConvention(this EntityTypeBuilder b)
        {
            if (typeof(IHasCreationTime).IsAssignableFrom(b.Metadata.ClrType))
            {
                b.Property(nameof(IHasCreationTime.CreationTime)).IsRequired()
                    .HasColumnName(nameof(IHasCreationTime.CreationTime));
            }
        }
    }
}
