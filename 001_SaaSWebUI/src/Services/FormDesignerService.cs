namespace SaaS.WebUI.Services
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web.Services;
	using System.Web.Script.Services;
	using DataLayer;
	using MetaDataDefinition.Revisions.R1;
	using MetaDataDefinition.Revisions.R1.ReadOnly;
	using SaaS.WebUI.AdminUI.Controllers;
	using ServiceManager.Logging;

	/// <summary>
	/// Form Designer service for working with MetaData
	/// </summary>
	[ScriptService]
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.ComponentModel.ToolboxItem(false)]
	
	public class FormDesignerService : AdminUiWebService
	{
		public FormDesignerService()
		{
		}

		public FormDesignerService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}
		
		/// <summary>
		/// Returns a list of all form views defined for the given object
		/// </summary>
		/// <param name="formViewName">Open screen with form view</param>
		/// <param name="layoutName">Layout to open form view template. This always overrides saved template for the form view.
		/// If empty saved template is used because it is initial for the form view</param>
		/// <param name="tableRef">Business object reference</param>
		/// <returns>
		/// JsonResult object that will serialize to the following JavaScript JSON format
		/// defined as json_FormsAndGrids object on the client:
		///  {
		///     resultGrids: list of grids for the object the screen was ordered for and all relationships of that object
		///     resultForms: list of forms for the object the screen was ordered for and all relationships of that object
		///     viewNames: list of form view names for the object the screen was ordered for and all relationships of that object. Format: [{name: form view name}, ...]
		///     fieldsTreeData: Fields data for intellisense
		///     panelGroups:
		///					[
		///						{groupName: 'PanelGroup1', panels: [{ name: 'Panel1', createDate: '2011-01-01' }, { name: 'Panel2', createDate: '2011-01-01' }]
		///					]
		///  }
		/// </returns>
		[WebMethod(EnableSession = false)]
		public Object GetFormViewFormsAndGrids(string formViewName, string layoutName, string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();

			var logger = new LogAccess();
			logger.LogInfo(ServiceManager.Logging.SubSystemID.FormDesigner, 
				LoggingContext.FromSessionContext(this.SessionContext),
				S._S("New Form Designer opened for {0} object, {1} layout, form view: {2}",
					tableRef, layoutName ?? string.Empty, formViewName ?? S._S("create view")));

			List<FormMetaData> resultForms = new List<FormMetaData>();
			List<IGridMetaData> resultGrids = new List<IGridMetaData>();
			List<IFormMetaDataBreif> relatedForms = new List<IFormMetaDataBreif>();
			List<IGridMetaDataBrief> relatedGrids = new List<IGridMetaDataBrief>();
			Dictionary<string, object> viewNames = new Dictionary<string, object>();

			FormDesignerController.FillInRelatedPanels(tableRef, this.SessionContext, relatedForms, relatedGrids);

			IEnumerable<UIPanel> relatedPanelsForTable = FormDesignerController.GetPanels(relatedForms, relatedGrids, null);

			//Lookup Panels
			IOrderedEnumerable<UIPanel> lookupList = FormDesignerController.GetDirectPanels(tableRef, this.SessionContext).OrderBy(p => p.Name);
			//Related Panels
			IOrderedEnumerable<UIPanel> relatedList = relatedPanelsForTable.Where(x => !x.TableRef.Equals(tableRef)).OrderBy(p => p.Name);
			//Favorite
			IOrderedEnumerable<UIPanel> favoriteList = FormDesignerController.GetCommonlyUsedPanels(relatedForms, relatedGrids, SessionContext).OrderBy(p => p.Name);
			//Custom Panels
			IOrderedEnumerable<UIPanel> customList = FormDesignerController.GetCustomizedPanels(relatedForms, relatedGrids, SessionContext).OrderBy(p => p.Name);
			//Recently Modified
			IEnumerable<UIPanel> recentList = relatedPanelsForTable.OrderByDescending(x => x.LastModified).Take(7);
			//Loads Object Name for the Lookup Panel Type.
			ITableMetaData tableBrief = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
			string objectName = tableBrief.DesignerName + " Panels";

			List<object> panelGroups = new List<object>
			{
				GetPanelGroup(lookupList, objectName),
				GetPanelGroup(favoriteList, "Favorite Panels"),
				GetPanelGroup(customList, "Custom Panels"),
				GetPanelGroup(relatedList, "Related Panels"),
				GetPanelGroup(recentList, "Recently modified Panels")
			};

			return new
			{
				resultGrids = resultGrids.Where(g => g != null).ToList(),
				resultForms = resultForms.Where(f => f != null).ToList(),
				viewNames = viewNames.Values,
				fieldsTreeData = DesignerController.GetFieldsTreeData(tableRef, String.Empty, true, SessionContext),
				panelGroups = panelGroups
			};
		}

		/// <summary>
		/// Imports the form definition from Database
		/// </summary>
		/// <param name="name">Form definition Name from Database</param>
		/// <param name="type">Type of form definition</param>
		/// <returns>
		///  The <see cref="object"> contains DesignerResult object with form definition
		/// </returns>
		[WebMethod(Description="Return form", EnableSession=false)]
		public Object GetMetaData(string name, FormViewPayloadType type)
		{
			this.SessionAssert();
			this.AdminRightsAssert();

			return FormDesignerController.GetMetaData(name, type, SessionContext);
		}

		[WebMethod]
		public IEnumerable<RelationshipBrief> GetChildObjectsForFormViewRelationshipsEditor(string parentTableRef, string childTableRef)
		{
			this.SessionAssert();
			this.AdminRightsAssert();

			return FormDesignerController.GetChildObjectsForFormViewRelationshipsEditor(parentTableRef, SessionContext)
				.Where(x => x.tableRef.Equals(childTableRef) );
		}


		/// <summary>
		/// Returns panel group belonging to name.
		/// </summary>
		/// <param name="panels"></param>
		/// <param name="groupName"></param>
		/// <returns></returns>
		private Object GetPanelGroup(IEnumerable<UIPanel> panels, string groupName)
		{
			return new
			{
				panels = panels,
				groupName = groupName
			};
		}
	}
}
