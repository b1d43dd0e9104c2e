using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataModel.Repositories;
using MiddlewareServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Service.CreditHandler;
using Service.Device;
using Service.Middleware;
using Service.Session;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// A kiosk for one test: its settings file and database in a folder of its own, and its equipment
    /// file in the data folder of the Middleware stand-in that all tests share.
    /// </summary>
    public class Kiosk
    {
        /// <summary>
        /// Started once per test run on first use and shared by every kiosk, so each kiosk's
        /// equipment file must carry a unique name.
        /// </summary>
        private static readonly Lazy<(string Url, string Folder)> server = new Lazy<(string, string)>(() =>
        {
            string folder = Directory.CreateTempSubdirectory("middleware").FullName;
            // Port 0 lets the system pick a free port; the bound address is read back from
            // app.Urls.
            var app = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0", folder });
            // Blocks until the server listens, so Urls holds the real port before any test uses
            // it.
            app.StartAsync().Wait();
            return (app.Urls.First(), folder);
        });

        public static string ServerUrl => server.Value.Url;
        public static string ServerFolder => server.Value.Folder;

        public string Name = "kiosk-" + Guid.NewGuid().ToString("N");
        public string ApiKey = Guid.NewGuid().ToString("N");
        public string SettingsPath;
        public string EquipmentPath;

        /// <param name="served">what the stand-in serves this kiosk, in the form of its equipment file</param>
        /// <param name="settings">overrides of the shipped settings.json, where every worker is off (interval 0)</param>
        public Kiosk(object served = null, Dictionary<string, string> settings = null)
        {
            var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            // ToList copies the keys first, since writing to the dictionary while enumerating its
            // Keys would throw.
            foreach (var key in values.Keys.Where(x => x.StartsWith("MIDDLEWARE_SEND") || x.StartsWith("MIDDLEWARE_UPDATE") || x == "MIDDLEWARE_PROVISIONING").ToList())
            {
                values[key] = "0";
            }
            values["NAME"] = Name;
            values["MIDDLEWARE_APIKEY"] = ApiKey;
            values["MIDDLEWARE_URI"] = ServerUrl;
            // Applied last, so a test can turn a worker back on or replace the name, key or
            // address set above.
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                values[setting.Key] = setting.Value;
            }
            SettingsPath = Path.Combine(Directory.CreateTempSubdirectory("kiosk").FullName, "settings.json");
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(values));

            var equipment = served == null ? new JObject() : JObject.FromObject(served);
            equipment["name"] = Name;
            equipment["apiKey"] = ApiKey;
            equipment["tag"] = Name;
            EquipmentPath = Path.Combine(ServerFolder, Name + ".json");
            File.WriteAllText(EquipmentPath + ".tmp", equipment.ToString());
            File.Move(EquipmentPath + ".tmp", EquipmentPath);
        }

        /// <summary>
        /// The services as the start builds them.
        /// </summary>
        public (MiddlewareService Service, DeviceService Devices, CreditHandlerService CreditHandler, SessionService Session) Build()
        {
            return Program.CreateService(SettingsPath);
        }

        /// <summary>
        /// For example, /tmp/kioskX/settings.json gives /tmp/kioskX/settings.db.
        /// </summary>
        public string DatabasePath => Path.ChangeExtension(SettingsPath, ".db");

        /// <summary>
        /// The equipment file as the stand-in left it.
        /// </summary>
        public JObject Equipment => JObject.Parse(File.ReadAllText(EquipmentPath));

        public void Seed(params object[] entities)
        {
            Seed(DatabasePath, entities);
        }

        public static void Seed(string databasePath, params object[] entities)
        {
            using (var store = new EquipmentContext(databasePath))
            {
                store.AddRange(entities);
                store.SaveChanges();
            }
        }

        /// <summary>
        /// The context is disposed as soon as query returns, so the result must not still read from
        /// it.
        /// </summary>
        public T Query<T>(Func<EquipmentContext, T> query)
        {
            using (var store = new EquipmentContext(DatabasePath))
            {
                return query(store);
            }
        }

        /// <summary>
        /// Polls every 100 ms and fails the test after 30 seconds rather than hanging.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
