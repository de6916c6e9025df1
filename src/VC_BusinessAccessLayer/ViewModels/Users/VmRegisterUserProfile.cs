namespace VC_BusinessAccessLayer.ViewModels.Users
{
    public class VmRegisterUserProfile
    {
        public List<VmAllRoles> Roles { get; set; }
        public List<VmNameId> Teams { get; set; }
        public List<VmNameId> Designations { get; set; }
    }
}
