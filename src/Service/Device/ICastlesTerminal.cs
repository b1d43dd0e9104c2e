/*
 * The state a payment terminal reports: offline flag, serial number and IP address.
 */
namespace Service.Device
{
    public interface ICastlesTerminal
    {
        bool Offline { get; }
        string SerialNumber { get; }
        string IpAddress { get; }
    }
}
