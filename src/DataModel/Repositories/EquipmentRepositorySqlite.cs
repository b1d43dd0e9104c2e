/*
 * Reads and writes the kiosk's SQLite store, opening a fresh EquipmentContext for each call so
 * that no tracked entities outlive a call. Query runs a read, and Change runs an edit followed by
 * SaveChanges; Upsert adds a row or overwrites it by primary key inside a Change. Transactions
 * follow a pending-then-posted cycle: callers read the rows with Posted false and later pass the
 * same list back to a MarkPending...Complete method, which sets Posted by id in one UPDATE.
 * ClearContent wipes the synced content but leaves sales, reloads, bills, messages, stats and
 * settings, along with the files that unposted messages attach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using NLog;
using Service.Configuration.Enums;

namespace DataModel.Repositories
{
    public class EquipmentRepositorySqlite : IEquipmentRepository
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private string databasePath;

        public EquipmentRepositorySqlite(string databasePath)
        {
            this.databasePath = databasePath;
            // EnsureCreated builds the schema only when the database has none; it never alters an
            // existing schema.
            using (var context = new EquipmentContext(databasePath))
            {
                context.Database.EnsureCreated();
            }
        }

        #region Private Methods

        /// <summary>
        /// Runs a read in its own context and disposes the context afterwards, so returned entities
        /// are detached. ExecuteUpdate and ExecuteDelete also go through here; they hit the
        /// database at once and need no SaveChanges.
        /// </summary>
        private T Query<T>(Func<EquipmentContext, T> query)
        {
            using (var context = new EquipmentContext(databasePath))
            {
                return query(context);
            }
        }

        /// <summary>
        /// Runs an edit in a new context and writes all tracked changes in one SaveChanges; if the
        /// lambda throws, nothing is saved.
        /// </summary>
        private void Change(Action<EquipmentContext> change)
        {
            using (var context = new EquipmentContext(databasePath))
            {
                change(context);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Find checks the context, then the database, by primary key, so key values must come in
        /// key order, for example ProductCode then ImageType for ProductImage. On a hit, SetValues
        /// copies only the entity's scalar properties onto the stored row, so navigation
        /// collections are not written.
        /// </summary>
        private static void Upsert<T>(EquipmentContext context, T entity, params object[] key) where T : class
        {
            var stored = context.Find<T>(key);
            if (stored == null)
            {
                context.Add(entity);
            }
            else
            {
                context.Entry(stored).CurrentValues.SetValues(entity);
            }
        }

        #endregion Private Methods

        #region Products

        public List<Product> GetProducts()
        {
            return Query(context => context.Products.ToList());
        }

        public Product GetProduct(string code)
        {
            // Null when no product has that code.
            return Query(context => context.Products.FirstOrDefault(x => x.Code == code));
        }

        public void UpsertProduct(Product product)
        {
            Change(context => Upsert(context, product, product.Code));
        }

        public void RemoveProducts(List<Product> products)
        {
            // RemoveRange attaches the detached entities as deleted; SaveChanges throws if one of
            // those rows no longer exists.
            Change(context => context.Products.RemoveRange(products));
        }

        public List<PlanogramSlot> GetPlanogramSlots(bool active)
        {
            // Returns only the slots whose Active equals the argument, so false yields the
            // inactive set.
            return Query(context => context.PlanogramSlots.Where(x => x.Active == active).ToList());
        }

        public PlanogramSlot GetPlanogramSlot(int slotNum, bool active)
        {
            // Null when no slot matches both SlotNum and Active.
            return Query(context => context.PlanogramSlots.FirstOrDefault(x => x.SlotNum == slotNum && x.Active == active));
        }

        public void UpsertPlanogramSlot(PlanogramSlot planogramSlot)
        {
            // Update marks the slot as added when Id is 0 and as modified otherwise, because Id is
            // a generated key.
            Change(context => context.Update(planogramSlot));
        }

        public ProductImage GetProductImage(string productCode, ImageTypes imageType)
        {
            return Query(context =>
            {
                // ImageType is stored as the enum name, for example "Thumbnail", so the enum is
                // compared through its string.
                var productImage = context.ProductImages.FirstOrDefault(x => x.ProductCode == productCode && x.ImageType == imageType.ToString());
                if (productImage != null)
                {
                    // Loaded by hand because DataFile is ignored in the model; it stays null when
                    // no stored file has that id.
                    productImage.DataFile = context.DataFiles.FirstOrDefault(x => x.Id == productImage.DataFileId);
                }
                return productImage;
            });
        }

        public void UpsertProductImages(List<ProductImage> productImages)
        {
            // All the images are saved together in one SaveChanges.
            Change(context => productImages.ForEach(x => Upsert(context, x, x.ProductCode, x.ImageType)));
        }

        #endregion Products

        #region Data Files

        public void UpsertDataFile(DataFile dataFile)
        {
            Change(context => Upsert(context, dataFile, dataFile.Id));
        }

        public DataFile GetDataFile(string id)
        {
            return Query(context => context.DataFiles.FirstOrDefault(x => x.Id == id));
        }

        public void RemoveDataFile(DataFile dataFile)
        {
            if (dataFile != null)
            {
                // ExecuteDelete removes the row at once without loading its Data. A null argument
                // does nothing.
                Query(context => context.DataFiles.Where(x => x.Id == dataFile.Id).ExecuteDelete());
            }
        }

        /// <summary>
        /// The ids of the given data files that are not stored yet.
        /// </summary>
        public List<string> GetDataFileDownloadList(List<string> dataFileGuids)
        {
            // Only ids are loaded, not file contents. Example: asked for a, b, c with b stored,
            // the result is a, c. Except also drops duplicate ids in the input.
            var stored = Query(context => context.DataFiles.Where(x => dataFileGuids.Contains(x.Id)).Select(x => x.Id).ToList());
            return dataFileGuids.Except(stored).ToList();
        }

        #endregion Data Files

        #region Transactions

        public List<Sale> GetAllPendingSales()
        {
            // Include loads each sale's SaleItems in the same query.
            return Query(context => context.Sales.Include(x => x.SaleItems).Where(x => !x.Posted).ToList());
        }

        public void MarkPendingSalesComplete(List<Sale> sales)
        {
            // Posted is set by id in one UPDATE. The objects passed in are not changed, and an
            // empty list updates no rows.
            var ids = sales.Select(x => x.Id).ToList();
            Query(context => context.Sales.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Posted, true)));
        }

        public List<Reload> GetPendingReloads()
        {
            return Query(context => context.Reloads.Where(x => !x.Posted).ToList());
        }

        public void MarkPendingReloadsComplete(List<Reload> reloads)
        {
            var ids = reloads.Select(x => x.Id).ToList();
            Query(context => context.Reloads.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Posted, true)));
        }

        public DateTime GetLastCollection()
        {
            // Max skips null CollectionDate values. The result is DateTime.MinValue when no bill
            // has been collected or the table is empty.
            return Query(context => context.Bills.Max(x => x.CollectionDate)) ?? DateTime.MinValue;
        }

        /// <summary>
        /// Marks the bills still in the cash box as collected now.
        /// </summary>
        public void MarkPendingCollectionsCollected()
        {
            // Held as DateTime? to match the nullable column, so one timestamp marks every bill
            // updated by this call.
            DateTime? now = DateTime.Now;
            Query(context => context.Bills.Where(x => x.CollectionDate == null).ExecuteUpdate(s => s.SetProperty(x => x.CollectionDate, now)));
        }

        public List<Bill> GetPendingCollections()
        {
            // Bills still in the box have a null CollectionDate and are left out until
            // MarkPendingCollectionsCollected stamps them.
            return Query(context => context.Bills.Where(x => x.CollectionDate != null && !x.Posted).ToList());
        }

        public void MarkPendingCollectionsComplete(List<Bill> bills)
        {
            var ids = bills.Select(x => x.Id).ToList();
            Query(context => context.Bills.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Posted, true)));
        }

        public List<Message> GetPendingMessages()
        {
            // Everything except Event messages; GetPendingEvents reads those, and both use
            // MarkPendingMessagesComplete.
            return Query(context => context.Messages.Where(x => !x.Posted && x.MessageType != MessageTypes.Event).ToList());
        }

        public List<Message> GetPendingEvents()
        {
            return Query(context => context.Messages.Where(x => !x.Posted && x.MessageType == MessageTypes.Event).ToList());
        }

        public void MarkPendingMessagesComplete(List<Message> messages)
        {
            var ids = messages.Select(x => x.Id).ToList();
            Query(context => context.Messages.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Posted, true)));
        }

        public void AddMessage(MessageTypes messageType, string recipient, string subject, string body)
        {
            // Posted defaults to false, so the new message stays pending until marked complete;
            // MessageTime is local time.
            Change(context => context.Messages.Add(new Message()
            {
                MessageType = messageType,
                MessageTime = DateTime.Now,
                Recipient = recipient,
                Subject = subject,
                Body = body
            }));
        }

        public void UpsertNetworkUsage(List<Stats> networkStats)
        {
            // Upserts by Key, so a key seen before gets its Value and Created overwritten.
            Change(context => networkStats.ForEach(x => Upsert(context, x, x.Key)));
        }

        #endregion Transactions

        #region Advertisements and Promotions

        public List<Advertisement> GetAdvertisements()
        {
            return Query(context =>
            {
                var advertisements = context.Advertisements.ToList();
                // Runs one query per advertisement to attach its DataFile by DataFileGuid;
                // DataFile stays null when that file is not stored.
                advertisements.ForEach(x => x.DataFile = context.DataFiles.FirstOrDefault(y => y.Id == x.DataFileGuid));
                return advertisements;
            });
        }

        public void UpsertAdvertisement(Advertisement advertisement)
        {
            // Id is never generated, so the caller's Id decides between insert and update.
            Change(context => Upsert(context, advertisement, advertisement.Id));
        }

        public void RemoveAdvertisements(List<Advertisement> advertisements)
        {
            Change(context => context.Advertisements.RemoveRange(advertisements));
        }

        public List<Promotion> GetPromos()
        {
            return Query(context => context.Promotions.Include(x => x.PromotionProducts).ToList());
        }

        public void UpsertPromos(Promotion promotion)
        {
            // Update also walks PromotionProducts, adding items with Id 0 and updating the others.
            // Items missing from the list are not deleted; removal goes through
            // RemovePromotionProducts.
            Change(context => context.Update(promotion));
        }

        public void RemovePromos(List<Promotion> promotions)
        {
            Change(context => context.Promotions.RemoveRange(promotions));
        }

        public void RemovePromotionProducts(List<PromotionProduct> promotionProducts)
        {
            Change(context => context.PromotionProducts.RemoveRange(promotionProducts));
        }

        /// <summary>
        /// Removes the promotions whose end date has passed.
        /// </summary>
        public void CheckRemovePromotions()
        {
            Change(context =>
            {
                // Children are included so that their tracked rows are deleted with the
                // promotions. DateTime.Today is local midnight, so a promotion whose EndDate falls
                // today is kept until tomorrow.
                var ended = context.Promotions.Include(x => x.PromotionProducts).Where(x => x.EndDate < DateTime.Today).ToList();
                if (ended.Any())
                {
                    logger.Info($"Removing {ended.Count} ended promotions");
                    context.Promotions.RemoveRange(ended);
                }
            });
        }

        #endregion Advertisements and Promotions

        /// <summary>
        /// Removes the content synced from the server; the transactions still to post stay,
        /// and so do the data files that pending events attach.
        /// </summary>
        public void ClearContent()
        {
            using (var context = new EquipmentContext(databasePath))
            {
                // Collects the ids of files attached to unposted messages. The Attachments column
                // holds comma-separated ids, so "a,b" gives a and b. Split runs in memory after
                // AsEnumerable.
                var attachments = context.Messages.Where(x => !x.Posted && x.Attachments != null).Select(x => x.Attachments).AsEnumerable().SelectMany(x => x.Split(',')).ToList();
                // Each ExecuteDelete runs at once as its own statement, outside SaveChanges, with
                // no transaction around the group.
                context.Products.ExecuteDelete();
                context.PlanogramSlots.ExecuteDelete();
                context.ProductImages.ExecuteDelete();
                // Promotion products are deleted before their promotions.
                context.PromotionProducts.ExecuteDelete();
                context.Promotions.ExecuteDelete();
                context.Advertisements.ExecuteDelete();
                // Keeps the files attached to pending messages and deletes every other file,
                // including image and advertisement files.
                context.DataFiles.Where(x => !attachments.Contains(x.Id)).ExecuteDelete();
            }
            logger.Info("Cleared the content synced from the Middleware");
        }
    }
}
