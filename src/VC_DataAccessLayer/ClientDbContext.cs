/*
 * Gives EF Core a SQL Server connection taken from the caller's token: OnConfiguring builds it
 * with CommonUtil.GetConnectionString from TokenData's PracticeId and ContextName, and
 * setDatabaseName can replace it with another context name and server.
 */
using Microsoft.EntityFrameworkCore;
using VC_BusinessAccessLayer.Models.MasterModels;
using VC_CommonMethod.Model;

namespace VC_DataAccessLayer
{
    /// <summary>
    /// A practice's client database: the one of the caller's token, or the one that
    /// setDatabaseName names.
    /// </summary>
    public class ClientDbContext : DbContext
    {
        private readonly TokenData _tokenData;

        public ClientDbContext(DbContextOptions<ClientDbContext> options, TokenData tokenData) : base(options)
        {
            _tokenData = tokenData;
        }

        public DbSet<UserLoginLog> UserLoginLog { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // This runs on the context's first use, so TokenData must be filled by then.
            optionsBuilder.UseSqlServer(CommonUtil.GetConnectionString(_tokenData.PracticeId, _tokenData.ContextName, _tokenData, "", false));
        }

        public void setDatabaseName(string contextName, string server)
        {
            Database.SetConnectionString(CommonUtil.GetConnectionString(_tokenData.PracticeId, contextName, _tokenData, server, false));
        }
    }
}
