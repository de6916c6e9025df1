namespace VC_CommonMethod.ViewModels.VMUser
{
    /// <summary>A user in the reporting tree; ReportingTo holds the supervisor's email.</summary>
    public class GUserVM
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ReportingTo { get; set; }
        public List<GUserVM> SubUsers { get; set; }
    }
}
