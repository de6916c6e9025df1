namespace VC_CommonMethod.Model
{
    /// <summary>
    /// The signed-in caller, filled once per request from the bearer token's claims (Program.cs).
    /// </summary>
    public class TokenData
    {
        public string UserEmail { get; set; }
        public string UserGUID { get; set; }
        public long UserId { get; set; }
        public string Role { get; set; }
        public string ContextName { get; set; }
        public long PracticeId { get; set; }
    }
}
