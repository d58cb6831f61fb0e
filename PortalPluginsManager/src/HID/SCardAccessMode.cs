/*
 * Access modes for a card connection: exclusive, shared or direct.
 */
namespace PortalPluginsManager.HID
{
    public enum SCardAccessMode
    {
        Direct = 3,
        Exclusive = 1,
        Shared = 2
    }
}
