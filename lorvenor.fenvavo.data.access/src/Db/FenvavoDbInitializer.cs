using System.Data.Entity;
using System.IO;

namespace lorvenor.fenvavo.data.access.Db
{
    /// <summary>
    /// Runs the embedded Schema.sql, whose statements all use IF NOT EXISTS, so running it on an
    /// existing database changes nothing.
    /// </summary>
    public class FenvavoDbInitializer : IDatabaseInitializer<FenvavoDbContext>
    {
        public void InitializeDatabase(FenvavoDbContext context)
        {
            using (var stream = typeof(FenvavoDbInitializer).Assembly.GetManifestResourceStream("lorvenor.fenvavo.data.access.Db.Schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, reader.ReadToEnd());
            }
        }
    }
}
