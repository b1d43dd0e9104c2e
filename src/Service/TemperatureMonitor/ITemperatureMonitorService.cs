/*
 * Contract exposing current temperature readings as a map from name to decimal value.
 */
using System.Collections.Generic;

namespace Service.TemperatureMonitor
{
    public interface ITemperatureMonitorService
    {
        Dictionary<string, decimal> GetTemperatures();
    }
}
