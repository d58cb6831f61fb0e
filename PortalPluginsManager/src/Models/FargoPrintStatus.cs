/*
 * Print result: SUCCESS is one, FAILURE zero, UNKNOWN minus one.
 */
namespace PortalPluginsManager.Models
{
    public enum FargoPrintStatus
    {
        SUCCESS = 1,
        FAILURE = 0,
        UNKNOWN = -1
    }
}
