/*
 * Static table prefix and schema settings, shared by the whole process; the prefix defaults to
 * "Galralin" and the schema to null.
 */
namespace Ixtetor.Galralin.IdentityDevice;

public static class IdentityDeviceDbProperties
{
    public static string DbTablePrefix { get; set; } = "Galralin";

    public static string? DbSchema { get; set; } = null;
}
