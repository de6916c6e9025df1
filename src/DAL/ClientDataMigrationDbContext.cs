using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using VC_BusinessAccessLayer.Models.MasterDb;
using VC_CommonMethod.Model;

namespace DAL
{
    /// <summary>The data-migration database, on the settings' server or the one setDatabaseName names.</summary>
    public class ClientDataMigrationDbContext : DbContext
    {
        public ClientDataMigrationDbContext(DbContextOptions<ClientDataMigrationDbContext> options) : base(options)
        {
        }

        public DbSet<DataMigrationPractice> DataMigrationPractice { get; set; }

        /// <summary>
        /// Keeps everything in the data-migration connection string except the data source, so the
        /// same database and login are used on whichever server is passed in.
        /// </summary>
        public void setDatabaseName(string server)
        {
            var builder = new SqlConnectionStringBuilder(CommonUtil.GetDataMigrationConnectionString()) { DataSource = server };
            Database.SetConnectionString(builder.ConnectionString);
        }
    }
}
