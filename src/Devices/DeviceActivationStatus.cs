/*
 * States of a DeviceActivation; Pending is 0, so a record created without a Status is Pending.
 */
namespace Ixtetor.Galralin.IdentityDevice.Devices;

public enum DeviceActivationStatus
{
    Pending = 0,
    Activated = 1,
    Rejected = 2
}
