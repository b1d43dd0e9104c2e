using System.Collections.Generic;

namespace Service.Device
{
    /// <summary>
    /// The sensor board of a kiosk that has none fitted: no probes.
    /// </summary>
    public class MockSensorBoard : ISensorBoard
    {
        public Dictionary<string, decimal> GetTemperatures()
        {
            return new Dictionary<string, decimal>();
        }
    }
}
