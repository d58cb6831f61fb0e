/*
 * Actions taken on the card at disconnect, from leaving it to confiscating it.
 */
namespace PortalPluginsManager.HID
{
    public enum SCardDisposition
    {
        Confiscate = 4,
        EjectCard = 3,
        LeaveCard = 0,
        ResetCard = 1,
        UnpowerCard = 2
    }
}
