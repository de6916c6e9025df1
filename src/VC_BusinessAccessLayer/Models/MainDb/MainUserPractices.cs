namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// Links a string UserId to a nullable numeric PracticeId.
    /// </summary>
    public class MainUserPractices
    {
        public long Id { get; set; }
        public string UserId { get; set; }
        public long? PracticeId { get; set; }
        public bool Status { get; set; }
        public string AssignedByUserId { get; set; }
        public string AddedBy { get; set; }
    }
}
