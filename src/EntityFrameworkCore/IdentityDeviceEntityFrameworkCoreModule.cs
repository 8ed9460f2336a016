/*
 * Registers the device module's EF Core context with the service container and binds the Device
 * and DeviceActivation entities to their custom EF Core repositories; ApnToken gets no custom
 * repository here.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.EntityFrameworkCore;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;

[DependsOn(
    typeof(IdentityDeviceDomainModule),
    typeof(GalralinEntityFrameworkCoreModule))]
public class IdentityDeviceEntityFrameworkCoreModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddGalralinDbContext<IdentityDeviceDbContext>(options =>
        {
            options.AddRepository<Device, EfCoreDeviceRepository>();
            options.AddRepository<DeviceActivation, EfCoreDeviceActivationRepository>();
        });
    }
}
