/*
 * A view model that holds just one user's email address as text.
 */
namespace VC_CommonMethod.ViewModels.VMUser
{
    public class CUserVM
    {
        public string Email { get; set; }
    }
}
