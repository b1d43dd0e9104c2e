// Stand-in for the Castles UPT1000 payment terminal: it is always online and knows
// only its address and serial number.
namespace Service.Device
{
    public class UPT1000 : ICastlesTerminal
    {
        public bool Offline { get; private set; }
        public string SerialNumber { get; private set; }
        public string IpAddress { get; private set; }

        public UPT1000(string ipAddress)
        {
            IpAddress = ipAddress;
            SerialNumber = "UPT1000-" + ipAddress.Replace('.', '-');
            Offline = false;
        }
    }
}
