namespace VC_BusinessAccessLayer.Models.Common
{
    /// <summary>
    /// The answer of every service call: IsError marks a failure, ResponseMessage says what
    /// happened and DataModel carries the data.
    /// </summary>
    public class ResponseModel
    {
        public bool IsError { get; set; }
        public string ResponseMessage { get; set; }
        public object DataModel { get; set; }
    }
}
