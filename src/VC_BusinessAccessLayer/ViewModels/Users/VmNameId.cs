namespace VC_BusinessAccessLayer.ViewModels.Users
{
    public class VmNameId
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
