namespace VC_BusinessAccessLayer.ViewModels.Users
{
    public class VmAllRoles
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
