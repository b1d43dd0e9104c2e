/*
 * The storage contract the kiosk services use for synced content and locally recorded
 * transactions. Content methods upsert or remove rows by key. Transaction methods come in pairs: a
 * read of pending rows, and a Mark...Complete method that takes those rows back to set Posted.
 * Bills have one step before that: MarkPendingCollectionsCollected stamps the uncollected bills so
 * that GetPendingCollections can return them.
 */
using System;
using System.Collections.Generic;
using Service.Configuration.Enums;

namespace DataModel.Repositories
{
    public interface IEquipmentRepository
    {
        /// <summary>
        /// The SQLite implementation returns DateTime.MinValue when no bill has been collected.
        /// </summary>
        DateTime GetLastCollection();

        List<Product> GetProducts();
        Product GetProduct(string code);
        void UpsertProduct(Product product);
        void RemoveProducts(List<Product> products);

        /// <summary>
        /// Returns the slots whose Active flag equals the argument.
        /// </summary>
        List<PlanogramSlot> GetPlanogramSlots(bool active);
        PlanogramSlot GetPlanogramSlot(int slotNum, bool active);
        void UpsertPlanogramSlot(PlanogramSlot planogramSlot);

        ProductImage GetProductImage(string productCode, ImageTypes imageType);
        void UpsertProductImages(List<ProductImage> productImages);

        void UpsertDataFile(DataFile dataFile);
        DataFile GetDataFile(string id);
        void RemoveDataFile(DataFile dataFile);
        List<string> GetDataFileDownloadList(List<string> dataFileGuids);

        List<Sale> GetAllPendingSales();
        void MarkPendingSalesComplete(List<Sale> sales);
        List<Reload> GetPendingReloads();
        void MarkPendingReloadsComplete(List<Reload> reloads);

        void MarkPendingCollectionsCollected();
        List<Bill> GetPendingCollections();
        void MarkPendingCollectionsComplete(List<Bill> bills);

        List<Message> GetPendingMessages();
        List<Message> GetPendingEvents();
        void MarkPendingMessagesComplete(List<Message> messages);
        void AddMessage(MessageTypes messageType, string recipient, string subject, string body);

        List<Advertisement> GetAdvertisements();
        void UpsertAdvertisement(Advertisement advertisement);
        void RemoveAdvertisements(List<Advertisement> advertisements);

        List<Promotion> GetPromos();
        void UpsertPromos(Promotion promotion);
        void RemovePromos(List<Promotion> promotions);
        void RemovePromotionProducts(List<PromotionProduct> promotionProducts);

        void UpsertNetworkUsage(List<Stats> networkStats);

        /// <summary>
        /// Keeps transactions and pending attachments; removes products, slots, images, promotions,
        /// advertisements and the other files.
        /// </summary>
        void ClearContent();
    }
}
