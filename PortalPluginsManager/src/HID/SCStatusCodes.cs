namespace PortalPluginsManager.HID
{
    /// <summary>
    /// PC/SC result codes, as winscard returns them.
    /// </summary>
    public enum SCStatusCodes : uint
    {
        SCARD_S_SUCCESS = 0,
        SCARD_E_CANCELLED = 0x80100002,
        SCARD_E_TIMEOUT = 0x8010000A,
        SCARD_E_SERVICE_STOPPED = 0x8010001E,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
        SCARD_W_REMOVED_CARD = 0x80100069
    }
}
