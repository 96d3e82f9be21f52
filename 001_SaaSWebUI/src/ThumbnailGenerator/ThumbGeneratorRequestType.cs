/*
 * Lists the kinds of page a thumbnail can be requested for: forms, grids, layout views with their
 * toolbars, and mobile forms and lists.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    public enum ThumbGeneratorRequestType
    {
        Form,
        Grid,
        LayoutFormView,
        LayoutFormViewToolbar,
        LayoutFormViewChildToolbar,
        LayoutListView,
        LayoutListViewToolbar,
        MobileForm,
        MobileList
    }
}
