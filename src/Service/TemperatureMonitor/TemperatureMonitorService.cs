/*
 * Reads probe temperatures from the sensor board obtained through the device service and keeps a
 * lockout flag current against a configured limit. StartCheckLockout creates one timer that runs
 * CheckLockout at once and then every minute; until it is called, LockedOut stays false. Each run
 * reads the limit and the probes, and changes and logs LockedOut only when the result differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using Service.Configuration;
using Service.Device;

namespace Service.TemperatureMonitor
{
    public class TemperatureMonitorService : ITemperatureMonitorService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private IDeviceService deviceService;
        private IConfigurationService configurationService;
        /// <summary>
        /// Kept in a field so the timer stays referenced; created at most once under
        /// lockoutTimerLock.
        /// </summary>
        private Timer lockoutTimer;
        private object lockoutTimerLock = new object();

        /// <summary>
        /// Set while a probe reads above the TEMPERATURE_LOCKOUT setting.
        /// </summary>
        public bool LockedOut { get; private set; }

        public TemperatureMonitorService(IDeviceService deviceService, IConfigurationService configurationService)
        {
            this.deviceService = deviceService;
            this.configurationService = configurationService;
        }

        /// <summary>
        /// The fitted sensor board's probe readings.
        /// </summary>
        public Dictionary<string, decimal> GetTemperatures()
        {
            return deviceService.GetDevice<ISensorBoard>().GetTemperatures();
        }

        /// <summary>
        /// Starts, once, a check every minute of the probes against the lockout temperature.
        /// </summary>
        public void StartCheckLockout()
        {
            lock (lockoutTimerLock)
            {
                if (lockoutTimer == null)
                {
                    // A zero due time runs the first check right away instead of after a minute.
                    lockoutTimer = new Timer(x => CheckLockout(), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
                }
            }
        }

        private void CheckLockout()
        {
            try
            {
                // The limit is an int with default 5, so decimal readings are compared with a
                // whole number: 5.1 locks out, 5.0 does not.
                int lockoutTemperature = configurationService.GetValue(SettingNames.TEMPERATURE_LOCKOUT, 5);
                // An empty reading map gives false, so no probes means no lockout.
                bool lockedOut = GetTemperatures().Values.Any(x => x > lockoutTemperature);
                if (lockedOut != LockedOut)
                {
                    LockedOut = lockedOut;
                    logger.Warn(lockedOut ? $"A probe reads above {lockoutTemperature}C, locking out" : "The probes read within the limit again, lockout lifted");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged here so the timer callback does not throw; LockedOut keeps
                // its last value.
                logger.Error(ex, "An unhandled exception has occurred while checking the temperatures");
            }
        }
    }
}
