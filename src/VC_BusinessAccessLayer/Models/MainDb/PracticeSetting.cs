namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// Address and contact details of one practice; ContextId ties the row to a context by id.
    /// </summary>
    public class PracticeSetting
    {
        public long Id { get; set; }
        public long ContextId { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string PhoneNumber { get; set; }
        public string Fax { get; set; }
    }
}
