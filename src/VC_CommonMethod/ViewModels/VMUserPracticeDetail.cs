/*
 * Bundles one user's practice view: name, ERxId, role and the nullable PracticeId and DbDetailId,
 * plus lists of the row types for assigned practices, locations, ref providers and providers.
 */
namespace VC_CommonMethod.ViewModels
{
    public class VMUserPracticeDetail
    {
        public string UserName { get; set; }
        public string ERxId { get; set; }
        public long? PracticeId { get; set; }
        public long? DbDetailId { get; set; }
        public string UserRole { get; set; }
        public List<UserAssignedPractices> UserAssignedPractices { get; set; }
        public List<UserPracticeLocations> UserPracticeLocations { get; set; }
        public List<UserPracticeRefProviders> UserPracticeRefProviders { get; set; }
        public List<UserPracticeProviders> UserPracticeProviders { get; set; }
    }
}
