using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.EntityFrameworkCore;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore
{
    /// <summary>
    /// Resolves its connection by the "GalralinIdentity" name, so devices share the identity database
    /// connection.
    /// </summary>
    [ConnectionStringName("GalralinIdentity")]
    public interface IIdentityDeviceDbContext : IEfCoreDbContext
    {
        /// <summary>
        /// Devices and their activations are exposed as separate sets.
        /// </summary>
        DbSet<Device> Devices { get; set; }
        DbSet<DeviceActivation> DeviceActivations { get; set; }
        DbSet<ApnToken> ApnTokens { get; set; }
    }
}
