/*
 * A device activation record: a copy of the device's name, OS, model and type, linked to a Device
 * only by the DeviceId string. It also has a RefId, which the tests require to be unique across
 * all rows, and a status.
 */
using Ixtetor.Galralin.Domain.Entities;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivation : Entity<Guid>, IHasCreationTime
{
    public Guid? TenantId { get; set; }

    public Guid UserId { get; set; }

    public string DeviceId { get; set; } = null!;

    public string DeviceName { get; set; } = null!;

    public string DeviceOs { get; set; } = null!;

    public string DeviceModel { get; set; } = null!;

    public DeviceType DeviceType { get; set; }

    public string RefId { get; set; } = null!;

    public DeviceActivationStatus Status { get; set; }

    public DateTime CreationTime { get; set; }
}
