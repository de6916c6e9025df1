namespace VC_BusinessAccessLayer.ViewModels.Common
{
    public class VMSearchCriteria
    {
        public List<VMKeyValue> Param_list { get; set; }
        /// <summary>
        /// Paging defaults for when the caller sends none. Paginate falls back to the same 1 and 10
        /// when the criteria object itself is null.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }
}
