namespace VC_BusinessAccessLayer.ViewModels.Common
{
    /// <summary>
    /// A name and value pair, as held in VMSearchCriteria.Param_list.
    /// </summary>
    public class VMKeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
