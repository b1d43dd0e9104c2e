/*
 * Runs the kiosk backend as a console process until SIGINT, SIGTERM or a reboot request. Main
 * builds and starts the Middleware Service through CreateService, then blocks on a
 * TaskCompletionSource that supplies the exit code: 0 from a signal or 1 from a Reboot event. A
 * SoftReboot event stops the running service and builds a fresh one from the same settings file,
 * which re-reads the settings saved meanwhile. serviceLock keeps that swap and the final Stop from
 * running together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DataModel.Repositories;
using NLog;
using Service.Configuration;
using Service.CreditHandler;
using Service.Device;
using Service.Middleware;
using Service.Session;
using Service.TemperatureMonitor;

namespace Backend
{
    /// <summary>
    /// The start: builds the services from the settings file and runs the Middleware Service.
    /// </summary>
    public class Program
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static int Main(string[] args)
        {
            // Uses the first argument as the settings path, else settings.json beside the
            // executable; the database path is derived from it.
            string settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            // Completed once; TrySetResult ignores a later signal or reboot instead of throwing.
            var exitCode = new TaskCompletionSource<int>();
            var serviceLock = new object();
            IMiddlewareService service = null;

            // Each call builds a new service with new devices, attaching handlers before Start.
            // The lock is reentrant, so a SoftReboot raised during service.Start on this same
            // thread does not deadlock.
            void Start()
            {
                lock (serviceLock)
                {
                    service = CreateService(settingsPath).Service;
                    service.SoftReboot += (sender, e) =>
                    {
                        // Stops the sender rather than the shared variable, then builds and starts
                        // a replacement.
                        logger.Info("Soft reboot: restarting the Middleware Service");
                        ((IMiddlewareService)sender).Stop();
                        Start();
                    };
                    service.Reboot += (sender, e) =>
                    {
                        logger.Warn("Reboot requested: the operating system reboots the kiosk");
                        // Completes Main's wait with exit code 1; Main stops the service before
                        // returning it.
                        exitCode.TrySetResult(1);
                    };
                    service.Start();
                }
            }

            void Exit(PosixSignalContext context)
            {
                // Cancelling the default termination lets Main stop the service and flush logs
                // first.
                context.Cancel = true;
                exitCode.TrySetResult(0);
            }

            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, Exit))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, Exit))
            {
                Start();
                // Blocks the main thread until a signal or a Reboot event sets the code.
                int code = exitCode.Task.Result;
                // Stops whichever service is current, including one built by a soft reboot.
                lock (serviceLock)
                {
                    service.Stop();
                }
                // Flushes the NLog targets before the process exits.
                LogManager.Shutdown();
                return code;
            }
        }

        /// <summary>
        /// Builds the Middleware Service and the services it uses from the settings file;
        /// the SQLite database is the file beside it.
        /// </summary>
        public static (MiddlewareService Service, DeviceService Devices, CreditHandlerService CreditHandler, SessionService Session) CreateService(string settingsPath)
        {
            // Example: settings.json gives settings.db in the same folder.
            string databasePath = Path.ChangeExtension(settingsPath, ".db");
            // Built first because its constructor creates the schema and loads the saved settings
            // that the device choices below read.
            var configurationService = new ConfigurationService(settingsPath, databasePath);
            var repository = new EquipmentRepositorySqlite(databasePath);

            // Only devices whose setting is non-empty are fitted; DeviceService looks them up by
            // type.
            var devices = new List<object>();
            string sensorBoardPort = configurationService.GetValue(SettingNames.SENSORBOARD_PORT);
            if (!string.IsNullOrEmpty(sensorBoardPort))
            {
                devices.Add(new SensorBoard(sensorBoardPort));
            }
            string castlesIpAddress = configurationService.GetValue(SettingNames.CASTLES_IPADDRESS);
            if (!string.IsNullOrEmpty(castlesIpAddress))
            {
                devices.Add(new UPT1000(castlesIpAddress));
            }
            string ingenicoPort = configurationService.GetValue(SettingNames.INGENICO_PORT);
            if (!string.IsNullOrEmpty(ingenicoPort))
            {
                devices.Add(new IngenicoUC285(ingenicoPort));
            }

            var deviceService = new DeviceService(devices.ToArray());
            // The payment client exists only when the terminal IP address setting is non-empty;
            // otherwise Client is null.
            var creditHandlerService = new CreditHandlerService(string.IsNullOrEmpty(castlesIpAddress) ? null : new CastlesPay());
            var sessionService = new SessionService();
            var temperatureMonitorService = new TemperatureMonitorService(deviceService, configurationService);
            // Defaults to 1 when the setting is missing or is not an integer.
            int equipmentTypeId = configurationService.GetValue(SettingNames.EQUIPMENT_TYPE_ID, 1);
            var service = new MiddlewareService(deviceService, temperatureMonitorService, creditHandlerService, configurationService, repository, equipmentTypeId, sessionService);
            return (service, deviceService, creditHandlerService, sessionService);
        }
    }
}
