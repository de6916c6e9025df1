namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// Holds only the period bounds. This type does not enforce that EndDate follows StartDate.
    /// </summary>
    public class MainSubscription
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
