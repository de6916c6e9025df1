/*
 * Row type of VMUserPracticeDetail.UserPracticeRefProviders; both ids may be null.
 */
namespace VC_CommonMethod.ViewModels
{
    public class UserPracticeRefProviders
    {
        public long? RefProviderId { get; set; }
        public long? PracticeId { get; set; }
        public string RefProviderName { get; set; }
    }
}
