using System.ComponentModel.DataAnnotations;

namespace VC_BusinessAccessLayer.Models.MasterModels
{
    /// <summary>
    /// One sign-in, kept in the practice's client database.
    /// </summary>
    public class UserLoginLog
    {
        /// <summary>
        /// Marks id as the primary key of the table that EF maps for this entity.
        /// </summary>
        [Key]
        public long id { get; set; }
        public string username { get; set; }
        public long? practiceid { get; set; }
        public DateTime logindatetime { get; set; }
        public DateTime serverlogindatetime { get; set; }
        public string systemip { get; set; }
        public string hostname { get; set; }
        public bool isloginfail { get; set; }
    }
}
