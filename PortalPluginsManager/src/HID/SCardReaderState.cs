/*
 * Reader states, from Unknown at zero through Specific at six.
 */
namespace PortalPluginsManager.HID
{
    public enum SCardReaderState
    {
        Absent = 1,
        Negotiable = 5,
        Powered = 4,
        Present = 2,
        Specific = 6,
        Swallowed = 3,
        Unknown = 0
    }
}
