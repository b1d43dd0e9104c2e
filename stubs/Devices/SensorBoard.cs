// Stand-in for the kiosk's sensor board (thermal probes): it reads `probe=degrees` lines
// from the file at its port instead of a serial device.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Service.Device
{
    public class SensorBoard : ISensorBoard
    {
        private string port;

        public SensorBoard(string port)
        {
            this.port = port;
        }

        public Dictionary<string, decimal> GetTemperatures()
        {
            return File.ReadAllLines(port)
                .Select(x => x.Split('='))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x[0].Trim(), x => decimal.Parse(x[1], CultureInfo.InvariantCulture));
        }
    }
}
