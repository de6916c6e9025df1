namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// A client database: ContextName is its database name and Server the server that holds it.
    /// </summary>
    public class MainDbDetail
    {
        public long Id { get; set; }
        public string DbName { get; set; }
        public string ContextName { get; set; }
        public string Server { get; set; }
        public string ConnectionString { get; set; }
        public string DbStatus { get; set; }
        public int StateId { get; set; }
        public int CityId { get; set; }
    }
}
