/*
 * Row type of VMUserPracticeDetail.UserAssignedPractices; PracticeId may be null, unlike
 * DbDetailId.
 */
namespace VC_CommonMethod.ViewModels
{
    public class UserAssignedPractices
    {
        public long? PracticeId { get; set; }
        public string PracticeName { get; set; }
        public bool Status { get; set; }
        public long DbDetailId { get; set; }
        public string Email { get; set; }
    }
}
