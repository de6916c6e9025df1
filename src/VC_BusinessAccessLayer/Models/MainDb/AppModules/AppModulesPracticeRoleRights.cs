namespace VC_BusinessAccessLayer.Models.MainDb.AppModules
{
    /// <summary>
    /// Mirrors AppModulesDefaultRoleRights field for field. RoleId is a string, AppModuleId a
    /// number.
    /// </summary>
    public class AppModulesPracticeRoleRights
    {
        public string RoleId { get; set; }
        public long AppModuleId { get; set; }
        public bool IsActive { get; set; }
        public string AddedBy { get; set; }
        public DateTime? AddedDate { get; set; }
        public bool InActive { get; set; }
        public string Value { get; set; }
    }
}
