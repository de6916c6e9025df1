namespace VC_BusinessAccessLayer.Models.ClinicDb
{
    /// <summary>
    /// Dapper fills these by column alias, case-insensitively. The practice lookups alias their
    /// columns to match.
    /// </summary>
    public class PracticeDataWithDbId
    {
        public long DbDetailId { get; set; }
        public string Server { get; set; }
        public string ContextName { get; set; }
        public long? PracticeId { get; set; }
        public string PracticeCode { get; set; }
    }
}
