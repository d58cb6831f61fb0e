/*
 * Format choice between dual, low tag and high tag, with dual as zero.
 */
namespace PortalPluginsManager.Models
{
    public enum MDEFormatEnum
    {
        DUAL = 0,
        LOW_TAG = 1,
        HIGH_TAG = 2
    }
}
