using VC_BusinessAccessLayer.Models.MainDb;

namespace VC_BusinessAccessLayer.ViewModels.Main
{
    public class MainAccountVM
    {
        public MainAuthIdentityCustom User { get; set; }
        public MainPractice MainPractice { get; set; }
        public string Role { get; set; }
    }
}
