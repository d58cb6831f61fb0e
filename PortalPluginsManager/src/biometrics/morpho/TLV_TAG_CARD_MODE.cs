namespace PortalPluginsManager.biometrics.morpho
{
    /// <summary>
    /// Only PKS and PIN_THEN_PK make the TLV constructor add fingerprint templates.
    /// </summary>
    public enum TLV_TAG_CARD_MODE
    {
        TAG_CARD_MODE_ID_ONLY = 1,
        TAG_CARD_MODE_PKS = 2, // Preservation of sequence
        TAG_CARD_MODE_PIN = 10, // PIN code with no biometric comparison
        TAG_CARD_MODE_PIN_THEN_PK = 12 // PIN code, followed by PK comparison
    }
}
