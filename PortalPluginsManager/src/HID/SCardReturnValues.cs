/*
 * SCARD_S_SUCCESS is zero; the uint base is needed because the other code does not fit in an int.
 */
namespace PortalPluginsManager.HID
{
    public enum SCardReturnValues : uint
    {
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002e,
        SCARD_S_SUCCESS = 0
    }
}
