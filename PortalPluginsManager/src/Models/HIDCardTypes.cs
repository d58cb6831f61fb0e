/*
 * HID card format codes; PASSTHROUGH and ANY share 52, so they compare equal and cannot be told
 * apart.
 */
namespace PortalPluginsManager.Models
{
    public enum HIDCardTypes
    {
        H10301_26BIT_FC_CN = 0x10,
        H10302_37BIT_CN = 0x23,
        H10304_37BIT_FC_CN = 0x13,
        C1K_35BIT_CC_CN = 20,
        C1K_48BIT_CC_CN = 0x17,
        PASSTHROUGH = 52,
        UNKNOWN = 5,
        ANY = 52
    }
}
