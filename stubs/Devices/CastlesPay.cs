// Stand-in for the Castles payment client: a terminal reboot is logged and counted.
using NLog;

namespace Service.CreditHandler
{
    public class CastlesPay
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public int RebootCount { get; private set; }

        public void RebootTerminal()
        {
            RebootCount++;
            logger.Info("Castles payment terminal rebooted");
        }
    }
}
