namespace VC_BusinessAccessLayer.ViewModel.Users
{
    /// <summary>A supervisor that SP_FindRoleTeamSupervisors returns.</summary>
    public class GRoleManager
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
