namespace VC_BusinessAccessLayer.ViewModels.Common.VMAppModules
{
    public class AppModuleTree
    {
        public long AppModuleID { get; set; }
        public string Value { get; set; }
        public string Text { get; set; }
        public long? ParentId { get; set; }
        public bool Status { get; set; }
        public string AppRoleId { get; set; }
    }
}
