/*
 * Default sort for Device lists, newest first; true prefixes "Device." to the column.
 */
namespace Ixtetor.Galralin.IdentityDevice.Devices;

public static class DeviceConsts
{
    public static string GetDefaultSorting(bool withEntityName)
    {
        return (withEntityName ? "Device." : string.Empty) + "CreationTime desc";
    }
}
