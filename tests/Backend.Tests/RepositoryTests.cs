/*
 * Checks the SQLite repository and ConfigurationService against a database file in each test's own
 * temp folder. Rows are seeded straight through EquipmentContext with Kiosk.Seed and read back
 * through the repository, covering pending sales, bill collections, the download list, ended
 * promotions and settings saved over the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModel;
using DataModel.Repositories;
using Service.Configuration;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The store's and the settings' rules that the jobs rest on.
    /// </summary>
    public class RepositoryTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder and an empty
        /// store.
        /// </summary>
        private string databasePath = Path.Combine(Directory.CreateTempSubdirectory("store").FullName, "store.db");
        private EquipmentRepositorySqlite repository;

        public RepositoryTests()
        {
            repository = new EquipmentRepositorySqlite(databasePath);
        }

        [Fact]
        public void SaleMarkedCompleteIsNotPendingAgain()
        {
            Kiosk.Seed(databasePath, new Sale() { TransactionId = "1", SaleItems = new List<SaleItem>() { new SaleItem() { ProductCode = "A" } } },
                new Sale() { TransactionId = "2", SaleItems = new List<SaleItem>() });

            var pending = repository.GetAllPendingSales();
            Assert.Equal("A", pending.Single(x => x.TransactionId == "1").SaleItems.Single().ProductCode);
            repository.MarkPendingSalesComplete(pending.Where(x => x.TransactionId == "1").ToList());

            // Sale 2 has no items yet still counts as pending, so it is what remains once sale 1
            // is marked complete.
            Assert.Equal("2", repository.GetAllPendingSales().Single().TransactionId);
        }

        [Fact]
        public void CollectedBillsArePendingUntilMarked()
        {
            Kiosk.Seed(databasePath, new Bill() { Denomination = 5 }, new Bill() { Denomination = 10 });
            // Freshly stored bills are not pending, and with no collection yet GetLastCollection
            // gives DateTime.MinValue.
            Assert.Empty(repository.GetPendingCollections());
            Assert.Equal(DateTime.MinValue, repository.GetLastCollection());

            // Marking them collected makes both pending and stamps the collection time, expected
            // below within the last minute.
            repository.MarkPendingCollectionsCollected();
            var pending = repository.GetPendingCollections();
            Assert.Equal(2, pending.Count);
            Assert.True(repository.GetLastCollection() > DateTime.Now.AddMinutes(-1));

            repository.MarkPendingCollectionsComplete(pending);
            Assert.Empty(repository.GetPendingCollections());
        }

        [Fact]
        public void DownloadListHoldsTheFilesNotStoredYet()
        {
            repository.UpsertDataFile(new DataFile() { Id = "stored", Data = new byte[] { 1 } });

            // Only ids without a stored DataFile come back, here one of the two asked for.
            Assert.Equal(new[] { "missing" }, repository.GetDataFileDownloadList(new List<string>() { "stored", "missing" }));
        }

        [Fact]
        public void CheckRemovePromotionsDropsTheEndedOnes()
        {
            // Promotion 1 ended yesterday and promotion 2 ends tomorrow; removing 1 must also
            // delete its PromotionProduct row.
            Kiosk.Seed(databasePath, new Promotion() { PromotionCode = 1, EndDate = DateTime.Today.AddDays(-1), PromotionProducts = new List<PromotionProduct>() { new PromotionProduct() { ProductCode = "A" } } },
                new Promotion() { PromotionCode = 2, EndDate = DateTime.Today.AddDays(1) });

            repository.CheckRemovePromotions();

            Assert.Equal(2, repository.GetPromos().Single().PromotionCode);
            using (var store = new EquipmentContext(databasePath))
            {
                Assert.Empty(store.PromotionProducts);
            }
        }

        [Fact]
        public void SavedSettingOverridesTheFileForTheNextInstance()
        {
            string settingsPath = Path.Combine(Path.GetDirectoryName(databasePath), "settings.json");
            // Both keys are empty in the file and MIDDLEWARE_PROVISIONING is absent, so the saved
            // value and the defaults can be told apart.
            File.WriteAllText(settingsPath, "{ \"MIDDLEWARE_APIKEY\": \"\", \"MIDDLEWARE_SENDSALES\": \"\" }");

            new ConfigurationService(settingsPath, databasePath).SaveToDB(SettingNames.MIDDLEWARE_APIKEY, "key", true, false);

            var configuration = new ConfigurationService(settingsPath, databasePath);
            // The second instance reads the saved key from the database, while the empty and the
            // missing setting fall back to the default passed to GetValue.
            Assert.Equal("key", configuration.GetValue(SettingNames.MIDDLEWARE_APIKEY));
            Assert.Equal(120, configuration.GetValue(SettingNames.MIDDLEWARE_SENDSALES, 120));
            Assert.Equal(900, configuration.GetValue(SettingNames.MIDDLEWARE_PROVISIONING, 900));
        }
    }
}
