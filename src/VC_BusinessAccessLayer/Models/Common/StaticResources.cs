namespace VC_BusinessAccessLayer.Models.Common
{
    public static class StaticResources
    {
        /// <summary>
        /// Changing this text changes every response that uses it.
        /// </summary>
        public const string DbErrorRecord = "An error occurred while saving the record.";
    }
}
