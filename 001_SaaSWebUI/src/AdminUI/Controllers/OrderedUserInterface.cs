/*
 * Holds a tab title together with an integer order index.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public class OrderedUserInterface
    {
        public string tabTitle { get; set; }

        public int orderIndex { get; set; }
    }
}
