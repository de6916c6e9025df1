using VC_CommonMethod.ViewModels;

namespace VC_BusinessAccessLayer.Models.Common
{
    /// <summary>
    /// Id and RoleId are string keys while PracticeId and DbDetailId are numeric.
    /// IsUserBlockByAdmin is not cleared by ResetPassword or ChangePassword, which reset only the
    /// attempt-based block.
    /// </summary>
    public class VMUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? PracticeId { get; set; }
        public long? DbDetailId { get; set; }
        public string Email { get; set; }
        public long? TeamId { get; set; }
        public long? DesignationId { get; set; }
        public string ReportingTo { get; set; }
        public string SignatureURL { get; set; }
        public string SignatureText { get; set; }
        public string ERxEmail { get; set; }
        public string ERxId { get; set; }
        public string UserType { get; set; }
        public bool? IsProvider { get; set; }
        public long? ProviderId { get; set; }
        public long? LocationId { get; set; }
        public string BlockNote { get; set; }
        public bool IsUserBlockByAdmin { get; set; }
        public int TimeOut { get; set; }
        public string RoleName { get; set; }
        public string PracticeName { get; set; }
        public string RoleId { get; set; }
        public long? EncounterSettingId { get; set; }
        public byte[] PicBytes { get; set; }
        public List<UserAssignedPractices> UserAssignedPractices { get; set; }
    }
}
