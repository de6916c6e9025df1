namespace VC_BusinessAccessLayer.Models.MainDb
{
    /// <summary>
    /// Id is int here, unlike the long ids in other models.
    /// </summary>
    public class City
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
