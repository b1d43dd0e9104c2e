/*
 * Synchronises a kiosk with a remote middleware server through MiddlewareClient. Start launches
 * one long-running loop per job. Each loop repeats its job and then waits its configured interval
 * on the shared CancellationTokenSource cts, which Stop cancels. Without an API key only the
 * provisioning loop runs; with one, loops send heartbeats, sales, reloads, cash collections,
 * messages and events, pull products, planograms, advertisements, promotions, weather and
 * metadata, and record network usage. Outbound records come from IEquipmentRepository and are
 * marked complete only after the client reports success, while pulled data is compared with the
 * repository and written back to it. Most calls first look in client.Errors and skip their request
 * while a matching server error is still inside its pause window, and results reach the rest of
 * the program through events such as ProductUpdate, Reboot and SoftReboot and through the Last*
 * timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DataModel;
using DataModel.Repositories;
using Newtonsoft.Json;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Service.Middleware.Event;
using Service.Middleware.Model;
using Service.Session;
using Service.TemperatureMonitor;
using Common;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Service.Middleware
{
    /// <summary>
    /// Holds the identity read at construction (name, apiKey, uri, serialNumber, teamViewerId), the
    /// single MiddlewareClient every worker shares, and the cts that all worker loops poll. Because
    /// every loop runs on its own thread and reads and writes the same fields and repository,
    /// changes to shared members such as sensorBoard or Weather are seen by other loops without any
    /// locking.
    /// </summary>
    public class MiddlewareService : IMiddlewareService
    {
        #region Private Fields

        private const string SERVICE_NAME = "Middleware Service";

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Recreated on every Start and cancelled by Stop. Each worker loop reads this field at the
        /// top of every iteration and waits on its token between passes, so cancelling it wakes
        /// sleeping workers immediately instead of after their full interval.
        /// </summary>
        public CancellationTokenSource cts;


        /// <summary>
        /// Holders for the worker tasks; StartMiddlewareWorker receives these by value and only its
        /// local parameter receives the started task.
        /// </summary>
        private Task heartbeatsWorker;
        private Task salesWorker;
        private Task reloadsWorker;
        private Task collectionsWorker;
        private Task alertsWorker;

        private Task updateProductsWorker;
        private Task updateAdvertisementWorker;

        private Task updateWeatherWorker;
        private Task updateMetadataWorker;
        private Task provisioningWorker;
        private Task updatePromotionsWorker;
        private Task updateNetworkUsageWorker;
        /// <summary>
        /// Equipment name from configuration; it is passed with almost every client call as the
        /// identity of this device.
        /// </summary>
        private string name;
        /// <summary>
        /// Taken from SerialNumber.GetMacAddress at construction and sent as both the provisioning
        /// tag and the metadata MacAddress/Tag.
        /// </summary>
        private string serialNumber;
        private string teamViewerId;
        private string uri;
        /// <summary>
        /// Read only in the constructor and handed to the MiddlewareClient, so a key saved later by
        /// RunProvision is not seen by this instance. An empty value makes Start run provisioning
        /// instead of the normal workers.
        /// </summary>
        private string apiKey;
        private int equipmentTypeId;
        /// <summary>
        /// Passed through to most MiddlewareClient calls; nothing in this class assigns it, so its
        /// value comes from whoever owns the service.
        /// </summary>
        public HttpClient httpClient;

        /// <summary>
        /// Built once from uri and apiKey and shared by all worker threads; its Errors collection
        /// is the pause state each worker checks before calling the server.
        /// </summary>
        private MiddlewareClient client;
        private ITemperatureMonitorService temperatureMonitorService;
        private IDeviceService deviceService;
        private ICreditHandlerService creditHandlerService;
        private IConfigurationService configurationService;
        private ISensorBoard sensorBoard;
        private IEquipmentRepository repository;
        private ISessionService sessionService;
        /// <summary>
        /// Set once metadata has been sent on a device without a real sensor board; it is never
        /// reset here, so after a restart the metadata loop exits at once.
        /// </summary>
        private bool metadataSent;
        /// <summary>
        /// Pause window in minutes: after a server error named in client.Errors, the matching
        /// request is skipped until ServerErrorStartTime plus this many minutes has passed. For
        /// example, with 5 and an error at 10:00, the next attempt happens on the first loop pass
        /// after 10:05.
        /// </summary>
        public int SendingThreadsPauseDuration;
        /// <summary>
        /// Copied to the client in the constructor; this class itself does not read it again.
        /// </summary>
        public int MiddlewareErrorCountToReboot;

        /// <summary>
        /// Default scheduler used with TaskCreationOptions.LongRunning, so each worker loop is
        /// given its own thread rather than tying up a pool thread while it blocks.
        /// </summary>
        TaskScheduler scheduler = TaskScheduler.Default;
        #endregion Private Fields

        #region Public Fields

        /// <summary>
        /// Raised after every products-and-planograms pass, whether or not the server calls
        /// succeeded.
        /// </summary>
        public event EventHandler ProductUpdate;
        public event EventHandler AdvertisementUpdate;
        /// <summary>
        /// Raised for a HardReboot heartbeat command and also forwarded from the client's
        /// RebootTerminal event.
        /// </summary>
        public event EventHandler Reboot;
        /// <summary>
        /// Raised for a SoftReboot command, after a clean database and after provisioning returns
        /// an API key.
        /// </summary>
        public event EventHandler SoftReboot;
        public event EventHandler PromotionUpdate;
        public event EventHandler ServiceStarted;

        /// <summary>
        /// Set by Client_Unauthorized while the service is suspended and cleared again by Start.
        /// </summary>
        public bool Unauthorized { get; set; }
        /// <summary>
        /// Overwritten on every provisioning response, including responses that carry no API key
        /// yet.
        /// </summary>
        public string ActivationCode { get; set; }
        /// <summary>
        /// Updated only when the primary heartbeat succeeds; it stays at DateTime.MinValue until
        /// the first success.
        /// </summary>
        public DateTime LastHeartbeat { get; set; }
        public DateTime LastProductUpdate { get; private set; }
        public DateTime LastCollection { get; private set; }
        public DateTime LastCollectionPosted { get; private set; }
        public DateTime LastSalePosted { get; private set; }
        public DateTime LastLocationUpdate { get; private set; }
        public DateTime LastAdvertisementUpdate { get; private set; }
        public DateTime LastConfigurationUpdate { get; private set; }
        public DateTime LastPromotionUpdate { get; private set; }
        /// <summary>
        /// Replaced only by RunUpdateWeather when a non-null result arrives, so a failed or paused
        /// fetch keeps the previous weather.
        /// </summary>
        public WeatherDTO Weather { get; set; }
        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Reads all settings synchronously, so the configuration service must already hold the
        /// name, key, URI, pause duration and error count. int.Parse throws if either numeric
        /// setting is missing or not an integer, which makes construction fail. LastCollection is
        /// the only timestamp loaded from storage; every other timestamp starts at MinValue.
        /// </summary>
        public MiddlewareService(IDeviceService deviceService, ITemperatureMonitorService tempMonitorService, ICreditHandlerService creditHandlerService, IConfigurationService configurationService, IEquipmentRepository repository, int equipmentTypeId, ISessionService sessionService)
        {
            this.deviceService = deviceService;
            temperatureMonitorService = tempMonitorService;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;
            this.repository = repository;
            this.equipmentTypeId = equipmentTypeId;
            this.sessionService = sessionService;

            name = configurationService.GetValue(SettingNames.NAME);
            apiKey = configurationService.GetValue(SettingNames.MIDDLEWARE_APIKEY);
            uri = configurationService.GetValue(SettingNames.MIDDLEWARE_URI);
            serialNumber = SerialNumber.GetMacAddress();
            var teamViewerNumber = deviceService.GetTeamViewerId();
            teamViewerId = teamViewerNumber.ToString();
            // The client is created before the pause and reboot settings are copied into it; later
            // changes to this object's public fields do not reach it.
            client = new MiddlewareClient(uri, apiKey);

            Unauthorized = false;
            LastHeartbeat = DateTime.MinValue;
            LastProductUpdate = DateTime.MinValue;
            LastLocationUpdate = DateTime.MinValue;
            LastCollectionPosted = DateTime.MinValue;
            LastCollection = repository.GetLastCollection();
            LastSalePosted = DateTime.MinValue;
            LastLocationUpdate = DateTime.MinValue;
            LastAdvertisementUpdate = DateTime.MinValue;
            LastConfigurationUpdate = DateTime.MinValue;
            LastPromotionUpdate = DateTime.MinValue;
            SendingThreadsPauseDuration = int.Parse(configurationService.GetValue(SettingNames.MIDDLEWARE_THREADPAUSEDURATION));
            MiddlewareErrorCountToReboot = int.Parse(configurationService.GetValue(SettingNames.MIDDLEWARE_ERRORCOUNTTOREBOOT));
            client.SendingThreadsPauseDuration = SendingThreadsPauseDuration;
            client.MiddlewareErrorCountToReboot = MiddlewareErrorCountToReboot;
            // Zero means no ID was returned; any other number is zero-padded to nine digits and
            // split into space-separated groups of three for the log.
            var displayVal = teamViewerNumber == 0 ? "Not Installed" : teamViewerNumber.ToString("# 000 000 000");
            
            // Logs only whether an API key is present, never the key itself.
            logger.Info($"{SERVICE_NAME} - Equpment Name :{name} Uri :{uri} Userame:{name} API Key Set: {!string.IsNullOrEmpty(apiKey)} SerialNumber :{serialNumber} TVID: {displayVal}");
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// On an authorization failure the service stops its workers, marks itself Unauthorized and
        /// schedules a Start after 24 hours. The delay runs on a separate task that blocks its
        /// thread in Thread.Sleep for the whole day, and Start then subscribes to the client events
        /// again.
        /// </summary>
        private void Client_Unauthorized(object sender, EventArgs e)
        {
            logger.Error("MiddlewareClient reports authorization failure, suspending Middleware Service");
            Stop();
            Unauthorized = true;
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(new TimeSpan(24, 0, 0));
                Start();
            });
        }

        /// <summary>
        /// Must be called after construction and before any worker method, because the loops need
        /// cts and the metadata and products code needs sensorBoard. The sensor board is looked up
        /// here once and refreshed again by UpdateProducts.
        /// </summary>
        public void Start()
        {
            logger.Info("Middleware Service - Starting Service");
            cts = new CancellationTokenSource();
            Unauthorized = false;
            // Handlers are added on each Start while Stop removes only the Unauthorized handler,
            // so RebootTerminal gains one more subscription on every restart.
            client.Unauthorized += Client_Unauthorized;
            client.RebootTerminal += Client_RebootTerminal;
            sensorBoard = deviceService.GetDevice<ISensorBoard>();
            // An empty API key means the device is not provisioned, so only the provisioning loop
            // runs and none of the data loops start.
            if (string.IsNullOrEmpty(apiKey))
            {
                StartMiddlewareWorker("Provisioning", provisioningWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_PROVISIONING, 900), RunProvision);
            }
            else
            {
                // Each interval comes from configuration in seconds with the shown fallback (for
                // example 150 seconds for heartbeats), and a configured 0 disables that worker.
                StartMiddlewareWorker("Heartbeat", heartbeatsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_SENDHEARTBEAT, 150), RunHeartbeat);
                StartMiddlewareWorker("Update Products", updateProductsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_UPDATEPRODUCTS, 3600), RunUpdateProducts);
                StartMiddlewareWorker("Update Weather", updateWeatherWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_UPDATELOCATION, 1800), RunUpdateWeather);
                StartMiddlewareWorker("Post Sales", salesWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_SENDSALES, 120), RunSales);
                StartMiddlewareWorker("Post Collections", collectionsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_SENDCOLLECTIONS, 120), RunPostCollections);
                StartMiddlewareWorker("Post Messages", alertsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_SENDMESSAGES, 120), RunPostMessages);
                StartMiddlewareWorker("Update Advertisements", updateAdvertisementWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_UPDATEADVERTISEMENTS, 3600), RunUpdateAdvertisements);
                StartMiddlewareWorker("Post Reloads", reloadsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_SENDRELOADS, 120), RunReloads);
                StartMiddlewareWorker("Update Promotions", updatePromotionsWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_UPDATEPROMOTIONS, 1800), RunUpdatePromotions);
                // Metadata uses a fixed 600-second interval rather than a configuration setting.
                StartMiddlewareWorker("Update Metadata", updateMetadataWorker, 600, RunUpdateMetadata);
                StartMiddlewareWorker("Update NetworkUsage", updateNetworkUsageWorker, configurationService.GetValue(SettingNames.MIDDLEWARE_UPDATENETWORKUSAGE, 600), RunUpdateNetworkUsage);
            }
            // Raised in both the provisioning and the normal path, after the workers have been
            // scheduled but not necessarily started.
            ServiceStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A terminal-reboot request from the client is forwarded as the Reboot event, the same one
        /// a HardReboot command raises; it does not call RebootTerminal on the payment devices.
        /// </summary>
        private void Client_RebootTerminal(object sender, EventArgs e)
        {
            Reboot?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancelling cts wakes every worker blocked in WaitOne so each loop ends at its next
        /// check; a request already inside a client call finishes first.
        /// </summary>
        public void Stop()
        {
            client.Unauthorized -= Client_Unauthorized;
            logger.Info("Middleware Service - Stopping Service");
            cts.Cancel();
        }

        /// <summary>
        /// Starts the action on a long-running task with the interval converted from seconds to a
        /// TimeSpan, e.g. 120 becomes two minutes. Because the task is created with cts.Token, a
        /// token that is already cancelled stops the action from running at all.
        /// </summary>
        private void StartMiddlewareWorker(string name, Task task, int interval, Action<TimeSpan> action)
        {
            if (interval != 0)
            {
                logger.Info($"{SERVICE_NAME} - Starting {name} Interval ({interval} Seconds) from Configuration file");
                task = Task.Factory.StartNew(() =>
                {
                    action(new TimeSpan(0, 0, interval));
                }, cts.Token, TaskCreationOptions.LongRunning, scheduler);
            }
            else
            {
                logger.Warn("Middleware Service - Disabling " + name + " - Interval set to 0");
            }
        }

        /// <summary>
        /// Each pass sends the device heartbeat, acts on any command returned with it, and then
        /// sends a second heartbeat for a UPT1000 payment terminal when one is online. The
        /// GET_HEARTBEAT pause covers both sends, and the wait at the end runs whether or not
        /// anything was sent.
        /// </summary>
        public void RunHeartbeat(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_HEARTBEAT").FirstOrDefault();
                if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
                {
                    string additionalPayload;
                    // The out payload is examined only on success; a failed heartbeat leaves
                    // LastHeartbeat unchanged and skips command processing.
                    if (!client.Heartbeat(httpClient,name, out additionalPayload))
                    {
                        logger.Error("Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Kiosk Middleware");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(additionalPayload))
                        {
                            logger.Info("Heartbeat contained payload: " + additionalPayload);
                            try
                            {
                               // The payload must be a flat JSON object of string values, e.g.
                               // {"Command":"SoftReboot"}; anything that will not deserialize that
                               // way throws and is logged by the catch below, and the heartbeat is
                               // still counted as successful.
                               var payload = JsonConvert.DeserializeObject<Dictionary<string, string>>(additionalPayload);
                               if (payload.ContainsKey("Command"))
                               {
                                    switch (payload["Command"])
                                    {
                                        case "HardReboot":
                                            Reboot?.Invoke(this, EventArgs.Empty);
                                            break;
                                        case "SoftReboot":
                                            SoftReboot?.Invoke(this, EventArgs.Empty);
                                            break;
                                        // Runs the four refreshes one after another on the
                                        // heartbeat thread, so the next heartbeat is delayed until
                                        // they finish. Their return values are discarded, so the
                                        // Weather property is not updated by this path.
                                        case "DataSync":
                                            UpdateProducts();
                                            UpdateAdvertisements();
                                            UpdateMetadata();
                                            UpdateWeather();
                                            break;
                                        // Reboots the payment devices directly, unlike HardReboot,
                                        // which only raises the Reboot event.
                                        case "ResetTerminal":
                                            RebootTerminal();
                                            break;
                                        case "CleanDatabase":
                                            CleanDatabase();
                                            break;
                                        default:
                                           logger.Error("Unknown command " + payload["Command"] + " received");
                                           break;
                                    }
                               }
                            }
                            catch(Exception ex)
                            {
                                logger.Error(ex, "An unhandled exception occurred while attempting to process Heartbeat Command");
                            }
                        }

                        logger.Info("Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");
                        // Set only after any command has been handled, so a slow command pushes
                        // the timestamp later.
                        LastHeartbeat = DateTime.Now;
                    }
                    // The terminal is looked up twice; only a UPT1000 gets a heartbeat, keyed by
                    // its own serial number and IP address, and only when it reports itself
                    // online. This send is independent of whether the device heartbeat above
                    // succeeded.
                    if (deviceService.GetDevice<ICastlesTerminal>() is UPT1000)
                    {
                        UPT1000 castles = ((UPT1000)deviceService.GetDevice<ICastlesTerminal>());
                        if (!castles.Offline)
                        {
                            if (!client.Heartbeat(httpClient, castles.SerialNumber, castles.IpAddress))
                            {
                                logger.Error("Middleware Service - PostHeartbeat - Error encountered Sending Heartbeat to Kiosk Middleware");
                            }
                            else
                            {
                                logger.Info("Middleware Service - PostHeartbeat - Successfully sent Heartbeat to Middleware");
                            }
                        }
                    }
                }
                // Sleeps for the interval or until cts is cancelled, whichever comes first.
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        /// <summary>
        /// Clears the repository only when the session is on the idle activity, so a customer
        /// mid-transaction is never wiped. Either outcome is written back as a Platform message,
        /// which the message worker then posts to the server.
        /// </summary>
        private void CleanDatabase()
        {
            if (sessionService.CurrentActivity == "Ui.Kiosk.IdleActivity")
            {
                repository.ClearContent();
                SoftReboot?.Invoke(this, EventArgs.Empty);

                // Recorded after ClearContent and after the SoftReboot handlers have returned, so
                // it is written into the freshly cleared store.
                repository.AddMessage(MessageTypes.Platform, null, "CleanDatabaseFMSSuccess", "");
            } else
            {
                repository.AddMessage(MessageTypes.Platform, null, "CleanDatabaseFMSFailed", "Kiosk was in use");
            }
        }
        /// <summary>
        /// Reset the terminal.
        /// </summary>
        public void RebootTerminal()
        {
            // Each check is independent: a device with both a CastlesPay credit client and an
            // IngenicoUC285 reader reboots both, and a device with neither does nothing.
            if (creditHandlerService.Client is CastlesPay)
            {
                ((CastlesPay)creditHandlerService.Client).RebootTerminal();
            }

            IMagneticStripeReader ingenico = deviceService.GetDevice<IMagneticStripeReader>();
            if(ingenico is IngenicoUC285)
            {
              ((IngenicoUC285)ingenico).RebootTerminal();
            }
        }

        /// <summary>
        /// Repeats metadata sends until cancellation or until metadataSent is set. On a device with
        /// a real sensor board the loop keeps sending every interval because temperatures change;
        /// with no board or a MockSensorBoard it stops after the first success.
        /// </summary>
        public void RunUpdateMetadata(TimeSpan interval)
        {
            // Both conditions are checked before each send, so once metadataSent is true the loop
            // ends without another request.
            while (!cts.IsCancellationRequested && !metadataSent)
            {
                if (!UpdateMetadata())
                {
                    logger.Error("Middleware Service - PostMetadata - Error encountered Sending metadata to Middleware");
                }
                else
                {
                    logger.Info("Middleware Service - PostMetadata - Successfully sent metadata to Middleware");
                    // sensorBoard may be replaced by UpdateProducts on another thread, so this
                    // check uses whatever board was last looked up.
                    if (sensorBoard == null || sensorBoard is MockSensorBoard)
                    {
                        //no need to keep sending if we get here, nothing changes on a mock device.
                        metadataSent = true;
                        logger.Info("Middleware Service - PostMetadata - No thermal probe present, exiting worker task");
                    }
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        /// <summary>
        /// Builds a metadata record from the stored identity, the entry assembly's file version
        /// and, on real hardware, the current temperatures serialized as JSON. Any exception,
        /// including a missing entry assembly or version attribute, is logged and reported as false
        /// rather than thrown. It has no pause check, so it is sent even while other requests are
        /// paused.
        /// </summary>
        public bool UpdateMetadata()
        {
            bool successful = false;
            try
            {
                MetadataDTO metadataDTO = new MetadataDTO();
                metadataDTO.TeamViewerId = teamViewerId;
                // The serial number (from the MAC address) fills both MacAddress and Tag.
                metadataDTO.MacAddress = metadataDTO.Tag = serialNumber;

                string version = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
                metadataDTO.Version = version ?? "";

                //temperature monitoring
                if (sensorBoard != null && !(sensorBoard is MockSensorBoard))
                {
                    // Temperatures go over the wire as a JSON string inside the DTO, not as a
                    // nested object.
                    metadataDTO.Temperatures = JsonConvert.SerializeObject(temperatureMonitorService.GetTemperatures());
                }
                successful = client.MetadataUpdate(httpClient, name,metadataDTO);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
            return successful;
        }

        /// <summary>
        /// Provisions this equipment against Middleware.
        /// </summary>
        /// <param name="interval"></param>
        public void RunProvision(TimeSpan interval)
        {
            // Runs until cancellation, even after an API key has been saved. The loop keeps
            // polling because the stored key is read only by a newly constructed service, and the
            // SoftReboot event is what leads to that.
            while (!cts.IsCancellationRequested)
            {
                ProvisionRequestDTO request = new ProvisionRequestDTO();
                request.equipmentTypeId = equipmentTypeId;
                request.teamViewerId = teamViewerId;
                request.tag = serialNumber;

                // Skips the request while a POST_PROVISION error is inside its pause window, but
                // still waits the interval.
                ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "POST_PROVISION").FirstOrDefault();
                if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
                {
                    ProvisionResponseDTO response = client.PostProvision(httpClient, request);
                    if (response != null)
                    {
                        // The activation code is stored whenever a response arrives, so it can be
                        // shown while the server has not yet issued a key.
                        ActivationCode = response.activationCode;
                        if (!string.IsNullOrEmpty(response.apiKey))
                        {
                            // Saves both the key and the name returned by the server; neither is
                            // copied into this object's fields, so the running client keeps its
                            // old credentials.
                            configurationService.SaveToDB(SettingNames.MIDDLEWARE_APIKEY, response.apiKey, true, false);
                            configurationService.SaveToDB(SettingNames.NAME, response.name, true, false);
                            SoftReboot?.Invoke(this, EventArgs.Empty);

                        }
                    }
                    else
                    {
                        logger.Error("Middleware Service - PostProvision - Error encountered getting provisioning from Middleware");
                    }
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Products are refreshed before planograms because UpdatePlanograms skips any slot whose
        /// product code is not already in the repository. ProductUpdate and LastProductUpdate fire
        /// after every pass, even when both refreshes were paused or failed.
        /// </summary>
        public void RunUpdateProducts(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                UpdateProducts();
                UpdatePlanograms();
                ProductUpdate?.Invoke(this, EventArgs.Empty);
                LastProductUpdate = DateTime.Now;
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Mirrors the server product list into the repository: local products whose Code is
        /// missing from the server list are removed, and every server product is upserted. A null
        /// list, a pause or an exception leaves local products unchanged and returns an empty list.
        /// After the sync, whether or not it ran, the sensor board is looked up again and, on real
        /// hardware, the temperature lockout check is started.
        /// </summary>
        public List<Product> UpdateProducts()
        {
            List<Product> localProducts = null;
            List<Product> returnProducts = new List<Product>();
            // Pause check keyed on GET_PRODUCTS using SendingThreadsPauseDuration minutes.
            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_PRODUCTS").FirstOrDefault();
            if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
            {
                try
                {

                    List<ProductDTO> products = client.GetProducts(httpClient, name);
                    if (products != null)
                    {

                        logger.Info($"{SERVICE_NAME} - GetProducts - There are {products.Count} Products returned from Middleware");

                        //Update Local Products
                        localProducts = repository.GetProducts();
                        // An empty but non-null list is taken as the server having no products,
                        // and the else branch deletes every local product.
                        if (products.Any())
                        {
                            // Remove products that are no longer in the list.
                            List<Product> oldProducts = localProducts.Where(x => !products.Select(y => y.Code).ToList().Contains(x.Code)).ToList();
                            // For example, local codes A, B, C with server codes B, C, D removes
                            // A, then upserts B, C and D.
                            repository.RemoveProducts(oldProducts);

                            // Every product is rebuilt from the DTO rather than merged into the
                            // stored record, so any local field not copied here takes its default
                            // in the upserted object.
                            foreach (ProductDTO importProduct in products)
                            {
                                Product localProduct = new Product()
                                {
                                    Code = importProduct.Code,
                                    Cost = importProduct.Cost,
                                    Name = importProduct.Name,
                                    Area = importProduct.Area,
                                    Deposit = importProduct.Deposit,                                    
                                    Discount = importProduct.Discount,
                                    Fee = importProduct.Fee,
                                    Price = importProduct.Price,
                                    TaxRate1 = importProduct.TaxRate1,
                                    TaxRate2 = importProduct.TaxRate2,
                                    TaxRate3 = importProduct.TaxRate3,
                                    TaxRate4 = importProduct.TaxRate4,
                                    TaxID1 = importProduct.TaxID1,
                                    TaxID2 = importProduct.TaxID2,
                                    TaxID3 = importProduct.TaxID3,
                                    TaxID4 = importProduct.TaxID4,
                                    TaxName1 = importProduct.TaxName1,
                                    TaxName2 = importProduct.TaxName2,
                                    TaxName3 = importProduct.TaxName3,
                                    TaxName4 = importProduct.TaxName4,
                                    HotButton = importProduct.HotButton,
                                    CategoryCode = importProduct.CategoryCode,
                                    Category = importProduct.Category
                                };

                                // Convert the IEnumerable Barcodes string to a Comma separated string.
                                string barcodeString = string.Empty;
                                // Barcodes are stored as one comma-joined string, e.g.
                                // ["111","222"] becomes "111,222"; a null or empty list stores an
                                // empty string.
                                if (importProduct.Barcodes != null && importProduct.Barcodes.Any())
                                {
                                    barcodeString = string.Join(",", importProduct.Barcodes);
                                }

                                if (localProduct.Barcodes != barcodeString)
                                {
                                    localProduct.Barcodes = barcodeString;
                                }
                                returnProducts.Add(localProduct);
                                // The product is added to the result before it is saved, so the
                                // return value lists the upserted products even if a later upsert
                                // throws.
                                repository.UpsertProduct(localProduct);
                                
                            }
                        }
                        else
                        {
                            // Remove all acceptable Products.
                            repository.RemoveProducts(localProducts);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"MiddlewareService - RunUpdateProducts: An unhandled error has occurred");
                }
            }
            // Runs after the sync even when it was skipped, so every call can pick up a sensor
            // board that appeared since Start.
            sensorBoard = deviceService.GetDevice<ISensorBoard>();
            if (sensorBoard != null && !(sensorBoard is MockSensorBoard))
            {
                ((TemperatureMonitorService)temperatureMonitorService).StartCheckLockout();
            }
            return returnProducts;
        }

        /// <summary>
        /// Reconciles server planogram slots against local ones by writing inactive pending slots
        /// (Active = false) rather than changing active ones. A new slot, or an active slot whose
        /// product or par changed, gets a pending slot unless one already exists. A matching slot
        /// only has its LastUpdated touched, and any local slot the server no longer lists gets a
        /// pending slot with an empty product code. A null or empty server list, a pause or an
        /// exception changes nothing.
        /// </summary>
        public List<PlanogramSlot> UpdatePlanograms()
        {
            List<PlanogramSlot> returnPlanogramSlots = new List<PlanogramSlot>();

            // Unlike most workers, this pause window is a fixed 12 minutes rather than
            // SendingThreadsPauseDuration.
            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_PLANOGRAMS").FirstOrDefault();
            if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(12) < DateTime.Now)
            {
                try
                {
                    // The local list loaded here is reduced to the slots left over after matching,
                    // so what remains drives the deletion pass below.
                    List<PlanogramSlotDTO> planogramSlots = client.GetPlanograms(httpClient, name);
                    List<PlanogramSlot> localPlanogramSlots = repository.GetPlanogramSlots(true);

                    if (planogramSlots != null && planogramSlots.Any())
                    {
                        logger.Info($"{SERVICE_NAME} - GetPlanogram - There are {planogramSlots.Count} planogram slots returned from Middleware");

                        foreach (var importPlanogramSlot in planogramSlots)
                        {
                            // For one slot number there is an active slot (true) and possibly a
                            // pending slot (false); the decisions below compare the server slot
                            // against both.
                            PlanogramSlot activeLocalPlanogramSlot = repository.GetPlanogramSlot(importPlanogramSlot.SlotNum, true);
                            PlanogramSlot newLocalPlanogramSlot = repository.GetPlanogramSlot(importPlanogramSlot.SlotNum, false);
                            // A slot whose product code is unknown locally is skipped entirely, so
                            // it stays in the leftover list and is treated below as a removed
                            // slot.
                            Product product = repository.GetProduct(importPlanogramSlot.ProductCode);

                            if (product != null)
                            {
                                // A slot seen for the first time becomes a pending slot only when
                                // none is pending yet, so repeated passes do not create
                                // duplicates.
                                if (activeLocalPlanogramSlot == null)
                                {
                                    if (newLocalPlanogramSlot == null)
                                    {
                                        PlanogramSlot planogram = new PlanogramSlot()
                                        {
                                            Active = false,
                                            SlotNum = importPlanogramSlot.SlotNum,
                                            Par = importPlanogramSlot.Par,
                                            FillDate = DateTime.Now,
                                            ProductCode = product.Code
                                        };
                                        repository.UpsertPlanogramSlot(planogram);
                                        returnPlanogramSlots.Add(planogram);
                                    }
                                }
                                else if ((activeLocalPlanogramSlot.ProductCode != product.Code) || (activeLocalPlanogramSlot.Par != importPlanogramSlot.Par))
                                {
                                    // A change is staged only over an active slot with no pending
                                    // change; if a pending slot already exists, the new server
                                    // values are ignored until that pending slot is handled
                                    // elsewhere.
                                    if (activeLocalPlanogramSlot.Active && newLocalPlanogramSlot == null)
                                    {
                                        PlanogramSlot planogram = new PlanogramSlot()
                                        {
                                            Active = false,
                                            SlotNum = importPlanogramSlot.SlotNum,
                                            Par = importPlanogramSlot.Par,
                                            FillDate = DateTime.Now,
                                            ProductCode = product.Code
                                        };
                                        repository.UpsertPlanogramSlot(planogram);
                                        returnPlanogramSlots.Add(planogram);
                                    }
                                }
                                else
                                {
                                    //Source and local match, update LastUpdated and return
                                    activeLocalPlanogramSlot.LastUpdated = DateTime.UtcNow;
                                    // Uses UtcNow here while new pending slots get a local-time
                                    // FillDate from DateTime.Now.
                                    repository.UpsertPlanogramSlot(activeLocalPlanogramSlot);
                                    returnPlanogramSlots.Add(activeLocalPlanogramSlot);
                                }

                                // Removes the handled slot number from the leftover list, so only
                                // slots absent from the server or with unknown products reach the
                                // deletion pass.
                                var slotToRemove = localPlanogramSlots.Where(x => x.SlotNum == importPlanogramSlot.SlotNum).FirstOrDefault();
                                localPlanogramSlots.Remove(slotToRemove);
                                returnPlanogramSlots.Remove(slotToRemove);
                            }
                        }

                        // Delete the old slots
                        foreach (PlanogramSlot oldSlot in localPlanogramSlots)
                        {
                            // A removed slot keeps its par but gets an empty product code in the
                            // pending slot, and nothing is written if a pending slot for that
                            // number already exists.
                            PlanogramSlot newLocalPlanogramSlot = repository.GetPlanogramSlot(oldSlot.SlotNum, false);
                            if (newLocalPlanogramSlot == null)
                            {
                                PlanogramSlot planogram = new PlanogramSlot()
                                {
                                    Active = false,
                                    SlotNum = oldSlot.SlotNum,
                                    Par = oldSlot.Par,
                                    FillDate = DateTime.Now,
                                    ProductCode = string.Empty
                                };
                                repository.UpsertPlanogramSlot(planogram);
                                returnPlanogramSlots.Add(planogram);
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"MiddlewareService - RunUpdatePlanograms: An unhandled error has occurred");
                }
            }
            return returnPlanogramSlots;
        }

        /// <summary>
        /// Brings the local product images in line with the server catalogue. It returns null when
        /// paused, when the server list is null or on an exception, and otherwise one entry per
        /// listed image whose ImageType parses as an ImageTypes value. Image data is downloaded
        /// only when the server's LastUpdated is newer than the local one or the local record has
        /// no data file.
        /// </summary>
        public List<ProductImage> UpdateProductImages()
        {
            List<ProductImage> returnImages = null;
            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_PRODUCT_IMAGES").FirstOrDefault();
            if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
            {
                try
                {
                    List<ProductImageDTO> productImages = client.GetProductImages(httpClient,name);
                    if (productImages != null)
                    {
                        logger.Info($"{SERVICE_NAME} - GetProductImages - There are {productImages.Count} ProductImages returned from Middleware");
                        returnImages = new List<ProductImage>();
                        foreach (var productImage in productImages)
                        {
                            // Entries whose ImageType string is not an ImageTypes name are logged
                            // and left out of both the result and the final upsert.
                            if (Enum.TryParse(productImage.ImageType, out ImageTypes imageType))
                            {
                                DataModel.ProductImage localProductImage = repository.GetProductImage(productImage.ProductCode, imageType);
                                // A new record takes the server's LastUpdated, so the timestamp
                                // test below is false and only the missing DataFile triggers the
                                // first download.
                                if (localProductImage == null)
                                {
                                    localProductImage = new DataModel.ProductImage()
                                    {
                                        ProductCode = productImage.ProductCode,
                                        ImageType = productImage.ImageType,
                                        MimeType = productImage.MimeType,
                                        LastUpdated = productImage.LastUpdated
                                    };
                                }
                                returnImages.Add(localProductImage);
                                // For example, local 09:00 and server 10:00 downloads again, while
                                // equal times with a file present skip the download.
                                if ((productImage.LastUpdated > localProductImage.LastUpdated) || (localProductImage.DataFile == null))
                                {
                                    ProductImageDTO productImg = client.GetProductImage(httpClient, name, productImage.ProductCode, productImage.ImageType);
                                    if(productImg != null)
                                    {
                                        // The old data file is removed before a new one is stored
                                        // under a fresh GUID, and LastUpdated is advanced only
                                        // when the download returned data. A failed download
                                        // leaves LastUpdated unchanged so the next pass retries.
                                        repository.RemoveDataFile(localProductImage.DataFile);
                                        localProductImage.LastUpdated = productImage.LastUpdated;
                                        localProductImage.DataFileId = Guid.NewGuid().ToString();
                                        repository.UpsertDataFile(new DataModel.DataFile()
                                        {
                                            Data = productImg.Data,
                                            Id = localProductImage.DataFileId
                                        });
                                    } else
                                    {
                                        logger.Warn("Middleware Service Missing ProductDataFile on middleware server for Product Code " + localProductImage.ProductCode);
                                    }
                                }

                            }
                            else
                            {
                                logger.Warn("Middleware Service Invalid image type " + productImage.ImageType);
                            }
                        }
                        // All listed images are saved in one call at the end, so an exception
                        // partway through leaves every record from that pass unsaved.
                        repository.UpsertProductImages(returnImages);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"MiddlewareService - RunUpdateProductImages: An unhandled error has occurred");
                }
            }
            return returnImages;
        }

        /// <summary>
        /// Exceptions from the repository are logged and not passed to the caller.
        /// </summary>
        public void PostCollection()
        {
            try
            {
                repository.MarkPendingCollectionsCollected();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Middleware Service DoCollection - An unhandled error has occurred");
            }
        }

        /// <summary>
        /// Posts pending sales in batches of ten, marking each batch complete only when the server
        /// accepts it, so failed batches stay pending for the next pass. An exception anywhere ends
        /// the current pass; the loop still waits and retries.
        /// </summary>
        public void RunSales(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    List<Sale> pendingSales = repository.GetAllPendingSales();
                    List<Sale> saleBatch = new List<Sale>();
                    // Steps through the list in tens: with 23 pending sales, i = 0, 1 and 2 give
                    // batches of 10, 10 and 3, and i = 3 stops because 30 is not below 23.
                    for (int i = 0; (i * 10) < pendingSales.Count; i++)
                    {
                        saleBatch = pendingSales.Skip(i * 10).Take(10).ToList();
                        if (saleBatch.Any())
                        {
                            // Set when a batch is built, before the send, so it records attempts
                            // rather than successful posts.
                            LastSalePosted = DateTime.Now;
                            List<SaleDTO> salesList = saleBatch.Select(x => new SaleDTO()
                            {
                                TransactionDateOffset = new DateTimeOffset(x.TransactionDate),
                                TransactionId = x.TransactionId,
                                TieredPricing = x.TieredPricing,
                                PaymentTypeId = (int)x.PaymentTypeId,
                                GrandTotal = x.GrandTotal,
                                BadgeNum = x.BadgeNum,
                                SaleItems = x.SaleItems.Select(y => new SaleItemDTO()
                                {
                                    PromotionId = y.PromotionId,
                                    Deposit = y.Deposit,
                                    Discount = y.Discount,
                                    Fee = y.Fee,
                                    Price = y.Price,
                                    ProductCode = y.ProductCode,
                                    ProductName = y.ProductName,
                                    Quantity = y.Quantity,
                                    Tax1 = y.Tax1,
                                    TaxRate1 = y.TaxRate1,
                                    TaxID1 = y.TaxId1,
                                    Tax2 = y.Tax2,
                                    TaxRate2 = y.TaxRate2,
                                    TaxID2 = y.TaxId2,
                                    Tax3 = y.Tax3,
                                    TaxRate3 = y.TaxRate3,
                                    TaxID3 = y.TaxId3,
                                    Tax4 = y.Tax4,
                                    TaxRate4 = y.TaxRate4,
                                    TaxID4 = y.TaxId4,
                                    ScannedBarcode = y.ScannedBarcode
                                }).ToList()
                            }).ToList();
                            // Checked per batch: while POST_SALES is paused every batch is skipped
                            // with continue, and the DTO mapping above still runs for each one.
                            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "POST_SALES").FirstOrDefault();
                            if (serverError != null)
                            {
                                if (serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) >= DateTime.Now)
                                {
                                    continue;
                                }
                            }
                            // A batch is marked complete only on a true result, so a batch the
                            // server accepted but whose reply failed will be sent again.
                            if (client.PostSales(httpClient, name, salesList))
                            {
                                repository.MarkPendingSalesComplete(saleBatch);
                                logger.Info($"MiddlewareService - Successfully Sent {salesList.Count} Sales records up to Middleware");
                            }
                            else
                            {
                                logger.Warn($"MiddlewareService - Error encountered Sending {salesList.Count} Sales records to Middleware");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "MiddlewareService - RunSales: An unhandled exception has occured");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Same ten-per-batch scheme as RunSales, applied to pending reloads and keyed on
        /// POST_RELOADS; unsent batches stay pending for the next pass.
        /// </summary>
        public void RunReloads(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    List<Reload> pendingReloads = repository.GetPendingReloads();
                    List<Reload> reloadBatch = new List<Reload>();
                    // With 15 pending reloads, i = 0 and 1 give batches of 10 and 5.
                    for (int i = 0; (i * 10) < pendingReloads.Count; i++)
                    {
                        reloadBatch = pendingReloads.Skip(i * 10).Take(10).ToList();
                        if (reloadBatch.Any())
                        {
                            List<ReloadDTO> reloadList = reloadBatch.Select(x => new ReloadDTO()
                            {
                                TransactionDateOffset = new DateTimeOffset(x.TransactionDate),
                                TransactionId = x.TransactionId,
                                ReloadAmount = x.ReloadAmount,
                                PaymentTransactionId = x.PaymentTransactionId,
                                PaymentTypeId = (int)x.PaymentTypeId
                            }).ToList();
                            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "POST_RELOADS").FirstOrDefault();
                            if (serverError != null)
                            {
                                if (serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) >= DateTime.Now)
                                {
                                    continue;
                                }
                            }
                            if (client.PostReloads(httpClient,name, reloadList))
                            {
                                repository.MarkPendingReloadsComplete(reloadBatch);
                                logger.Info($"MiddlewareService - Successfully Sent {reloadList.Count} Reload records up to Middleware");
                            }
                            else
                            {
                                logger.Warn($"MiddlewareService - Error encountered Sending {reloadList.Count} Reload records to Middleware");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "MiddlewareService - RunSales: An unhandled exception has occured");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Groups pending bills into one cash collection per CollectionDate and posts each
        /// separately; only the bills of a collection the server accepts are marked complete. A
        /// bill with no CollectionDate makes .Value throw, which the catch logs, ending that pass.
        /// </summary>
        public void RunPostCollections(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    List<Bill> pendingCollections = repository.GetPendingCollections();
                    if (pendingCollections.Any())
                    {
                        // Within each date the bills are counted per denomination, e.g. bills of
                        // 5, 5 and 20 on one date become a single collection with 5 x2 and 20 x1.
                        // The TransactionId is the collection date in Unix seconds, so posting the
                        // same date again produces the same ID.
                        List<CollectionDTO> collections = pendingCollections.GroupBy(p => p.CollectionDate).Select(collection => new CollectionDTO()
                        {
                            CollectionDateOffset = new DateTimeOffset(collection.Key.Value),
                            TransactionId = new DateTimeOffset(collection.Key.Value).ToUnixTimeSeconds().ToString(),
                            Denominations = collection.GroupBy(denom => denom.Denomination).Select(denomGrp => new CollectionDenominationDTO()
                            {
                                Denomination = denomGrp.Key,
                                Quantity = denomGrp.Count()
                            }).ToList()
                        }
                            ).ToList();
                        // The pause check runs once per pass, after the collections are built;
                        // while paused none of them is sent.
                        ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "POST_CASH_COLLECTION").FirstOrDefault();
                        if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
                        {
                            foreach (var cashCollection in collections)
                            {
                                bool success = client.PostCashCollection(httpClient, name,cashCollection);
                                if (success)
                                {
                                    // Bills are picked by converting each CollectionDate the same
                                    // way as the collection's offset, so only the bills grouped
                                    // into this collection are marked.
                                    repository.MarkPendingCollectionsComplete(pendingCollections.Where(x => new DateTimeOffset(x.CollectionDate.Value) == cashCollection.CollectionDateOffset).ToList());
                                    LastCollectionPosted = DateTime.Now;
                                    logger.Info($"MiddlewareService - Successfully Sent Cash Collection record (ID: {cashCollection.TransactionId}) up to Middleware");
                                }
                                else
                                {
                                    logger.Error($"MiddlewareService - Error encountered Sending Cash Collection record (ID: {cashCollection.TransactionId}) up to Middleware");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "MiddlewareService - An unhandled exception has occured while posting Cash Collections");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Sends pending messages and then pending events in batches of ten, each batch marked
        /// complete only after the server accepts it. Both kinds are marked through
        /// MarkPendingMessagesComplete. An exception in either part, for example while
        /// deserializing a stored sale, ends the whole call, so the remaining batches wait for the
        /// next pass.
        /// </summary>
        public void PostMessages()
        {
            try
            {
                //Logs and Alerts
                List<Message> pendingMessages = repository.GetPendingMessages();
                List<Message> messageBatch = new List<Message>();
                // With 12 pending messages, i = 0 and 1 give batches of 10 and 2.
                for (int i = 0; (i * 10) < pendingMessages.Count; i++)
                {
                    messageBatch = pendingMessages.Skip(i * 10).Take(10).ToList();
                    if (messageBatch.Any())
                    {
                        logger.Info($"Posting {messageBatch.Count} messages to the Middleware");
                        List<MessageDTO> messages = new List<MessageDTO>();
                        foreach (var message in messageBatch)
                        {
                            MessageDTO messageDTO = new MessageDTO()
                            {
                                MessageType = message.MessageType,
                                MessageTimeOffset = new DateTimeOffset(message.MessageTime),
                                Recipient = message.Recipient,
                                Subject = message.Subject,
                                Body = message.Body
                            };
                            // A stored sale is kept as JSON text and turned back into a SaleDTO
                            // only when present.
                            if(!string.IsNullOrEmpty(message.Sale))
                            {
                                messageDTO.Sale = JsonConvert.DeserializeObject<SaleDTO>(message.Sale);
                            }

                            messages.Add(messageDTO);
                        }

                        ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "POST_MESSAGES").FirstOrDefault();
                        if (serverError != null)
                        {
                            if (serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) >= DateTime.Now)
                            {
                                // While POST_MESSAGES is paused every message batch is skipped,
                                // but the event part below still runs with its own POST_EVENTS
                                // check.
                                continue;
                            }
                        }
                        if (client.PostMessages(httpClient, name, messages))
                        {
                            repository.MarkPendingMessagesComplete(messageBatch);
                            logger.Info($"{SERVICE_NAME} - PostMessages - Successfully Sent {messages.Count} message records up to Middleware");
                        }
                        else
                        {
                            logger.Error($"{SERVICE_NAME} - PostMessages - Error encountered Sending {messages.Count} message records up to Middleware");
                        }
                    }
                }

                //Events
                List<Message> pendingEvents = repository.GetPendingEvents();
                // Events are taken from the same message store and also sent in tens, carrying
                // only time, subject, body, an optional sale and optional attachments.
                List<Message> eventBatch = new List<Message>();
                for (int i = 0; (i * 10) < pendingEvents.Count; i++)
                {
                    eventBatch = pendingEvents.Skip(i * 10).Take(10).ToList();
                    if (eventBatch.Any())
                    {
                        logger.Info($"Posting {eventBatch.Count} events to the Middleware");
                        List<EventDTO> messages = new List<EventDTO>();
                        foreach (var message in eventBatch)
                        {
                            EventDTO messageDTO = new EventDTO()
                            {
                                EventTimeOffset = new DateTimeOffset(message.MessageTime),
                                Subject = message.Subject,
                                Body = message.Body
                            };
                            if (!string.IsNullOrEmpty(message.Sale))
                            {
                                messageDTO.Sale = JsonConvert.DeserializeObject<SaleDTO>(message.Sale);
                            }

                            if (!string.IsNullOrEmpty(message.Attachments))
                            {
                                List<DataFileDTO> attachments = new List<DataFileDTO>();
                                // Attachments are a comma-separated list of data file IDs. Each ID
                                // must name a stored file whose Id parses as a GUID; a missing
                                // file or a non-GUID ID throws and ends the call. Every attachment
                                // is labelled image/jpg whatever its content.
                                foreach (var attachment in message.Attachments.Split(','))
                                {
                                    DataModel.DataFile imageFile = repository.GetDataFile(attachment);
                                    attachments.Add(new DataFileDTO()
                                    {
                                        Data = imageFile.Data,
                                        DataFileGuid = Guid.Parse(imageFile.Id),
                                        MimeType = "image/jpg",
                                        Filename = imageFile.Id
                                    });
                                }
                                messageDTO.Attachments = attachments.ToArray();
                            }

                            messages.Add(messageDTO);
                        }

                        ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "POST_EVENTS").FirstOrDefault();
                        if (serverError != null)
                        {
                            if (serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) >= DateTime.Now)
                            {
                                continue;
                            }
                        }
                        if (client.PostEvents(httpClient, name, messages))
                        {
                            // Events are marked complete through the same repository method as
                            // messages.
                            repository.MarkPendingMessagesComplete(eventBatch);
                            logger.Info($"{SERVICE_NAME} - PostEvents - Successfully Sent {eventBatch.Count} message records up to Middleware");
                        }
                        else
                        {
                            logger.Error($"{SERVICE_NAME} - PostEvents - Error encountered Sending {eventBatch.Count} message records up to Middleware");
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                logger.Error(ex, "Middleware Service - An unhandled exception has occured while posting messages");
            }
        }

        /// <summary>
        /// Thin loop around PostMessages, which handles its own exceptions, so the loop keeps
        /// running after a failed pass.
        /// </summary>
        public void RunPostMessages(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                PostMessages();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        public void RunUpdateWeather(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                WeatherDTO returnedWeather = UpdateWeather();
                // A null result from a pause, a failed call or an exception keeps the last good
                // Weather and is logged as an error.
                if(returnedWeather != null)
                {
                    Weather = returnedWeather;
                } else
                {
                    logger.Error("MiddlewareService RunUpdateWeather - Null Weather Received");
                }
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }
        /// <summary>
        /// Returns null when GET_WEATHER is paused or the call throws; otherwise it returns
        /// whatever the client gives back, which may also be null.
        /// </summary>
        public WeatherDTO UpdateWeather()
        {
            WeatherDTO weatherDTO = null;
            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_WEATHER").FirstOrDefault();
            if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
            {
                try
                {
                    weatherDTO = client.GetWeather(httpClient, name);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled error has occurred");
                }
            }
            return weatherDTO;
        }

        /// <summary>
        /// Mirrors the server advertisement list locally. Local ads whose Title matches no server
        /// ad are deleted together with their data files, every server ad is upserted,
        /// AdvertisementUpdate is raised, and the referenced files are then fetched. A null list is
        /// logged and changes nothing; an empty list deletes every local ad.
        /// </summary>
        public void UpdateAdvertisements()
        {
            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_ADVERTISEMENTS").FirstOrDefault();
            if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
            {
                try
                {
                    List<AdvertisementDTO> advertisements = client.GetAdvertisements(httpClient,name);
                    if (advertisements != null)
                    {
                        //Remove Ads that don't exist
                        List<Advertisement> localAds = repository.GetAdvertisements();
                        // Left join on Title: a local ad with no server ad of the same title gets
                        // a null match and is selected for removal. Ads are matched by title, not
                        // Id, so renaming an ad on the server deletes the local copy and its file.
                        var removeAds = (from p in localAds
                                         join ext in advertisements
                                         on p.Title equals ext.Title
                                         into j
                                         from ip in j.DefaultIfEmpty()
                                         where ip == null
                                        select p)?.ToList();
                        if (removeAds != null && removeAds.Any())
                        {
                            logger.Info($"Removing {removeAds.Count()} Advertisements");
                            removeAds.ForEach(x => localAds.Remove(x));
                            // Data files are removed before the ad rows, using the DataFile of
                            // each loaded ad.
                            removeAds.ForEach(x => repository.RemoveDataFile(x.DataFile));
                            repository.RemoveAdvertisements(removeAds);
                        }

                        foreach (var advertisementDTO in advertisements)
                        {
                            // Each ad is rebuilt from the DTO with the server Id, and
                            // PlacementType is cast straight to AdvertisementTypes, so a server
                            // value with no matching enum member is stored as that raw number.
                            Advertisement advertisement = new Advertisement()
                            {
                                Id = advertisementDTO.Id,
                                AdvertisementType = (AdvertisementTypes)advertisementDTO.PlacementType,
                                Title = advertisementDTO.Title,
                                Description = advertisementDTO.Description,
                                StartDate = advertisementDTO.StartDate,
                                EndDate = advertisementDTO.EndDate,
                                ScreenSaver = advertisementDTO.ScreenSaver,
                                HomeScreen = advertisementDTO.HomeScreen,
                                FullScreen = advertisementDTO.FullScreen,
                                ShowTitle = advertisementDTO.ShowTitle,
                                ProductId = advertisementDTO.ProductId,
                                DataFileGuid = advertisementDTO.DataFileGuid.ToString()
                            };
                            repository.UpsertAdvertisement(advertisement);
                        }
                        // Raised before GetDataFiles runs, so handlers can see ads whose image
                        // data has not yet been downloaded.
                        AdvertisementUpdate?.Invoke(this, EventArgs.Empty);
                        logger.Info($"MiddlewareService UpdateAdvertisements - Saved {advertisements.Count()} Advertisements to the Database");
                        if(advertisements.Any())
                        {
                            // Passes every ad's file GUID; GetDataFiles asks the repository which
                            // of them still need downloading.
                            GetDataFiles(advertisements.Select(x => x.DataFileGuid.ToString()).ToList());
                        }
                    }
                    else
                    {
                        logger.Error("MiddlewareService UpdateAdvertisements - Null Advertisement List Received");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "MiddlewareService UpdateAdvertisements - An unhandled Exception has occurred");
                }
            }
        }

        public void RunUpdateAdvertisements(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                UpdateAdvertisements();               
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Mirrors server promotions into the repository. Local promotions whose PromotionCode
        /// matches no server Id are removed, and each server promotion is merged into its local
        /// record, or a new one. The promotion's product list is reconciled the same way, and
        /// PromotionUpdate is raised after all promotions are saved. Pause window is a fixed 12
        /// minutes, and this is the only client call here made without httpClient.
        /// </summary>
        public void UpdatePromotions()
        {
            ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_PROMOTIONS").FirstOrDefault();
            if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(12) < DateTime.Now)
            {
                try
                {
                    List<PromotionDTO> promotions = client.GetPromotions(name);
                    if (promotions != null)
                    {
                        logger.Info($"There were {promotions.Count} promotions returned from Middleware");

                        List<Promotion> localPromos = repository.GetPromos().ToList();

                        // Left join from local promotions to server promotions on PromotionCode =
                        // Id; a null match marks a local promotion the server no longer lists.
                        var removeLocalJoin = (from p in localPromos
                                               join ext in promotions
                                               on p.PromotionCode equals ext.Id
                                                     into j
                                               from lp in j.DefaultIfEmpty()
                                               where lp == null
                                               select p);

                        var removeLocal = removeLocalJoin?.ToList();

                        if (removeLocal != null && removeLocal.Any())
                        {
                            logger.Info($"Removing {removeLocal.Count} promos from the database");
                            removeLocal.ForEach(x => localPromos.Remove(x));
                            repository.RemovePromos(removeLocal);
                        }
                        //For each item returned... insert/add to local database
                        foreach (var import in promotions)
                        {
                            // Looks up the local promotion by code after removals, so only
                            // surviving records are updated in place.
                            Promotion promotion = localPromos.Where(x => x.PromotionCode == import.Id).FirstOrDefault();
                            if (promotion == null)
                            {
                                promotion = new Promotion();
                            }
                            // A null server adjustment is stored as 0.
                            promotion.Adjustment = import.Adjustment == null ? 0.0M : (decimal)import.Adjustment;
                            promotion.Days = import.Days;
                            promotion.EndDate = import.EndDate;
                            promotion.EndTime = import.EndTime;

                            promotion.LastUpdated = DateTime.Now;
                            promotion.PromotionCode = import.Id;
                            promotion.StartDate = import.StartDate;
                            promotion.StartTime = import.StartTime;
                            promotion.Title = import.Title;
                            promotion.Categories = import.ProductCategories;

                            promotion.PromotionTypeId = (PromotionTypes)import.PromotionTypeId;
                            promotion.AdjustmentType = import.DiscountMethod;
                            // A promotion loaded without products, or a new one, gets an empty
                            // list so the diff and add steps below can use it.
                            if (promotion.PromotionProducts == null)
                            {
                                promotion.PromotionProducts = new List<PromotionProduct>();

                            }
                            List<PromotionProductDTO> importPromos = new List<PromotionProductDTO>();
                            // The server's Products list is copied into importPromos; a null
                            // Products list throws here and the catch ends the whole update.
                            if (import.Products.Any())
                            {
                                foreach (PromotionProductDTO importPromotionProduct in import.Products)
                                {
                                    importPromos.Add(importPromotionProduct);
                                }
                            }

                            // Same left-join pattern on ProductCode: local promotion products
                            // missing from the server list are removed both from the promotion and
                            // from the repository.
                            var removeProductsJoin = (from p in promotion.PromotionProducts
                                                      join ext in importPromos
                                                      on p.ProductCode equals ext.ProductCode
                                                      into j
                                                      from lpp in j.DefaultIfEmpty()
                                                      where lpp == null
                                                      select p);
                            var removeProducts = removeProductsJoin?.ToList();
                            if (removeProducts != null && removeProducts.Any())
                            {
                                removeProducts.ForEach(x => promotion.PromotionProducts.Remove(x));
                                repository.RemovePromotionProducts(removeProducts);
                            }
                            foreach (var item in importPromos)
                            {
                                // Existing products are updated in place by ProductCode and new
                                // ones are appended, so a product listed twice on the server ends
                                // up as one entry with the last Adjust value.
                                PromotionProduct product = promotion.PromotionProducts.Where(x => x.ProductCode == item.ProductCode).FirstOrDefault();
                                if (product == null)
                                {
                                    product = new PromotionProduct();
                                    promotion.PromotionProducts.Add(product);
                                }
                                product.PromotionId = promotion.Id;
                                product.ProductCode = item.ProductCode;
                                product.Adjust = item.Adjust;
                            }
                            // After each promotion is saved, the repository is cast to
                            // EquipmentRepositorySqlite to run its promotion clean-up, so this
                            // method needs that concrete repository type.
                            repository.UpsertPromos(promotion);
                            ((EquipmentRepositorySqlite)repository).CheckRemovePromotions();
                        }
                        // Raised once after all promotions, and only when the server returned a
                        // non-null list.
                        PromotionUpdate?.Invoke(this, EventArgs.Empty);

                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "MiddlewareService UpdatePromotions - An unhandled exception has occurred");
                }
            }
        }

        public void RunUpdatePromotions(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                UpdatePromotions();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Downloads only the files the repository reports as missing from the given GUIDs, storing
        /// each one under the GUID the server returns. A null or empty list does nothing, and files
        /// with no data are skipped without logging. Unlike most calls here it has no try/catch, so
        /// client or repository exceptions reach the caller, which in UpdateAdvertisements logs
        /// them.
        /// </summary>
        public void GetDataFiles(List<string> dataFileGuids)
        {
            if (dataFileGuids != null && dataFileGuids.Any())
            {
                // The download list is requested before the GET_FILE pause check, so the
                // repository is queried even while downloads are paused.
                List<string> filesToDownload = repository.GetDataFileDownloadList(dataFileGuids).ToList();
                ServerError serverError = client.Errors.Where(x => x.ServerErrorName == "GET_FILE").FirstOrDefault();
                if (serverError == null || serverError.ServerErrorStartTime.AddMinutes(SendingThreadsPauseDuration) < DateTime.Now)
                {
                    foreach (string dataFileGuid in filesToDownload)
                    {
                        DataFileDTO dataFile = client.GetFile(httpClient, name,dataFileGuid);
                        if (dataFile != null && dataFile.Data != null)
                        {
                            logger.Info("MiddlewareService GetDataFiles - Downloaded " + dataFile.DataFileGuid.ToString() + " (" + dataFile.Data.Length.ToString() + " bytes)");
                            repository.UpsertDataFile(new DataModel.DataFile()
                            {
                                Id = dataFile.DataFileGuid.ToString(),
                                Data = dataFile.Data
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records interface counters each interval; UpdateNetworkUsage handles its own exceptions,
        /// so the loop continues after a failure.
        /// </summary>
        public void RunUpdateNetworkUsage(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                UpdateNetworkUsage();
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Stores one statistic per non-loopback interface, or nothing at all when the platform
        /// reports no network available. It makes no server call and has no pause check.
        /// </summary>
        public void UpdateNetworkUsage()
        {
            try
            {
                if(!NetworkInterface.GetIsNetworkAvailable())
                {
                    return;
                }
                List<Stats> networkStats = new List<Stats>();
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                for (int i = 0; i < nics.Count(); i++)
                {
                    if (nics[i].NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        Stats networkStat = new Stats();
                        // The key is "Network" followed by the MAC in PhysicalAddress.ToString
                        // form, e.g. 00-11-22-33-44-55 gives "Network001122334455", so each
                        // interface keeps a stable key across passes.
                        networkStat.Key = "Network" + nics[i].GetPhysicalAddress().ToString();
                        // Stores the interface's running received-byte counter as a string, not
                        // the bytes received since the previous pass.
                        networkStat.Value = nics[i].GetIPv4Statistics().BytesReceived.ToString();
                        networkStat.Created = DateTime.Now;
                        networkStats.Add(networkStat);
                    }
                }
                repository.UpsertNetworkUsage(networkStats);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MiddlewareService UpdateNetworkUsage - An unhandled Exception has occurred");
            }
        }
        #endregion Public Methods

    }
}
