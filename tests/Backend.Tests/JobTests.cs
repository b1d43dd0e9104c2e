/*
 * Each test builds a Kiosk from the equipment data the test server will serve and the settings
 * that switch jobs on. It then either starts the service and polls with Kiosk.WaitFor until an
 * effect shows, or calls one job directly. Results are read back from the kiosk's database through
 * Query and from the server's saved equipment, where every post is appended under its route name,
 * so Equipment["sales"] holds one entry per post.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using DataModel;
using DataModel.Repositories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Service.Middleware;
using Service.Middleware.Model;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// One test a job, through MiddlewareService as the start builds it, against the Middleware stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// One Guid shared by the tests that link a message or an advertisement to a data file; the
        /// file's Id is its string form.
        /// </summary>
        private static readonly Guid fileGuid = Guid.NewGuid();

        /// <summary>
        /// Settings with one job switched on: Every("MIDDLEWARE_SENDHEARTBEAT") gives {
        /// MIDDLEWARE_SENDHEARTBEAT = "1" }, and a second argument replaces the "1".
        /// </summary>
        private static Dictionary<string, string> Every(string setting, string seconds = "1")
        {
            return new Dictionary<string, string>() { [setting] = seconds };
        }

        [Fact]
        public void ProvisioningSavesTheKeyAndSoftReboots()
        {
            // A blank API key and name leave the kiosk unregistered; the test expects Start to
            // provision it and then raise SoftReboot.
            var kiosk = new Kiosk(settings: new Dictionary<string, string>() { ["MIDDLEWARE_APIKEY"] = "", ["NAME"] = "", ["MIDDLEWARE_PROVISIONING"] = "900" });
            var service = kiosk.Build().Service;
            bool softReboot = false;
            service.SoftReboot += (sender, e) => softReboot = true;

            service.Start();
            Kiosk.WaitFor(() => softReboot);
            service.Stop();

            // The server stores the tag it was sent, so finding exactly one file tagged with this
            // machine's MAC proves the service sent that MAC as its tag.
            var registered = Directory.GetFiles(Kiosk.ServerFolder, "*.json").Select(x => JObject.Parse(File.ReadAllText(x)))
                .Single(x => (string)x["tag"] == SerialNumber.GetMacAddress());
            // A new ConfigurationService reads the settings back from disk, so these checks fail
            // if the key and name were only held in memory.
            var saved = new ConfigurationService(kiosk.SettingsPath, kiosk.DatabasePath);
            Assert.Equal((string)registered["apiKey"], saved.GetValue(SettingNames.MIDDLEWARE_APIKEY));
            Assert.Equal((string)registered["name"], saved.GetValue(SettingNames.NAME));
            Assert.Equal((string)registered["activationCode"], service.ActivationCode);
        }

        [Fact]
        public void HeartbeatRunsQueuedCommands()
        {
            // The server hands out one queued command per heartbeat, in order, so once HardReboot
            // raises Reboot the two earlier commands have run; the Castles and Ingenico settings
            // fit the payment client and the card reader whose reboots are counted.
            var kiosk = new Kiosk(new
            {
                commands = new[] { "DataSync", "ResetTerminal", "HardReboot" },
                products = new[] { new ProductDTO() { Code = "P1" } }
            }, new Dictionary<string, string>() { ["MIDDLEWARE_SENDHEARTBEAT"] = "1", ["CASTLES_IPADDRESS"] = "127.0.0.1", ["INGENICO_PORT"] = "/dev/ttyUSB0" });
            var built = kiosk.Build();
            bool reboot = false;
            built.Service.Reboot += (sender, e) => reboot = true;

            built.Service.Start();
            Kiosk.WaitFor(() => reboot);
            built.Service.Stop();

            // Nothing was seeded, so P1 here shows that a product sync ran.
            Assert.Equal("P1", kiosk.Query(x => x.Products.Single().Code));
            // The queued commands must reboot the payment client and the card reader exactly once
            // each.
            Assert.Equal(1, ((CastlesPay)built.CreditHandler.Client).RebootCount);
            Assert.Equal(1, ((IngenicoUC285)built.Devices.GetDevice<IMagneticStripeReader>()).RebootCount);
            var terminal = built.Devices.GetDevice<ICastlesTerminal>();
            Assert.Contains(kiosk.Equipment["heartbeats"], x => (string)x["name"] == terminal.SerialNumber && (string)x["subcomponentIpAddress"] == "127.0.0.1");
        }

        [Fact]
        public void HeartbeatIgnoresAnUnknownCommand()
        {
            // Format is a command the service is expected not to know: the heartbeat must take it
            // off the queue and do nothing with it.
            var kiosk = new Kiosk(new { commands = new[] { "Format" }, products = new[] { new ProductDTO() { Code = "P1" } } }, Every("MIDDLEWARE_SENDHEARTBEAT"));
            var service = kiosk.Build().Service;
            bool rebooted = false;
            service.Reboot += (sender, e) => rebooted = true;
            service.SoftReboot += (sender, e) => rebooted = true;

            service.Start();
            Kiosk.WaitFor(() => service.LastHeartbeat > DateTime.MinValue);
            service.Stop();

            Assert.Empty(kiosk.Equipment["commands"]);
            Assert.False(rebooted);
            // Neither a product sync nor a message may follow from the unknown command.
            Assert.Equal(0, kiosk.Query(x => x.Products.Count() + x.Messages.Count()));
        }

        /// <summary>
        /// CleanDatabase clears the content only while the idle screen shows; from the payment
        /// screen it must leave the product and report failure. Either way it writes one message
        /// and keeps the sales.
        /// </summary>
        [Theory]
        [InlineData("Ui.Kiosk.IdleActivity", "CleanDatabaseFMSSuccess")]
        [InlineData("Ui.Kiosk.PaymentActivity", "CleanDatabaseFMSFailed")]
        public void CleanDatabaseClearsTheContentOnlyWhenIdle(string activity, string subject)
        {
            var kiosk = new Kiosk(new { commands = new[] { "CleanDatabase" } }, Every("MIDDLEWARE_SENDHEARTBEAT"));
            var built = kiosk.Build();
            // Set before Start, so the command sees this screen when the first heartbeat runs it.
            built.Session.CurrentActivity = activity;
            kiosk.Seed(new Product() { Code = "P1" }, new Sale() { TransactionId = "1" });

            built.Service.Start();
            Kiosk.WaitFor(() => kiosk.Query(x => x.Messages.Any()));
            built.Service.Stop();

            var message = kiosk.Query(x => x.Messages.Single());
            Assert.Equal(subject, message.Subject);
            Assert.Equal(activity == "Ui.Kiosk.IdleActivity" ? 0 : 1, kiosk.Query(x => x.Products.Count()));
            Assert.Equal(1, kiosk.Query(x => x.Sales.Count()));
        }

        [Fact]
        public void ProductsAndPlanogramAreSynced()
        {
            // Slot 2 refers to a product that is not served; only slot 1 is expected to be kept,
            // and it is stored inactive.
            var kiosk = new Kiosk(new
            {
                products = new[] { new ProductDTO() { Code = "P1", Barcodes = new[] { "111", "222" } }, new ProductDTO() { Code = "P2" } },
                planogram = new[] { new PlanogramSlotDTO() { SlotNum = 1, Par = 5, ProductCode = "P1" }, new PlanogramSlotDTO() { SlotNum = 2, Par = 5, ProductCode = "UNKNOWN" } }
            }, Every("MIDDLEWARE_UPDATEPRODUCTS", "3600"));
            var service = kiosk.Build().Service;
            // Seeded but not served, so the sync must remove it.
            kiosk.Seed(new Product() { Code = "GONE" });
            bool updated = false;
            service.ProductUpdate += (sender, e) => updated = true;

            // With an interval of 3600, only the run made at Start falls inside the test;
            // ProductUpdate marks its end.
            service.Start();
            Kiosk.WaitFor(() => updated);
            service.Stop();

            Assert.Equal(new[] { "P1", "P2" }, kiosk.Query(x => x.Products.Select(y => y.Code).OrderBy(y => y).ToList()));
            Assert.Equal("111,222", kiosk.Query(x => x.Products.Find("P1").Barcodes));
            var slot = kiosk.Query(x => x.PlanogramSlots.Single());
            Assert.Equal((1, 5, "P1", false), (slot.SlotNum, slot.Par, slot.ProductCode, slot.Active));
        }

        [Fact]
        public void ProductImagesAreStoredWithTheirData()
        {
            // Three images: a valid one for P1, one whose type Hologram is expected to be
            // rejected, and a newer image for P2.
            var image = new ProductImageDTO() { ProductCode = "P1", ImageType = "Thumbnail", MimeType = "image/png", LastUpdated = DateTime.Now, Data = new byte[] { 1, 2, 3 } };
            var invalid = new ProductImageDTO() { ProductCode = "P1", ImageType = "Hologram", Data = new byte[] { 4 } };
            var updated = new ProductImageDTO() { ProductCode = "P2", ImageType = "Thumbnail", MimeType = "image/png", LastUpdated = DateTime.Now, Data = new byte[] { 5 } };
            var kiosk = new Kiosk(new { productimages = new[] { image, invalid, updated } });
            var service = kiosk.Build().Service;
            // The seeded P2 image is a day older than the served one, so the sync must replace it
            // and drop its file "old".
            kiosk.Seed(new ProductImage() { ProductCode = "P2", ImageType = "Thumbnail", LastUpdated = updated.LastUpdated.AddDays(-1), DataFileId = "old" }, new DataFile() { Id = "old", Data = new byte[] { 6 } });

            service.UpdateProductImages();

            var repository = new EquipmentRepositorySqlite(kiosk.DatabasePath);
            Assert.Equal(image.Data, repository.GetProductImage("P1", ImageTypes.Thumbnail).DataFile.Data);
            var refreshed = repository.GetProductImage("P2", ImageTypes.Thumbnail);
            Assert.Equal(updated.LastUpdated, refreshed.LastUpdated);
            Assert.Equal(updated.Data, refreshed.DataFile.Data);
            Assert.Null(repository.GetDataFile("old"));
            // Two images remain, P1's and the refreshed P2's; the Hologram image was not stored.
            Assert.Equal(2, kiosk.Query(x => x.ProductImages.Count()));
        }

        [Fact]
        public void WeatherIsKept()
        {
            // With an interval of 3600 only the first weather fetch runs, and Weather stays null
            // until it has.
            var kiosk = new Kiosk(new { weather = new WeatherDTO() { Temperature = 21.5M, Description = "Sunny" } }, Every("MIDDLEWARE_UPDATELOCATION", "3600"));
            var service = kiosk.Build().Service;

            service.Start();
            Kiosk.WaitFor(() => service.Weather != null);
            service.Stop();

            Assert.Equal("Sunny", service.Weather.Description);
        }

        [Fact]
        public void SalesArePostedInTensAndMarkedComplete()
        {
            var kiosk = new Kiosk(settings: Every("MIDDLEWARE_SENDSALES", "3600"));
            var service = kiosk.Build().Service;
            kiosk.Seed(Enumerable.Range(1, 11).Select(x => new Sale() { TransactionId = x.ToString(), TransactionDate = DateTime.Now, SaleItems = new List<SaleItem>() { new SaleItem() { ProductCode = "P1", Quantity = 1 } } }).ToArray());

            service.Start();
            Kiosk.WaitFor(() => kiosk.Query(x => x.Sales.All(y => y.Posted)));
            service.Stop();

            var posts = kiosk.Equipment["sales"];
            // Each entry is one post holding an array of sales, so the eleven sales go out as 10
            // and then 1.
            Assert.Equal(new[] { 10, 1 }, posts.Select(x => x.Count()));
            Assert.Equal("P1", (string)posts[1][0]["SaleItems"][0]["ProductCode"]);
        }

        [Fact]
        public void ReloadsArePostedAndMarkedComplete()
        {
            var kiosk = new Kiosk(settings: Every("MIDDLEWARE_SENDRELOADS", "3600"));
            var service = kiosk.Build().Service;
            kiosk.Seed(new Reload() { TransactionId = "R1", TransactionDate = DateTime.Now, ReloadAmount = 20, PaymentTypeId = PaymentTypes.Credit });

            service.Start();
            Kiosk.WaitFor(() => kiosk.Query(x => x.Reloads.Single().Posted));
            service.Stop();

            var reload = kiosk.Equipment["reloads"].Single().Single();
            Assert.Equal(("R1", (int)PaymentTypes.Credit), ((string)reload["TransactionId"], (int)reload["PaymentTypeId"]));
        }

        [Fact]
        public void CashCollectionsArePostedByCollectionDate()
        {
            var kiosk = new Kiosk(settings: Every("MIDDLEWARE_SENDCOLLECTIONS", "3600"));
            var service = kiosk.Build().Service;
            // Two 20 bills were collected yesterday; the 5, 5 and 10 have no collection date yet.
            DateTime? yesterday = DateTime.Now.AddDays(-1);
            kiosk.Seed(new Bill() { Denomination = 20, CollectionDate = yesterday }, new Bill() { Denomination = 20, CollectionDate = yesterday },
                new Bill() { Denomination = 5 }, new Bill() { Denomination = 5 }, new Bill() { Denomination = 10 });

            // PostCollection is expected to give the three undated bills a collection of their own
            // before the job posts.
            service.PostCollection();
            service.Start();
            Kiosk.WaitFor(() => kiosk.Query(x => x.Bills.All(y => y.Posted)));
            service.Stop();

            // Each post becomes "denomination x quantity" pairs joined by commas, so yesterday's
            // collection reads 20x2 and the new one 5x2,10x1.
            var collections = kiosk.Equipment["cash"].Select(x => string.Join(",", x["Denominations"].Select(y => $"{(decimal)y["Denomination"]}x{y["Quantity"]}")));
            // Sorted, so the check does not depend on the order of the two posts.
            Assert.Equal(new[] { "20x2", "5x2,10x1" }, collections.OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void CashCollectionsWaitAfterAnError()
        {
            var kiosk = new Kiosk();
            var service = kiosk.Build().Service;
            // A bill whose CollectionDate cannot be read makes reading the bills fail.
            kiosk.Query(x => x.Database.ExecuteSqlRaw("INSERT INTO Bills (Denomination, CollectionDate, Posted) VALUES (5, 'unreadable', 0)"));
            var errors = new MemoryTarget() { Layout = "${message}" };
            var logging = LogManager.Configuration ?? new LoggingConfiguration();
            logging.AddRuleForOneLevel(LogLevel.Error, errors, typeof(MiddlewareService).FullName);
            LogManager.Configuration = logging;
            // Cancels after one second, which ends RunPostCollections; with a one-hour interval
            // only one attempt fits, so exactly one error shows that the job waits after a failure
            // instead of retrying at once.
            service.cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

            service.RunPostCollections(TimeSpan.FromHours(1));

            Assert.Single(errors.Logs.ToList(), x => x.Contains("Cash Collections"));
        }

        [Fact]
        public void MessagesAndEventsArePosted()
        {
            var kiosk = new Kiosk();
            var service = kiosk.Build().Service;
            // The event message names the seeded file in Attachments; the platform message has
            // none.
            kiosk.Seed(new DataFile() { Id = fileGuid.ToString(), Data = new byte[] { 7, 8 } },
                new Message() { MessageType = MessageTypes.Platform, MessageTime = DateTime.Now, Subject = "Door open" },
                new Message() { MessageType = MessageTypes.Event, MessageTime = DateTime.Now, Subject = "Photo", Attachments = fileGuid.ToString() });

            service.PostMessages();

            var equipment = kiosk.Equipment;
            // Platform messages go to the messages list and Event messages to events, one post
            // each.
            Assert.Equal("Door open", (string)equipment["messages"].Single().Single()["Subject"]);
            var posted = equipment["events"].Single().Single();
            Assert.Equal("Photo", (string)posted["Subject"]);
            // The file's bytes are posted inline, and Newtonsoft reads the base64 text back as
            // byte[].
            Assert.Equal(new byte[] { 7, 8 }, (byte[])posted["Attachments"][0]["Data"]);
            Assert.True(kiosk.Query(x => x.Messages.All(y => y.Posted)));
        }

        [Fact]
        public void AdvertisementsAreSyncedWithTheirFiles()
        {
            var kiosk = new Kiosk(new
            {
                advertisements = new[] { new AdvertisementDTO() { Id = 1, PlacementType = 1, Title = "New", DataFileGuid = fileGuid } },
                datafiles = new[] { new DataFileDTO() { DataFileGuid = fileGuid, Data = new byte[] { 9 } } }
            });
            var service = kiosk.Build().Service;
            // The old advertisement and its file are not served, so both must be gone after the
            // sync.
            kiosk.Seed(new Advertisement() { Id = 2, Title = "Old", DataFileGuid = "old" }, new DataFile() { Id = "old", Data = new byte[] { 1 } });

            service.UpdateAdvertisements();

            Assert.Equal("New", kiosk.Query(x => x.Advertisements.Single().Title));
            var file = kiosk.Query(x => x.DataFiles.Single());
            Assert.Equal(fileGuid.ToString(), file.Id);
            Assert.Equal(new byte[] { 9 }, file.Data);
        }

        [Fact]
        public void PromotionsAreSynced()
        {
            // Promotion 7 is served with only P1; promotion 8 ended two days ago.
            var kiosk = new Kiosk(new
            {
                promotions = new[]
                {
                    new PromotionDTO() { Id = 7, Title = "Summer", EndDate = DateTime.Today.AddDays(10), PromotionTypeId = 1, Products = new List<PromotionProductDTO>() { new PromotionProductDTO() { ProductCode = "P1", Adjust = 1 } } },
                    new PromotionDTO() { Id = 8, Title = "Ended", EndDate = DateTime.Today.AddDays(-2), PromotionTypeId = 1, Products = new List<PromotionProductDTO>() }
                }
            });
            var service = kiosk.Build().Service;
            // The seeded promotion 7 lists P1 and P2, so the sync must drop P2 and take the served
            // Adjust for P1.
            kiosk.Seed(new Promotion() { PromotionCode = 7, EndDate = DateTime.Today.AddDays(10), PromotionProducts = new List<PromotionProduct>() { new PromotionProduct() { ProductCode = "P1" }, new PromotionProduct() { ProductCode = "P2" } } });

            service.UpdatePromotions();

            var promotions = new EquipmentRepositorySqlite(kiosk.DatabasePath).GetPromos();
            // Only promotion 7 is expected back; the ended one is not.
            var promotion = Assert.Single(promotions);
            Assert.Equal((7, "Summer"), (promotion.PromotionCode, promotion.Title));
            Assert.Equal(("P1", 1M), (promotion.PromotionProducts.Single().ProductCode, promotion.PromotionProducts.Single().Adjust));
        }

        [Fact]
        public void MetadataCarriesTheProbeTemperatures()
        {
            // SensorBoard reads probe=degrees lines from the file at its port, so this file gives
            // one probe, cooler, at 4.5.
            string probes = Path.Combine(Directory.CreateTempSubdirectory("probes").FullName, "probes");
            File.WriteAllText(probes, "cooler=4.5");
            var kiosk = new Kiosk(settings: new Dictionary<string, string>() { ["SENSORBOARD_PORT"] = probes });
            var service = kiosk.Build().Service;

            service.Start();
            Kiosk.WaitFor(() => kiosk.Equipment["metadataupdate"] != null);
            service.Stop();

            var metadata = kiosk.Equipment["metadataupdate"][0];
            Assert.Equal(SerialNumber.GetMacAddress(), (string)metadata["Tag"]);
            // Temperatures is sent as a JSON string inside the metadata, so it is parsed a second
            // time.
            Assert.Equal(4.5M, (decimal)JObject.Parse((string)metadata["Temperatures"])["cooler"]);
        }

        [Fact]
        public void MetadataWithoutProbesIsSentOnce()
        {
            var kiosk = new Kiosk();
            var service = kiosk.Build().Service;
            // A fresh source that is never cancelled, so RunUpdateMetadata must return by itself.
            service.cts = new CancellationTokenSource();

            // With no sensor board port the MockSensorBoard has no probes; the job is expected to
            // post once and stop even with a 10 ms interval, and 30 seconds bounds the wait.
            Assert.True(Task.Run(() => service.RunUpdateMetadata(TimeSpan.FromMilliseconds(10))).Wait(TimeSpan.FromSeconds(30)));

            Assert.Single(kiosk.Equipment["metadataupdate"]);
        }

        [Fact]
        public void NetworkUsageIsStoredPerCard()
        {
            var kiosk = new Kiosk();
            var service = kiosk.Build().Service;

            service.UpdateNetworkUsage();

            // Usage is stored under "Network" plus the card's MAC as GetMacAddress gives it.
            Assert.Contains("Network" + SerialNumber.GetMacAddress(), kiosk.Query(x => x.Stats.Select(y => y.Key).ToList()));
        }

        [Fact]
        public void UnauthorizedStopsTheService()
        {
            // No equipment file holds the key revoked, so the server answers the heartbeat with
            // 401.
            var kiosk = new Kiosk(settings: new Dictionary<string, string>() { ["MIDDLEWARE_APIKEY"] = "revoked", ["MIDDLEWARE_SENDHEARTBEAT"] = "1" });
            var service = kiosk.Build().Service;

            service.Start();
            Kiosk.WaitFor(() => service.Unauthorized);

            Assert.True(service.cts.IsCancellationRequested);
        }

        [Fact]
        public void PingAndNetworkUsageAreAnswered()
        {
            var kiosk = new Kiosk(new { networkusage = new[] { new StatsDTO() { Key = "Network1", Value = "100", Created = DateTime.Now } } });
            var client = new MiddlewareClient(Kiosk.ServerUrl, kiosk.ApiKey);

            Assert.True(client.Ping(null, kiosk.Name));
            Assert.Equal("100", client.GetNetworkUsage(null, kiosk.Name).Single().Value);
        }

        [Fact]
        public void StartRestartsOnSoftRebootAndEndsOnReboot()
        {
            // The two commands are taken by two heartbeats in turn: the first makes Main start the
            // service again, and the second ends Main with exit code 1.
            var kiosk = new Kiosk(new { commands = new[] { "SoftReboot", "HardReboot" } }, Every("MIDDLEWARE_SENDHEARTBEAT"));

            var main = Task.Run(() => Program.Main(new[] { kiosk.SettingsPath }));

            Assert.True(main.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(1, main.Result);
            // One heartbeat per queued command; a third would mean Main kept running after
            // HardReboot.
            Assert.Equal(2, kiosk.Equipment["heartbeats"].Count());
        }
    }
}
