namespace VC_BusinessAccessLayer.Models.ClientDb.Settings
{
    /// <summary>
    /// Every field except UserId is optional or nullable, so an unset value reads as null.
    /// </summary>
    public class UserSetting
    {
        public long UserId { get; set; }
        public long? PracticeId { get; set; }
        public string ErxEmail { get; set; }
        public string ErxId { get; set; }
        public bool? IsProvider { get; set; }
        public long? LocationId { get; set; }
        public long? ProviderId { get; set; }
        public long? EncounterSettingId { get; set; }
    }
}
