/*
 * Holds one ApnToken string under a Guid key; DeleteApnTokensAsync removes these rows by that
 * string.
 */
using Ixtetor.Galralin.Domain.Entities;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class ApnToken : Entity<Guid>
{
    public string Token { get; set; } = null!;
}
