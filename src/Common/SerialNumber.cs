using System.Linq;
using System.Net.NetworkInformation;

namespace Common
{
    public static class SerialNumber
    {
        /// <summary>
        /// The MAC address of the first network card that is not loopback.
        /// </summary>
        public static string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => x.GetPhysicalAddress().ToString())
                .FirstOrDefault() ?? string.Empty;
        }
    }
}
