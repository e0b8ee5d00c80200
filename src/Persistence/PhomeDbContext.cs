/*
 * Maps the persistable types to tables of one SQLite file, whose path each context receives in its
 * constructor and applies in OnConfiguring. OnModelCreating sets the keys naming conventions would
 * not find, the unique indexes several lookups rely on, what deleting a referenced row does, and
 * which navigations every query loads, so that entities leave PersistenceManager with their
 * related objects filled.
 */
using Microsoft.EntityFrameworkCore;
using Torritix.Services.PHome.Objects.Persistable;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// The service's database: EF Core over SQLite. Every navigation is loaded with its entity.
    /// </summary>
    public class PhomeDbContext : DbContext
    {
        private readonly string myDatabaseFile;

        public PhomeDbContext(string databaseFile)
        {
            myDatabaseFile = databaseFile;
        }

        public DbSet<AssetOverview> AssetOverviews { get; set; }
        public DbSet<Asset> Assets { get; set; }
        public DbSet<DeviceModel> DeviceModels { get; set; }
        public DbSet<GroupInformation> Groups { get; set; }
        public DbSet<GroupAssetMapper> GroupAssetMappers { get; set; }
        public DbSet<GroupCredentialMapper> GroupCredentialMappers { get; set; }
        public DbSet<DeviceProperties> DeviceProperties { get; set; }
        public DbSet<Credential> Credentials { get; set; }
        public DbSet<CredentialFailure> CredentialFailures { get; set; }
        public DbSet<SerialNumberServiceTagMapper> SerialNumberServiceTagMappers { get; set; }
        public DbSet<PendingDiagnostics> PendingDiagnostics { get; set; }
        public DbSet<AlertHistory> AlertHistories { get; set; }
        public DbSet<CollectionToolErrorCode> CollectionToolErrorCodes { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + myDatabaseFile);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Unique service tags let tag lookups find at most one overview.
            modelBuilder.Entity<AssetOverview>().HasIndex(o => o.ServiceTag).IsUnique();
            // Every asset must have an overview, and deleting an overview deletes its assets.
            modelBuilder.Entity<Asset>().HasOne(a => a.AssetOverview).WithMany().IsRequired().OnDelete(DeleteBehavior.Cascade);
            // Deleting a device model or a credential leaves the assets that used it with a null
            // reference instead of failing.
            modelBuilder.Entity<Asset>().HasOne(a => a.DeviceModel).WithMany().OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<Asset>().HasOne(a => a.Credentials).WithMany().OnDelete(DeleteBehavior.SetNull);
            // Auto-includes chain: loading an Asset brings its DeviceModel and, through the rules
            // below, that model's schedule policy, device type and credentials.
            modelBuilder.Entity<Asset>().Navigation(a => a.AssetOverview).AutoInclude();
            modelBuilder.Entity<Asset>().Navigation(a => a.DeviceModel).AutoInclude();
            modelBuilder.Entity<Asset>().Navigation(a => a.Credentials).AutoInclude();
            modelBuilder.Entity<DeviceModel>().Navigation(m => m.SchedulePolicy).AutoInclude();
            modelBuilder.Entity<DeviceModel>().Navigation(m => m.DeviceType).AutoInclude();
            modelBuilder.Entity<DeviceModel>().Navigation(m => m.Credentials).AutoInclude();
            modelBuilder.Entity<DeviceModel>().HasOne(m => m.Credentials).WithMany().OnDelete(DeleteBehavior.SetNull);
            // Explicit keys: GroupId and DevicePropertyID do not follow the Id or
            // type-name-plus-Id convention.
            modelBuilder.Entity<GroupInformation>().HasKey(g => g.GroupId);
            // Deleting an asset or a group removes its group mappings with it.
            modelBuilder.Entity<GroupAssetMapper>().HasOne(m => m.Asset).WithMany().OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<GroupAssetMapper>().HasOne(m => m.Group).WithMany().OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<GroupAssetMapper>().Navigation(m => m.Group).AutoInclude();
            modelBuilder.Entity<GroupAssetMapper>().Navigation(m => m.Asset).AutoInclude();
            // Deleting a credential or a device property keeps the group credential mapping, with
            // that reference cleared.
            modelBuilder.Entity<GroupCredentialMapper>().HasOne(m => m.Credential).WithMany().OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<GroupCredentialMapper>().HasOne(m => m.DeviceProperty).WithMany().OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<GroupCredentialMapper>().Navigation(m => m.Group).AutoInclude();
            modelBuilder.Entity<GroupCredentialMapper>().Navigation(m => m.DeviceModel).AutoInclude();
            modelBuilder.Entity<GroupCredentialMapper>().Navigation(m => m.Credential).AutoInclude();
            modelBuilder.Entity<GroupCredentialMapper>().Navigation(m => m.DeviceProperty).AutoInclude();
            modelBuilder.Entity<DeviceProperties>().HasKey(p => p.DevicePropertyID);
            modelBuilder.Entity<SerialNumberServiceTagMapper>().HasOne(m => m.DeviceModel).WithMany().OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<SerialNumberServiceTagMapper>().Navigation(m => m.DeviceModel).AutoInclude();
            // Backs the once-only rule of SavePendingDiagnostic, also against writers outside this
            // process.
            modelBuilder.Entity<PendingDiagnostics>().HasIndex(p => new { p.ServiceTag, p.DiagnosticTool, p.Priority }).IsUnique();
            // One row per status text, so GetCollectionValidationStatus finds at most one.
            modelBuilder.Entity<CollectionToolErrorCode>().HasIndex(c => c.Status).IsUnique();
        }
    }
}
