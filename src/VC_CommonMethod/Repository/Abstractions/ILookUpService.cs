using VC_BusinessAccessLayer.Models.Common;

namespace VC_CommonMethod.Repository.Abstractions
{
    public interface ILookUpService
    {
        /// <summary>The providers of the caller's practice.</summary>
        ResponseModel GetPracticeProviderList();
    }
}
