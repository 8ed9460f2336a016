/*
 * Default sort for activation lists, newest first; true prefixes "DeviceActivation." to the
 * column.
 */
namespace Ixtetor.Galralin.IdentityDevice.Devices;

public static class DeviceActivationConsts
{
    public static string GetDefaultSorting(bool withEntityName)
    {
        return (withEntityName ? "DeviceActivation." : string.Empty) + "CreationTime desc";
    }
}
