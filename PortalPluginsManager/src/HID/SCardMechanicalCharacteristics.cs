/*
 * Flags for what a reader can do mechanically with a card.
 */
namespace PortalPluginsManager.HID
{
    using System;

    [Flags]
    public enum SCardMechanicalCharacteristics
    {
        Captures = 4,
        Ejects = 2,
        None = 0,
        Swallows = 1
    }
}
