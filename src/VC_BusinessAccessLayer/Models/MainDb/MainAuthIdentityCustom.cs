using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;

namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// The ASP.NET identity user (table AspNetUsers) with the product's own columns.
    /// </summary>
    public class MainAuthIdentityCustom : IdentityUser
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Name { get; set; }
        // Column name differs from UserName, which SQL Server's case-insensitive names would clash with.
        [Column("ShortUserName")]
        public string Username { get; set; }
        public string UserType { get; set; }
        public int Type { get; set; }
        public long? PracticeId { get; set; }
        public long? DbDetailId { get; set; }
        public string DbUsername { get; set; }
        public string DbPassword { get; set; }
        public bool IsDbCommon { get; set; }
        public bool Active { get; set; }
        public bool IsUserBlock { get; set; }
        public bool IsUserBlockByAdmin { get; set; }
        public bool IsUserLogin { get; set; }
        public string BlockNote { get; set; }
        public int LogInAttempts { get; set; }
        public bool FirstChangePassStatus { get; set; }
        public DateTime LastChangePassDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public int TimeOut { get; set; }
        public bool IsAllowMultiplePractice { get; set; }
        public string ERxId { get; set; }
        public string NPI { get; set; }
        public string TaxonomyForNPI1 { get; set; }
        public string SecondNPI { get; set; }
        public string TaxonomyForNPI2 { get; set; }
        public string TIN { get; set; }
        public string TINType { get; set; }
        public string CLINumber { get; set; }
        public string StateLicense { get; set; }
        public string StateLicenseState { get; set; }

        /// <summary>Sent by the client on registration only; never stored.</summary>
        [NotMapped]
        public string Password { get; set; }

        /// <summary>Comma-separated role names sent on registration; never stored.</summary>
        [NotMapped]
        public string Roles { get; set; }
    }
}
