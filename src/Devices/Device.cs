/*
 * A device registered to a user under a Guid key, where DeviceId is the caller's own identifier
 * and the repository tests store one user with two rows of the same DeviceId. CreationTime comes
 * from IHasCreationTime and is filled on save when left at default.
 */
using Ixtetor.Galralin.Domain.Entities;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class Device : Entity<Guid>, IHasCreationTime
{
    public Guid? TenantId { get; set; }

    public Guid UserId { get; set; }

    public string DeviceId { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Os { get; set; } = null!;

    public string Model { get; set; } = null!;

    public DeviceType Type { get; set; }

    public bool IsActive { get; set; }

    public string? OtherInfo { get; set; }

    public DateTime? LastAccessTime { get; set; }

    public bool IsMain { get; set; }

    public DateTime CreationTime { get; set; }
}
