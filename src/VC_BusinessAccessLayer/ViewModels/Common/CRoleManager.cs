namespace VC_BusinessAccessLayer.ViewModels.Common
{
    public class CRoleManager
    {
        public string Role { get; set; }
        /// <summary>
        /// Team and designation may be absent, so both are nullable.
        /// </summary>
        public long? TeamId { get; set; }
        public long? DesignationId { get; set; }
    }
}
