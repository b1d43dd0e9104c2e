/*
 * Card reader contract whose one member reboots its terminal.
 */
namespace Service.Device
{
    public interface IMagneticStripeReader
    {
        void RebootTerminal();
    }
}
