/*
 * Card type codes; MIFARE_1K and MIFARE_4K share the value 9, so they compare equal.
 */
namespace PortalPluginsManager.Models
{
    public enum CardTypes
    {
        FELICA = 13,
        MIFARE_1K = 9,
        MIFARE_4K = 9,
        PIN = 7,
        SLIM_TAG = 1,
        GENERAL_13_56_MHZ = 14
    }
}
