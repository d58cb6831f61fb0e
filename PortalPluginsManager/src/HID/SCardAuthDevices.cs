/*
 * Bit flags for a reader's authentication devices; NoDevices is zero, so flags combine with
 * bitwise OR.
 */
namespace PortalPluginsManager.HID
{
    using System;

    [Flags]
    public enum SCardAuthDevices
    {
        Display = 0x80,
        EncryptedInput = 0x8000,
        Fingerprint = 8,
        Image = 0x20,
        Keyboard = 4,
        NoDevices = 0,
        Numeric = 2,
        ReservedFU = 1,
        Retinal = 0x10,
        Voice = 0x40
    }
}
