namespace PortalPluginsManager.HID
{
    /// <summary>
    /// Reader states of SCardGetStatusChange.
    /// </summary>
    public enum SCStates
    {
        Unaware = 0
    }
}
