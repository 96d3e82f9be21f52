/*
 * Settings of an object workspace: its layout, object ref, default search ID and whether new
 * records may be created.
 */
namespace SaaS.WebUI.ServiceAPI
{
    public class ObjectWorkspace
    {
        public string layout { get; set; }

        public string objectRef { get; set; }

        public string defaultSearchId { get; set; }

        public bool allowCreateNew { get; set; }
    }
}
