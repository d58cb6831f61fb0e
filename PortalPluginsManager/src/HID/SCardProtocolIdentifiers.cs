/*
 * Protocol flags; Optimal and Undefined are both zero, and Default sets only the top bit.
 */
namespace PortalPluginsManager.HID
{
    using System;

    [Flags]
    public enum SCardProtocolIdentifiers
    {
        Default = -2147483648,
        Optimal = 0,
        Raw = 0x10000,
        T0 = 1,
        T1 = 2,
        Undefined = 0
    }
}
