/*
 * Codes for smart card library failures, from InvalidAPDU at 0 to DriverIncompatible at 5.
 */
namespace PortalPluginsManager.HID
{
    public enum SCLibExceptionCode
    {
        CardCommunicationError = 2,
        CardWithdrawn = 1,
        DriverError = 3,
        DriverException = 4,
        DriverIncompatible = 5,
        InvalidAPDU = 0
    }
}
