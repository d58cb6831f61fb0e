/*
 * Print job actions, from CANCEL_JOB at zero to SCAN_WRITE_WAIT at five.
 */
namespace PortalPluginsManager.Models
{
    public enum PrintJobTypeEnum
    {
        CANCEL_JOB = 0,
        SCAN_ONLY = 1,
        SCAN_WAIT = 2,
        PRINT_JOB = 3,
        SCAN_WRITE_ONLY = 4,
        SCAN_WRITE_WAIT = 5
    }
}
