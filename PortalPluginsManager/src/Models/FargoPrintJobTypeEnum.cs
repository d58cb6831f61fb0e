/*
 * Printer job kinds; PRINT_ONLY is zero, and the two kinds without printing are negative.
 */
namespace PortalPluginsManager.Models
{
    public enum FargoPrintJobTypeEnum
    {
        MAGENCODE_ONLY = -2,
        SCAN_ONLY = -1,
        PRINT_ONLY = 0,
        PRINT_SCAN = 1,
        PRINT_MAGENCODE = 2
    }
}
