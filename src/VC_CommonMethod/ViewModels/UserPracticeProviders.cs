/*
 * Row type of VMUserPracticeDetail.UserPracticeProviders; both ids may be null.
 */
namespace VC_CommonMethod.ViewModels
{
    public class UserPracticeProviders
    {
        public long? ProviderId { get; set; }
        public long? PracticeId { get; set; }
        public string ProviderName { get; set; }
    }
}
