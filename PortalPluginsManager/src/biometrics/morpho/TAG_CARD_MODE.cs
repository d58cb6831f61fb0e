/*
 * Builds the tag "35" card mode field: length 1, then the enum's integer value written as at least
 * two decimal digits.
 */
namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_CARD_MODE
    {
        private static string TAG_CARD_MODE_TLV = "35";

        public static string GetTAG_CARD_MODE(TLV_TAG_CARD_MODE CARD_MODE)
        {
            string tagCardMode = TAG_CARD_MODE_TLV + TLV.formatLengthLittleEndian(1) + ((int)CARD_MODE).ToString("00");

            return tagCardMode;
        }
    }
}
