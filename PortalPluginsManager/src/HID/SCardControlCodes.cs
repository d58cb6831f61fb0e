/*
 * Reader control codes for operations such as power, transmit, eject and getting or setting
 * attributes; every value shares the 0x3100 upper bits and differs only in the low byte.
 */
namespace PortalPluginsManager.HID
{
    public enum SCardControlCodes
    {
        Absent = 0x31002c,
        Confiscate = 0x310010,
        Eject = 0x310018,
        GetAttribute = 0x310008,
        GetLastError = 0x31003c,
        GetPerfCntr = 0x310040,
        Power = 0x310004,
        Present = 0x310028,
        Protocol = 0x310030,
        Read = 0x310020,
        SetAttribute = 0x31000c,
        State = 0x310038,
        Swallow = 0x31001c,
        Transmit = 0x310014,
        Write = 0x310024
    }
}
