namespace VC_BusinessAccessLayer.ViewModels.Main
{
    public class VMAspNetUserRoles
    {
        public string roleid { get; set; }
        public long AppModuleId { get; set; }
        public string AddedBy { get; set; }
        public DateTime? AddedDate { get; set; }
        public string Value { get; set; }
        public bool InActive { get; set; }
        public bool IsActive { get; set; }
    }
}
