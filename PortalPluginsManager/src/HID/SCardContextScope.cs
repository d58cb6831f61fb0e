/*
 * Context scopes, ordered User, Terminal, System from zero upward.
 */
namespace PortalPluginsManager.HID
{
    public enum SCardContextScope
    {
        System = 2,
        Terminal = 1,
        User = 0
    }
}
