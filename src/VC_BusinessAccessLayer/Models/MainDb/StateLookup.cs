namespace VC_BusinessAccessLayer.Models.MainDb
{
    public class StateLookup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
