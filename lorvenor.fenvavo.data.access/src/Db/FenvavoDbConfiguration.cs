using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace lorvenor.fenvavo.data.access.Db
{
    /// <summary>
    /// Registers the SQLite provider in code, so no .config entries are needed. The resolver is
    /// there because SQLiteConnection does not report its own provider factory.
    /// </summary>
    public class FenvavoDbConfiguration : DbConfiguration, IDbProviderFactoryResolver
    {
        public FenvavoDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(this);
        }

        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            if (connection is SQLiteConnection)
            {
                return SQLiteFactory.Instance;
            }

            if (connection is EntityConnection)
            {
                return EntityProviderFactory.Instance;
            }

            return null;
        }
    }
}
