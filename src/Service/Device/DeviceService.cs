using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;

namespace Service.Device
{
    public class DeviceService : IDeviceService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private const string TEAMVIEWER_CONFIG = "/opt/teamviewer/config/global.conf";

        private object[] devices;

        /// <param name="devices">the devices fitted to this kiosk</param>
        public DeviceService(params object[] devices)
        {
            this.devices = devices;
        }

        /// <summary>
        /// The fitted device of that type; for ISensorBoard a MockSensorBoard when none is fitted.
        /// </summary>
        public T GetDevice<T>() where T : class
        {
            var device = devices.OfType<T>().FirstOrDefault();
            if (device == null && typeof(T) == typeof(ISensorBoard))
            {
                device = new MockSensorBoard() as T;
            }
            return device;
        }

        /// <summary>
        /// TeamViewer's ClientID from its configuration, 0 when TeamViewer is not installed.
        /// </summary>
        public int GetTeamViewerId()
        {
            if (File.Exists(TEAMVIEWER_CONFIG))
            {
                var match = Regex.Match(File.ReadAllText(TEAMVIEWER_CONFIG), @"\[int32\] ClientID = (\d+)");
                if (match.Success)
                {
                    return int.Parse(match.Groups[1].Value);
                }
                logger.Warn("No ClientID in " + TEAMVIEWER_CONFIG);
            }
            return 0;
        }
    }
}
