/*
 * Kinds of device; Unknown is 0, so a Device whose Type is never set reads as Unknown.
 */
namespace Ixtetor.Galralin.IdentityDevice.Devices;

public enum DeviceType
{
    Unknown = 0,
    Phone = 1,
    Tablet = 2,
    Desktop = 3,
    Web = 4
}
