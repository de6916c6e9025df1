namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// Id is int, yet the practice lookups read mp.id into the long?
    /// PracticeDataWithDbId.PracticeId. DbDetailId links to MainDbDetail, and those lookups skip
    /// rows with InActive set.
    /// </summary>
    public class MainPractice
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PracticeType { get; set; }
        public int? ParentPracticeId { get; set; }
        public int? Level { get; set; }
        public string NPI { get; set; }
        public string Description { get; set; }
        public string DbStatus { get; set; }
        public string DbName { get; set; }
        public string DbServer { get; set; }
        public long? DbDetailId { get; set; }
        public string ImgUrl { get; set; }
        public string Remarks { get; set; }
        public string Address111 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string ApplicationVersionNumber { get; set; }
        public string AddedBy { get; set; }
        public DateTime AddedDate { get; set; }
        public bool InActive { get; set; }
    }
}
