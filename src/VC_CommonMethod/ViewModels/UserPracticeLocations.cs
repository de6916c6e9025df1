/*
 * Row type of VMUserPracticeDetail.UserPracticeLocations, pairing a nullable location id with a
 * nullable practice id.
 */
namespace VC_CommonMethod.ViewModels
{
    public class UserPracticeLocations
    {
        public long? LocationId { get; set; }
        public long? PracticeId { get; set; }
        public string LocationName { get; set; }
        public string LocationColorCode { get; set; }
        public string LocationCliaNumber { get; set; }
    }
}
