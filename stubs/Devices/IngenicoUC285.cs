// Stand-in for the Ingenico UC285 card reader: a reboot is logged and counted.
using NLog;

namespace Service.Device
{
    public class IngenicoUC285 : IMagneticStripeReader
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public string Port { get; private set; }
        public int RebootCount { get; private set; }

        public IngenicoUC285(string port)
        {
            Port = port;
        }

        public void RebootTerminal()
        {
            RebootCount++;
            logger.Info($"Ingenico UC285 on {Port} rebooted");
        }
    }
}
