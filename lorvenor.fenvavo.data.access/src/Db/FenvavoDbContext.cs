using System.Data.Entity;
using System.Data.SQLite;

namespace lorvenor.fenvavo.data.access.Db
{
    /// <summary>
    /// Code-first context over one SQLite file. EF6 cannot create SQLite databases, so
    /// FenvavoDbInitializer creates the tables from Db\Schema.sql. Foreign keys are enforced, so
    /// deleting a photo or a tag drops its PatientImageTags rows, as the many-to-many map expects.
    /// </summary>
    [DbConfigurationType(typeof(FenvavoDbConfiguration))]
    public class FenvavoDbContext : DbContext
    {
        static FenvavoDbContext()
        {
            Database.SetInitializer(new FenvavoDbInitializer());
        }

        public FenvavoDbContext(string dbFileName)
            : base(new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = dbFileName, ForeignKeys = true }.ConnectionString), true)
        {
        }

        public DbSet<Patient> Patients { get; set; }
        public DbSet<PatientImage> PatientImages { get; set; }
        public DbSet<PatientFile> PatientFiles { get; set; }
        public DbSet<PatientHistory> PatientHistories { get; set; }
        public DbSet<MedicalIntervention> MedicalInterventions { get; set; }
        public DbSet<SyncLog> SyncLogs { get; set; }
        public DbSet<DoctorInfo> DoctorInfos { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<PatientHistory>().HasKey(history => history.PatientId);
            modelBuilder.Entity<Patient>().HasOptional(patient => patient.History).WithRequired();
            modelBuilder.Entity<Patient>().HasMany(patient => patient.MedicalInterventions).WithOptional().HasForeignKey(intervention => intervention.PatientId);
            modelBuilder.Entity<PatientImage>().HasMany(image => image.Tags).WithMany(tag => tag.Images).Map(map => map.ToTable("PatientImageTags").MapLeftKey("PatientImage_PatientImageId").MapRightKey("Tag_TagId"));
            modelBuilder.Entity<UserSettings>().HasKey(settings => settings.UserSettingId);
        }
    }
}
