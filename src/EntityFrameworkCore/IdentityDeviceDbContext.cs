/*
 * Maps the device module's three entities (Device, DeviceActivation and ApnToken) onto tables
 * through an EF Core context. When the model is built, the base configuration runs first and then
 * ConfigureIdentityDevice. That method names each table from a shared prefix and schema, sets
 * column names, required flags and length limits, and adds indexes. Devices and activations are
 * both indexed by user plus device identifier, and each activation's RefId must be unique.
 */
using Microsoft.EntityFrameworkCore;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.EntityFrameworkCore;
using Ixtetor.Galralin.EntityFrameworkCore.Modeling;
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;

/// <summary>
/// Both this module and the core identity tables resolve the connection string by the name
/// "GalralinIdentity", so they share one database unless that name is mapped separately.
/// </summary>
[ConnectionStringName("GalralinIdentity")]
public class IdentityDeviceDbContext : GalralinDbContext<IdentityDeviceDbContext>, IIdentityDeviceDbContext
{
    /// <summary>
    /// The null-forgiving initializers only silence nullable warnings; EF Core assigns these set
    /// properties when the context is constructed.
    /// </summary>
    public DbSet<Device> Devices { get; set; } = null!;
    public DbSet<DeviceActivation> DeviceActivations { get; set; } = null!;
    public DbSet<ApnToken> ApnTokens { get; set; } = null!;

    public IdentityDeviceDbContext(DbContextOptions<IdentityDeviceDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // The base configuration runs first, so the module's mappings below are applied on top of
        // whatever the base context sets up.
        base.OnModelCreating(builder);
        builder.ConfigureIdentityDevice();
    }
}

public static class IdentityDeviceDbContextModelCreatingExtensions
{
    public static void ConfigureIdentityDevice(this ModelBuilder builder)
    {
        Check.NotNull(builder, nameof(builder));

        builder.Entity<Device>(b =>
        {
            // All three tables take the same prefix and schema from IdentityDeviceDbProperties, so
            // changing either value moves every table in this module.
            b.ToTable(IdentityDeviceDbProperties.DbTablePrefix + "Devices", IdentityDeviceDbProperties.DbSchema);
            b.ConfigureByConvention();
            b.Property(x => x.TenantId).HasColumnName(nameof(Device.TenantId));
            b.Property(x => x.UserId).HasColumnName(nameof(Device.UserId));
            // The 512-character limit matches DeviceActivation.DeviceId, so an identifier stored
            // in one table also fits the other.
            b.Property(x => x.DeviceId).HasColumnName(nameof(Device.DeviceId)).IsRequired().HasMaxLength(512);
            b.Property(x => x.Name).HasColumnName(nameof(Device.Name)).IsRequired().HasMaxLength(64);
            b.Property(x => x.Os).HasColumnName(nameof(Device.Os)).IsRequired().HasMaxLength(64);
            b.Property(x => x.Model).HasColumnName(nameof(Device.Model)).IsRequired().HasMaxLength(128);
            b.Property(x => x.Type).HasColumnName(nameof(Device.Type));
            b.Property(x => x.IsActive).HasColumnName(nameof(Device.IsActive));
            b.Property(x => x.OtherInfo).HasColumnName(nameof(Device.OtherInfo));
            b.Property(x => x.LastAccessTime).HasColumnName(nameof(Device.LastAccessTime));
            b.Property(x => x.IsMain).HasColumnName(nameof(Device.IsMain));
            // Neither index is unique, so the same (UserId, DeviceId) pair can be stored more than
            // once; the indexes only speed up lookups by user and device, or by user and active
            // flag.
            b.HasIndex(x => new { x.UserId, x.DeviceId });
            b.HasIndex(x => new { x.UserId, x.IsActive });
        });

        builder.Entity<DeviceActivation>(b =>
        {
            b.ToTable(IdentityDeviceDbProperties.DbTablePrefix + "DeviceActivations", IdentityDeviceDbProperties.DbSchema);
            b.ConfigureByConvention();
            b.Property(x => x.TenantId).HasColumnName(nameof(DeviceActivation.TenantId));
            b.Property(x => x.UserId).HasColumnName(nameof(DeviceActivation.UserId));
            b.Property(x => x.DeviceId).HasColumnName(nameof(DeviceActivation.DeviceId)).IsRequired().HasMaxLength(512);
            b.Property(x => x.RefId).HasColumnName(nameof(DeviceActivation.RefId)).IsRequired().HasMaxLength(64);
            b.Property(x => x.Status).HasColumnName(nameof(DeviceActivation.Status));
            b.HasIndex(x => new { x.UserId, x.DeviceId });
            // Inserting or updating an activation with a RefId that is already stored fails at the
            // database.
            b.HasIndex(x => x.RefId).IsUnique();
        });

        builder.Entity<ApnToken>(b =>
        {
            b.ToTable(IdentityDeviceDbProperties.DbTablePrefix + "ApnTokens", IdentityDeviceDbProperties.DbSchema);
            b.ConfigureByConvention();
            // Token is required but has no length limit, so its column type falls back to the
            // provider's default for strings.
            b.Property(x => x.Token).HasColumnName(nameof(ApnToken.Token)).IsRequired();
        });
    }
}
