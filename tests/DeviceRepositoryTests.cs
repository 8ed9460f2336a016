using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class DeviceRepositoryTests : StartedModule<Device, IDeviceRepository>
{
    private static readonly Guid UserA = Guid.NewGuid();
    private static readonly Guid UserB = Guid.NewGuid();

    private static Device NewDevice(Guid userId, string deviceId, DateTime created = default, string name = "Phone",
        string os = "Android", string model = "Pixel", DeviceType type = DeviceType.Phone, bool isActive = true)
    {
        return new Device
        {
            UserId = userId, DeviceId = deviceId, Name = name, Os = os, Model = model, Type = type,
            IsActive = isActive, CreationTime = created
        };
    }

    private static string[] DeviceIds(IEnumerable<Device> devices) => devices.Select(d => d.DeviceId).ToArray();

    [Fact]
    public async Task InsertedDevice_IsReadBackInANewScope()
    {
        await Seed(NewDevice(UserA, "phone-1", name: "Work phone"));

        var device = await InScope(r => r.GetAsync(UserA, "phone-1"));

        Assert.Equal("Work phone", device.Name);
        Assert.NotEqual(default, device.CreationTime);
    }
}
