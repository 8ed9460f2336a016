// The host's part: starts the module on a SQLite file, creates the schema and uses the repositories.
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;
using Ixtetor.Galralin.Modularity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var databaseFile = Path.Combine(Path.GetTempPath(), "identity-device-example.db");
// Removes the file of an earlier run, so EnsureCreatedAsync below builds a fresh schema and the
// inserts meet no old rows; File.Delete does nothing when the file is absent.
File.Delete(databaseFile);

var services = new ServiceCollection();
// GetConnectionString reads the ConnectionStrings section, so this key gives the connection string
// named GalralinIdentity.
services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["ConnectionStrings:GalralinIdentity"] = $"Data Source={databaseFile}"
    })
    .Build());
// Registers the services of the EF Core module, from which the context and both repositories below
// are resolved.
services.AddGalralinModules(typeof(IdentityDeviceEntityFrameworkCoreModule));
await using var provider = services.BuildServiceProvider();

var userId = Guid.NewGuid();
using (var scope = provider.CreateScope())
{
    // EnsureCreatedAsync makes the tables from the model without migrations; it must run before
    // the first insert.
    await scope.ServiceProvider.GetRequiredService<IdentityDeviceDbContext>().Database.EnsureCreatedAsync();
    var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
    // autoSave: true saves each insert at once; nothing else in this scope calls SaveChanges.
    await devices.InsertAsync(new Device
    {
        UserId = userId, DeviceId = "phone-1", Name = "Phone", Os = "Android 15", Model = "Pixel 9",
        Type = DeviceType.Phone, IsActive = true
    }, autoSave: true);
    await devices.InsertAsync(new Device
    {
        UserId = userId, DeviceId = "tablet-1", Name = "Tablet", Os = "iPadOS 18", Model = "iPad Air",
        Type = DeviceType.Tablet
    }, autoSave: true);
    // The activation points at tablet-1 only through the DeviceId string; RefId is the value that
    // FindByRefIdAsync reads back below.
    await scope.ServiceProvider.GetRequiredService<IDeviceActivationRepository>().InsertAsync(new DeviceActivation
    {
        UserId = userId, DeviceId = "tablet-1", DeviceName = "Tablet", DeviceOs = "iPadOS 18",
        DeviceModel = "iPad Air", DeviceType = DeviceType.Tablet, RefId = "ACT-0001",
        Status = DeviceActivationStatus.Pending
    }, autoSave: true);
}

// Reads use a second scope, after the first has saved and been disposed.
using (var scope = provider.CreateScope())
{
    var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
    var found = await devices.FindAsync(userId, "phone-1");
    Console.WriteLine($"FindAsync: {found.DeviceId} {found.Name} {found.Os} active={found.IsActive}");

    var list = await devices.GetListAsync(userId: userId);
    Console.WriteLine($"GetListAsync: {list.Count} of {await devices.GetCountAsync(userId: userId)}");
    foreach (var device in list)
    {
        // CreationTime was not set on insert, so this prints the value the save stored.
        Console.WriteLine(
            $"  {device.DeviceId} {device.Name} {device.Type} created {device.CreationTime:yyyy-MM-dd HH:mm:ss}");
    }

    var activation = await scope.ServiceProvider.GetRequiredService<IDeviceActivationRepository>()
        .FindByRefIdAsync("ACT-0001");
    Console.WriteLine($"FindByRefIdAsync: {activation.RefId} {activation.DeviceId} {activation.Status}");
}
