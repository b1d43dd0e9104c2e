/*
 * Checks that a probe reading above TEMPERATURE_LOCKOUT locks the kiosk out, using a probes file
 * beside the kiosk's settings as the SensorBoard's source.
 */
using System.Collections.Generic;
using System.IO;
using Service.Configuration;
using Service.Device;
using Service.TemperatureMonitor;
using Xunit;

namespace Backend.Tests
{
    public class TemperatureMonitorTests
    {
        [Fact]
        public void ProbeAboveTheLimitLocksOut()
        {
            var kiosk = new Kiosk(settings: new Dictionary<string, string>() { ["TEMPERATURE_LOCKOUT"] = "5" });
            string probes = Path.Combine(Path.GetDirectoryName(kiosk.SettingsPath), "probes");
            File.WriteAllText(probes, "cooler=4.5\nfreezer=5.5");
            var monitor = new TemperatureMonitorService(new DeviceService(new SensorBoard(probes)), new ConfigurationService(kiosk.SettingsPath, kiosk.DatabasePath));

            monitor.StartCheckLockout();

            // The freezer's 5.5 is above the limit of 5; WaitFor polls LockedOut every 100 ms for
            // up to 30 seconds.
            Kiosk.WaitFor(() => monitor.LockedOut);
        }
    }
}
