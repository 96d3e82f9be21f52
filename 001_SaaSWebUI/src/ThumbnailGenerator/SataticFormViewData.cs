/*
 * Plain data holders that the renderers serialize. One holds a single child panel with its toolbar
 * and either a form or a grid. Another holds a form view with its expanded panels. The third holds
 * a list view with an optional preview form.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System.Collections.Generic;

    using DataLayer;
    using SaaS.WebUI.ObjectWorkspace;

    public class StaticChildPanelData
    {
        public ObjectToolbarDef detailToolbar;
        public FormDef detailFormDef;
        public DataModel detailFormData;
        public string detailGridName;
        public string detailGridDef;
    }

    public class StaticFormViewData
    {
        public FormViewData formViewData;
        /// <summary>
        /// Created empty with the object, so panels can be added without a null check.
        /// </summary>
        public List<StaticChildPanelData> childPanelsDefs = new List<StaticChildPanelData>();
    }

    public class StaticListViewData
    {
        public GridViewData gridViewData;
        public FormDef previewFormDef;
        public DataModel previewFormData;
    }
}
