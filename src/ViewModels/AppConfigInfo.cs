/*
 * Holds an organization's name, two address lines, phone and fax number as strings.
 */
namespace GartaTra.ViewModels
{
    public class AppConfigInfo
    {
        public string OrganizationName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Phone { get; set; }
        public string FaxNum { get; set; }
    }
}
