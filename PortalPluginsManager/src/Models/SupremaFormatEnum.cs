/*
 * Template type codes: three consecutive values starting at 0x7d1.
 */
namespace PortalPluginsManager.Models
{
    public enum SupremaFormatEnum
    {
        UFM_TEMPLATE_TYPE_SUPREMA = 0x7d1,
        UFM_TEMPLATE_TYPE_ISO19794_2 = 0x7d2,
        UFM_TEMPLATE_TYPE_ANSI378 = 0x7d3
    }
}
