/*
 * Produces thumbnail inputs for one form view of a layout. GetFormViewDefinition loads the form
 * view data and walks its child panels. Each panel gets its toolbar, plus either a grid definition
 * with sample rows or the default data of its form, and the results are collected into a static
 * structure for the renderer to serialize. Only the first panel marked as a tab is expanded, and
 * later tab panels are skipped. CheckMetaData runs the same build and turns any failure into a
 * message.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Web;

    using DataLayer;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.ObjectWorkspace;
    using SaaS.WebUI.Services;

    public partial class LayoutFormViewThumbGenerator : ThumbStrategy
    {
        private string _revision;

        public LayoutFormViewThumbGenerator(ThumbGeneratorRequest thumbRequest)
        {
            this.thumbRequest = thumbRequest;
            this.Initialize();
        }

        /// <summary>
        /// Builds a LayoutFormView request from names alone, for use without an incoming HTTP
        /// request.
        /// </summary>
        public LayoutFormViewThumbGenerator(string TableRef, string LayoutName, string FormViewName)
        {
            this.thumbRequest = new ThumbGeneratorRequest() { LayoutName = LayoutName, FormViewName = FormViewName, TableRef = TableRef, type = ThumbGeneratorRequestType.LayoutFormView };
            this.Initialize();
        }

        public override string GetRequestInfo()
        {
            return string.Format("LayoutFormView:{0}:{1}:{2}", this.thumbRequest.TableRef, this.thumbRequest.LayoutName, this.thumbRequest.FormViewName);
        }

        public override string PrepareThumbGeneratorUrl()
        {
            // The URL points at FormViewRenderer.aspx with TableRef, LayoutName, FormViewName and
            // WType=LayoutFormView. The path segment is empty when the application runs at "/".
            return string.Format(
                "{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}&{11}={12}",
                new object[]
                {
                    "http", HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                    HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                    "ThumbnailGenerator/FormViewRenderer.aspx",
                    HttpUtility.UrlEncode(thumbRequest.TableRef),
                    "TableRef",
                    HttpUtility.UrlEncode(thumbRequest.TableRef),
                    "LayoutName",
                    HttpUtility.UrlEncode(thumbRequest.LayoutName),
                    "FormViewName",
                    HttpUtility.UrlEncode(thumbRequest.FormViewName),
                    "WType",
                    "LayoutFormView"
                });
        }

        public StaticFormViewData GetFormViewDefinition(ISessionContext ctx)
        {
            FormViewData data = WorkspaceDef.FindFormViewData(thumbRequest.LayoutName, thumbRequest.FormViewName, "(newcli1)", true, new Dictionary<string, bool>(), ctx);
            // Records that a tab panel has been expanded; panels that are not tabs are never
            // skipped. For example, panels [tab, tab, non-tab] yield two entries, from positions 0
            // and 2.
            bool tabProcessed = false;

            StaticFormViewData result = new StaticFormViewData { formViewData = data };

            // tabDefs and tabData are read by the same index i, so both lists must hold one entry
            // per panel.
            for (int i = 0; i < data.tabDefs.Count; i++)
            {
                ChildPanelDef tabDef = data.tabDefs[i];
                if (tabDef.isTab && tabProcessed)
                {
                    continue;
                }

                ObjectToolbarDef toolbar = null;
                FormDef detailFormDef = null;
                DataModel detailFormData = null;
                string detailGridName = null;
                string detailGridDef = null;

                // The toolbar lookup takes the panel position i. This stays correct even when
                // earlier tab panels were skipped.
                toolbar = ObjectToolbarDef.GetDetailTabToolbar(thumbRequest.LayoutName, thumbRequest.FormViewName, i, null, ctx);

                // Panels that target many records get a grid. Audit targets get 0 sample rows and
                // other panels get 3.
                if (data.tabData[i].relationshipTargetsMany)
                {
                    int recordCount = data.tabData[i].relationshipTargetsAudit ? 0 : 3;
                    detailGridName = data.tabDefs[i].gridName;
                    detailGridDef = GridThumbGenerator.GetGridDefinition(ctx, detailGridName, recordCount);
                    if (detailGridDef == null)
                    {
                        throw new ApplicationException("List must be defined in the child panel");
                    }
                }
                else
                {
                    // If several main forms are listed, each one is loaded in turn. Only the
                    // definition and data of the last one are kept.
                    foreach (var form in data.tabDefs[i].mainForms)
                    {
                        string childFormName = form.Value;
                        IFormMetaData formDefMeta = Meta.Readonly.Get<IFormMetaData>(childFormName, ctx);
                        detailFormDef = new FormDef(ctx, childFormName, formDefMeta);
                        detailFormData = FormData.GetFormDefaultData(childFormName, detailFormDef.TableMeta.TableRef, "(newcli1)", null, null, null, null, null, ctx).Data;
                    }
                    // A panel with no main forms leaves detailFormDef null, which aborts the whole
                    // build.
                    if (detailFormDef == null)
                    {
                        throw new ApplicationException("Form must be defined in the child panel");
                    }
                }

                // Each expanded panel adds one entry. Grid panels leave the form fields null, and
                // form panels leave the grid fields null.
                result.childPanelsDefs.Add(
                    new StaticChildPanelData
                    {
                        detailFormData = detailFormData,
                        detailFormDef = detailFormDef,
                        detailGridDef = detailGridDef,
                        detailGridName = detailGridName,
                        detailToolbar = toolbar
                    });

                if (tabDef.isTab)
                {
                    tabProcessed = true;
                }
            }
            return result;
        }

        public override string CheckMetaData(ISessionContext ctx)
        {
            try
            {
                // Any exception from the build, including the missing list or missing form errors,
                // turns into the returned message.
                GetFormViewDefinition(ctx);

                return string.Empty;
            }
            catch
            {
                return "Metadata is broken or form view is used outside of general context";
            }
        }
    }
}
