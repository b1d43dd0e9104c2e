using System.Collections.Generic;

namespace Service.Device
{
    public interface ISensorBoard
    {
        /// <summary>
        /// The probe readings: probe name to degrees C.
        /// </summary>
        Dictionary<string, decimal> GetTemperatures();
    }
}
