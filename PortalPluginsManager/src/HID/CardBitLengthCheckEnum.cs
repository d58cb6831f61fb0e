/*
 * Card bit lengths; each value equals the bit count in its name, and both 37-bit names share 0x25.
 */
namespace PortalPluginsManager.HID
{
    public enum CardBitLengthCheckEnum
    {
        H10301_26BIT = 0x1a,
        H10302_37BIT = 0x25,
        H10302_H10304_37BIT = 0x25,
        C1K_35BIT = 0x23,
        C1K_48BIT = 0x30,
        UNKNOWN = 5
    }
}
