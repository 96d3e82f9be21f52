/*
 * Exposes IsFrsOwned under a second name, IsBradalinOwned; both read and write one value.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BusinessObjectLayout
    {
        public bool? IsBradalinOwned
        {
            get { return IsFrsOwned; }
            set { IsFrsOwned = value; }
        }
    }
}
