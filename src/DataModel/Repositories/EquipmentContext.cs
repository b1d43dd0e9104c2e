/*
 * Maps the kiosk's entities to one SQLite file whose path is given to each instance, so every
 * context opens that file on its own. OnModelCreating sets the keys that differ from the Id
 * convention. It also drops the DataFile navigation properties, which the repository fills by
 * hand. The repository creates a short-lived context for each call.
 */
using Microsoft.EntityFrameworkCore;

namespace DataModel.Repositories
{
    /// <summary>
    /// The kiosk's local SQLite store.
    /// </summary>
    public class EquipmentContext : DbContext
    {
        private string databasePath;

        public DbSet<Product> Products { get; set; }
        public DbSet<PlanogramSlot> PlanogramSlots { get; set; }
        public DbSet<ProductImage> ProductImages { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Sale> Sales { get; set; }
        public DbSet<SaleItem> SaleItems { get; set; }
        public DbSet<Reload> Reloads { get; set; }
        public DbSet<Bill> Bills { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<Advertisement> Advertisements { get; set; }
        public DbSet<Promotion> Promotions { get; set; }
        public DbSet<PromotionProduct> PromotionProducts { get; set; }
        public DbSet<Stats> Stats { get; set; }
        public DbSet<Setting> Settings { get; set; }

        public EquipmentContext(string databasePath)
        {
            this.databasePath = databasePath;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + databasePath);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Product is keyed by its string Code, so upserts find products by code.
            modelBuilder.Entity<Product>().HasKey(x => x.Code);
            // Composite key: a product holds at most one image of each type.
            modelBuilder.Entity<ProductImage>().HasKey(x => new { x.ProductCode, x.ImageType });
            // DataFile is neither a column nor a relation; readers load it by DataFileId.
            modelBuilder.Entity<ProductImage>().Ignore(x => x.DataFile);
            modelBuilder.Entity<Advertisement>().Ignore(x => x.DataFile);
            // Advertisement ids come from the caller, not from SQLite, so Find by that Id decides
            // between insert and update.
            modelBuilder.Entity<Advertisement>().Property(x => x.Id).ValueGeneratedNever();
            // Stats and Settings are keyed by their name strings, one row per name.
            modelBuilder.Entity<Stats>().HasKey(x => x.Key);
            modelBuilder.Entity<Setting>().HasKey(x => x.Name);
        }
    }
}
