using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using VC_BusinessAccessLayer.Models.MainDb;

namespace VC_DataAccessLayer
{
    /// <summary>The main database: identity, practices and their client databases.</summary>
    public class MainDbContext : IdentityDbContext<MainAuthIdentityCustom>
    {
        public MainDbContext(DbContextOptions<MainDbContext> options) : base(options)
        {
        }

        public DbSet<MainPractice> MainPractice { get; set; }
        public DbSet<MainDbDetail> MainDbDetail { get; set; }
        public DbSet<MainUserPractices> MainUserPractices { get; set; }
        public DbSet<StateLookup> StateLookup { get; set; }
        public DbSet<City> City { get; set; }
        public DbSet<PracticeSetting> PracticeSetting { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            // Registration sends the new user's Id as null; the key is generated when the user is added.
            builder.Entity<MainAuthIdentityCustom>().Property(u => u.Id).ValueGeneratedOnAdd();
        }
    }
}
