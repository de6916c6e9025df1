namespace VC_BusinessAccessLayer.Models.MasterDb
{
    /// <summary>
    /// A practice as recorded in the data-migration database.
    /// </summary>
    public class DataMigrationPractice
    {
        public long Id { get; set; }
        public string PracticeName { get; set; }
        public string PracticeCode { get; set; }
        public string PracticeType { get; set; }
        /// <summary>
        /// Nullable, so a practice may have no parent practice.
        /// </summary>
        public int? ParentPracticeId { get; set; }
        public long? DbDetailId { get; set; }
        public string DbName { get; set; }
        public string AddedBy { get; set; }
        public DateTime AddedDate { get; set; }
    }
}
