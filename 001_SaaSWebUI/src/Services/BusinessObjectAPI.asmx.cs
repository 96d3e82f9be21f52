/*
 * Exposes admin-side design operations as script-callable ASMX web methods. They cover business
 * object definitions, forms, grids, layouts, validation lists, materialized view parts, table
 * settings and field data conversion. Most methods first call the inherited SessionAssert and
 * AdminRightsAssert helpers, and methods that change metadata usually add MetaDataChangeAssert.
 * They then pass the arguments and this request's SessionContext to a controller class and return
 * its result unchanged. Many changing calls first stamp a transaction id on the session context
 * through ChangeLogger. Desktop and mobile form and grid lookups share private overloads that
 * differ only in an isMobile flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using Microsoft.AspNetCore.Http;
using DataLayer;
using HEAT.Form;
using MetaDataDefinition.Revisions.R1;
using HEAT.Cache;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.Services;
using SaaS.WebUI.src;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
	/// <summary>
	/// ScriptService lets client script call these web methods and receive results as JSON.
	/// EnableSession = false on the methods keeps ASP.NET session state out of every call, so
	/// request context is read only through the inherited SessionContext.
	/// </summary>
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class BusinessObjectAPI : AdminUiWebService
	{
		/// <summary>
		/// Public parameterless constructor, which the ASMX runtime needs in order to create the
		/// service. All setup is left to the base class's default construction.
		/// </summary>
		public BusinessObjectAPI()
		{
		}


		/// <summary>
		/// Hands a supplied ASP.NET Core HttpContext to the base class instead of using the default
		/// construction path.
		/// </summary>
		public BusinessObjectAPI(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{

		}

		#region Business objects



		/// <summary>
		/// Runs the same four checks, in the same order, as SaveBusinessObject, and also forwards
		/// convFields. Unlike SaveBusinessObject it sets no transaction id. lastModified and
		/// baseModified are passed through untouched, so any comparison of them is done in
		/// BusinessObjectCtrl.
		/// </summary>
		[WebMethod(Description = "PreSave business object" ,EnableSession = false)]
		public DDLResult PreSaveBusinessObject(string objDef, Dictionary<string, string> newConds, Dictionary<string, string> newRel2Conds, List<string> newFieldDefs, DateTime lastModified, DateTime baseModified, Dictionary<string, string> convFields,string indexesSyncMethod)
		{
			// The checks come before any controller work: session, then administrator rights, then
			// permission to change metadata, then the per-operation permission. The string for
			// that last check here equals this method's name.
			SessionAssert();
			AdminRightsAssert();
			MetaDataChangeAssert();
			OperationPermissionAssert("PreSaveBusinessObject");
			// The DDLResult comes straight from the controller with no wrapping.
			return BusinessObjectCtrl.PreSaveBusinessObject(this.SessionContext, objDef, newConds, newRel2Conds, newFieldDefs, lastModified, baseModified, convFields, indexesSyncMethod);
		}


		[WebMethod(Description = "Save business object", EnableSession = false)]
		public DDLResult SaveBusinessObject(string objDef, Dictionary<string, string> newConds, Dictionary<string, string> newRel2Conds, List<string> newFieldDefs, DateTime lastModified, DateTime baseModified, string indexesSyncMethod)
		{
			SessionAssert();
			AdminRightsAssert();
			MetaDataChangeAssert();
			OperationPermissionAssert("SaveBusinessObject");
			// The transaction id is stamped before the controller call, so it is already on the
			// session context while the save runs.
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			return BusinessObjectCtrl.SaveBusinessObject(this.SessionContext, objDef, newConds, newRel2Conds, newFieldDefs, lastModified, baseModified, indexesSyncMethod);
		}

		/// <summary>
		/// Creation takes only the definition, its conditions and baseModified. Unlike the save
		/// methods, there are no relationship conditions, field definitions, lastModified or index
		/// sync method to pass.
		/// </summary>
		[WebMethod(Description = "Save new business object", EnableSession = false)]
		public DDLResult CreateBusinessObject(string objDef, Dictionary<string, string> newConds, DateTime baseModified)
		{
			SessionAssert();
			AdminRightsAssert();
			MetaDataChangeAssert();
			OperationPermissionAssert("CreateBusinessObject");
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			return BusinessObjectCtrl.CreateBusinessObject(this.SessionContext, objDef, newConds, baseModified);
		}

		/// <summary>
		/// Read-only lookups like this one check only the session and admin rights, with no
		/// metadata-change or operation-permission check.
		/// </summary>
		[WebMethod(Description = "", EnableSession = false)]
		public IEnumerable<string[]> GetExtensibleObjects(string query)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetExtensibleObjects(query, SessionContext);
		}

		/// <summary>
		/// Both table references are forwarded as given, and the designer data is built by the
		/// controller.
		/// </summary>
		[WebMethod(Description = "", EnableSession = false)]
		public RelationDesignerData2 GetRelationDesignerData(string strTableRef, string strOtherTableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetRelationDesignerData(strTableRef, strOtherTableRef, SessionContext);
		}

		[WebMethod]
		public Rel2DesignerData GetRel2DesignerData(string sTableRef, string sRel2Name)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetRel2DesignerData(sTableRef, sRel2Name, SessionContext);
		}


		/// <summary>
		/// Object lists come from AppDesignCtrl rather than BusinessObjectCtrl; bGetDetails is
		/// forwarded as is.
		/// </summary>
		[WebMethod(Description = "Get business objects", EnableSession = false)]
		public IEnumerable<string[]> GetBusinessObjects(bool bGetDetails)
		{
			SessionAssert();
			AdminRightsAssert();
			return AppDesignCtrl.GetBusinessObjects(bGetDetails, SessionContext);
		}

		[WebMethod(Description = "Get frs owned business objects", EnableSession = false)]
		public IEnumerable<string[]> GetBusinessObjectsForStoredPrompts(bool bGetDetails)
		{
			SessionAssert();
			AdminRightsAssert();
			return AppDesignCtrl.GetBusinessObjectsForStoredPrompts(bGetDetails, SessionContext);
		}


		[WebMethod(Description = "Get members of a group", EnableSession = false)]
		//This function returns all members of a given Group based on the table name provided as strBase.
		public IEnumerable<string[]> GetMembers(string strBase, string strDisplayColumn)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetMembers(strBase, strDisplayColumn, SessionContext);
		}

		/// <summary>
		/// Returns the controller's string-array rows without filtering or reshaping them here.
		/// </summary>
		[WebMethod(Description = "Get keys which are ready to use in symmetric encryption process", EnableSession = false)]
		public IEnumerable<string[]> GetAvailableKeys()
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetAvailableKeys(SessionContext);
		}

		/// <summary>
		/// Same checks as GetAvailableKeys; only the controller method differs.
		/// </summary>
		[WebMethod(Description = "Get public keys which are ready to use in asymmetric encryption process", EnableSession = false)]
		public IEnumerable<string[]> GetAvailablePublicKeys()
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetAvailablePublicKeys(SessionContext);
		}

		#endregion

		#region Object Forms

		/// <summary>
		/// Public desktop entry point with no checks of its own. It relies on the private overload,
		/// called with isMobile false, to run them.
		/// </summary>
		[WebMethod(Description = "Get object forms", EnableSession = false)]
		public IEnumerable<string[]> GetObjectForms(string strTableRef, bool bGetDetails, string key)
		{
			return GetObjectForms(strTableRef, bGetDetails, key, false);
		}

		/// <summary>
		/// Mobile counterpart of GetObjectForms. It passes isMobile true through the same private
		/// overload, which runs the checks.
		/// </summary>
		[WebMethod(Description = "Get object mobile forms", EnableSession = false)]
		public IEnumerable<string[]> GetObjectMobileForms(string strTableRef, bool bGetDetails, string key)
		{
			return GetObjectForms(strTableRef, bGetDetails, key, true);
		}

		/// <summary>
		/// Has no WebMethod attribute, so clients cannot call it directly. It holds the session and
		/// admin checks for both public form lookups.
		/// </summary>
		private IEnumerable<string[]> GetObjectForms(string strTableRef, bool bGetDetails, string key, bool isMobile)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectForms(strTableRef, bGetDetails, key, isMobile, SessionContext);
		}

		#endregion




		#region Object Searches

		[WebMethod(Description = "Get object searches", EnableSession = false)]
		public IEnumerable<string[]> GetObjectSearches(string strTableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectSearches(strTableRef, SessionContext);
		}
		#endregion

		#region Object Links

		/// <summary>
		/// Returns a List&lt;object&gt; from the controller instead of the string-array rows used
		/// by most lookups. Each entry's shape is set by BusinessObjectCtrl.
		/// </summary>
		[WebMethod(Description = "Get count for quickactions,templates,roles,picklist,savedsearch for selected business object ", EnableSession = false)]
		public List<object> GetObjectLinkCountList(string TableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectLinkCountList(TableRef, SessionContext);
		}
		#endregion

		#region Object Forms

		/// <summary>
		/// List variant of the form lookup. It takes only the table reference, returns
		/// List&lt;object&gt;, runs its own checks and does not go through the isMobile overload.
		/// </summary>
		[WebMethod(Description = "Get object forms", EnableSession = false)]
		public List<object> GetObjectFormsList(string TableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectFormsList(TableRef, SessionContext);
		}
		#endregion


		#region View Parts

		[WebMethod(Description = "Get view parts lists", EnableSession = false)]
		public IEnumerable<string[]> GetViewPartsList(string ViewRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetViewPartsList(ViewRef, SessionContext);
		}
		#endregion

		#region Object Grids

		/// <summary>
		/// Desktop grid lookup routed through the private overload with isMobile false; that
		/// overload carries the checks.
		/// </summary>
		[WebMethod(Description = "Get object grids", EnableSession = false)]
		public IEnumerable<string[]> GetObjectGrids(string strTableRef, bool bGetDetails, string key)
		{
			return GetObjectGrids(strTableRef, bGetDetails, key, false);
		}

		/// <summary>
		/// Runs its own checks and passes a fixed false as the second controller argument instead
		/// of using the isMobile overload.
		/// </summary>
		[WebMethod(Description = "Get object grids", EnableSession = false)]
		public List<object> GetObjectGridsList(string TableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectGridsList(TableRef, false, SessionContext);
		}

		[WebMethod(Description = "Get object mobile grids", EnableSession = false)]
		public IEnumerable<string[]> GetObjectMobileGrids(string strTableRef, bool bGetDetails, string key)
		{
			return GetObjectGrids(strTableRef, bGetDetails, key, true);
		}

		/// <summary>
		/// Not exposed as a web method. Both GetObjectGrids and GetObjectMobileGrids go through it,
		/// so both get the same checks.
		/// </summary>
		private IEnumerable<string[]> GetObjectGrids(string strTableRef, bool bGetDetails, string key, bool isMobile)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectGrids(strTableRef, bGetDetails, key, isMobile, SessionContext);
		}

		#endregion

		#region Object Layouts

		/// <summary>
		/// Both layout list calls pass a fixed false as the second argument to
		/// BusinessObjectLayoutController.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public IEnumerable<BusinessObjectLayout> GetBusinessObjectLayouts(string strTableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectLayoutController.LoadLayouts(strTableRef, false, SessionContext);
		}

		[WebMethod(EnableSession = false)]
		public IEnumerable<BusinessObjectLayoutListItem> GetBusinessObjectLayoutsList(string strTableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectLayoutController.LoadLayoutsList(strTableRef, false, SessionContext);
		}

		/// <summary>
		/// Returns the layout definition as an untyped object, so its serialized shape is whatever
		/// LoadTableLayoutDef produces.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public object GetBusinessObjectLayout(string layoutName, string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectLayoutController.LoadTableLayoutDef(layoutName, tableRef, SessionContext);
		}

		/// <summary>
		/// Gathers what a new-layout editor needs into one anonymous object, which the script
		/// service serializes with four property names. These give whether the table is a group
		/// base, the table reference, its designer name and a unique base name for the layout.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public object GetNewBusinessObjectLayoutContext(string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			ITableMetaData tableMetadata = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext, null);
			return new
			{
				IsGroupBaseTable = tableMetadata.IsGroupBase()
				,
				TableRef = tableRef
				,
				AdminName = tableMetadata.DesignerName
				,
				BaseName = BusinessObjectLayoutController.GetUniqueLayoutBaseName(tableRef, SessionContext)
			};
		}

		/// <summary>
		/// Runs the checks and stamps the transaction id before touching the cache or saving. The
		/// DateTime returned is the one SaveLayout returns.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public DateTime SaveBusinessObjectLayout(string originalName, string layoutName, string tableRef, string layoutDef)
		{
			SessionAssert();
			AdminRightsAssert();
			MetaDataChangeAssert();
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);

			try
			{
				var cache = HeatCacheController.Cache;
				// Removes the cache entry keyed by application id + layoutName + "TCConfig" before
				// the save, so the entry is gone even if the save then throws. For example,
				// application id "A1" and layoutName "Main" give the key "A1MainTCConfig".
				cache.Delete(SessionContext.ApplicationID() + layoutName + "TCConfig");
				return BusinessObjectLayoutController.SaveLayout(originalName, layoutName, tableRef, layoutDef, SessionContext);
			}
			catch (DuplicateKeyException ex)
			{
				// A duplicate key from the save is reported to the user as a name clash, with the
				// original exception kept as the inner exception.
				throw new Exceptions.UserInterfaceException(S._E("Layout with name {0} already exists",layoutName),ex);
			}
			catch (ConstraintViolationException ex)
			{
				// A constraint violation gets the same name-clash message as a duplicate key.
				// Other exceptions propagate unchanged.
				throw new Exceptions.UserInterfaceException(S._E("Layout with name {0} already exists", layoutName), ex);
			}
			
		}

		/// <summary>
		/// Deletes the layout, then reads the owning table's metadata through the TableRef on the
		/// returned layout metadata. The result is that table's LastModified, not a layout
		/// timestamp.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public DateTime DeleteBusinessObjectLayout(string layoutName, string tableRef)
		{
			AdminRightsAssert();
			MetaDataChangeAssert();
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			ILayoutMetaData layoutMD = BusinessObjectLayoutController.DeleteLayout(layoutName, SessionContext);
			ITableMetaData tableMD = Meta.Readonly.Get<TableMetaData>(layoutMD.TableRef, SessionContext, null);
			return tableMD.LastModified;
		}

		/// <summary>
		/// Copies originalName to newName, forwarding both clone flags to the controller unchanged.
		/// Like delete, it returns the LastModified of the table named by the resulting layout's
		/// TableRef.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public DateTime CloneBusinessObjectLayout(string originalName, string newName, bool deepClone, bool groupObjectDeepClone)
		{
			AdminRightsAssert();
			MetaDataChangeAssert();
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			ILayoutMetaData layoutMD = BusinessObjectLayoutController.CloneLayout(originalName, newName, deepClone, groupObjectDeepClone, SessionContext);


			ITableMetaData tableMD = Meta.Readonly.Get<TableMetaData>(layoutMD.TableRef, SessionContext, null);
			return tableMD.LastModified;
		}

		#endregion

		/// <summary>
		/// The validation list lookups below all check only session and admin rights and return
		/// controller results directly.
		/// </summary>
		[WebMethod(Description = "Get validation lists's names", EnableSession = false)]
		public IEnumerable<string[]> GetValidationListNames(string strTableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetValidationListNames(strTableRef, SessionContext);
		}

		[WebMethod(Description = "get validation list display name", EnableSession = false)]
		public string GetValidationListDispalyName(string id)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetValidationListDispalyName(id, SessionContext);
		}

		[WebMethod(Description = "get validation lists", EnableSession = false)]
		public IEnumerable<string[]> GetValidationLists(string strRef, bool bGetDetails)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetValidationLists(strRef, bGetDetails, SessionContext);
		}

		/// <summary>
		/// Filters by the field type name given in typeName; the matching is done by the
		/// controller.
		/// </summary>
		[WebMethod(Description = "get id and name of validation lists that can applied to given field type", EnableSession = false)]
		public IEnumerable<string[]> GetValidationListsByType(string typeName)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetValidationListsByType(typeName, SessionContext);
		}
		
		/// <summary>
		/// Returns -1 when another field may be added, and otherwise the maximum field count, which
		/// tells the caller the limit has been reached.
		/// </summary>
		[WebMethod(Description = "", EnableSession = false)]
		public int CanHaveMoreFields(string tableRef)
		{
			SessionAssert();
			TableMetaData tableMD = Meta.Readonly.Get<TableMetaData>(tableRef, SessionContext, null);
			// A tableRef with no metadata also yields -1, so that value alone does not show
			// whether the table exists.
			if (tableMD != null)
			{
				int maxFields = BusinessObjectCtrl.GetMaxFieldsNumber(SessionContext);
				// Only fields that are neither HideFromUI nor IsContractField count toward the
				// limit. With a limit of 50, 49 counted fields give -1, while 50 or more give 50,
				// however many hidden or contract fields exist.
				if (tableMD.Fields.Where(f => !f.Value.HideFromUI && !f.Value.IsContractField).Count() < maxFields)
				{
					return -1;
				}
				else
					return maxFields;
			}
			else
				return -1;
		}


		/// <summary>
		/// Delegates to WorkspaceDef rather than a controller and returns its untyped result.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public object GetWorkspaceSearchData(string tableRef, string gridName)
		{
			SessionAssert();
			AdminRightsAssert();
			return WorkspaceDef.GetWorkspaceSearchData(tableRef, gridName, SessionContext);
		}

		[WebMethod(Description = "get a list of qualified BO for address book", EnableSession = false)]
		public IEnumerable<object> GetBusinessObjectListForAdressBook()
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetBusinessObjectListForAdressBook(SessionContext);
		}


		[WebMethod(Description = "get configuration for custom objects for address book", EnableSession = false)]
		public IEnumerable<object> GetAddressBookMeta(string formId, string controlId)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetAddressBookMeta(formId, controlId, SessionContext);
		}

		/// <summary>
		/// Same as GetAddressBookMeta, but also forwards an optional tableRef, which is null when
		/// the client omits it.
		/// </summary>
		[WebMethod(Description = "get configuration for custom objects for address book passing tableRef", EnableSession = false)]
		public IEnumerable<object> GetAddressBookMeta2(string formId, string controlId, string tableRef = null)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetAddressBookMeta(formId, controlId, SessionContext, tableRef);
		}

		/// <summary>
		/// Runs the full metadata-change checks and sets the transaction id, as the save methods
		/// do, before generation. It returns nothing to the client.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Generates default form, grid and layout for specoified object.")]
		public void AutoGenerateUI(string tableRef, string componentName, bool overrideExisting)
		{
			SessionAssert();
			AdminRightsAssert();
			MetaDataChangeAssert();
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			AutoGenerationController.AutoGenerateUI(tableRef, componentName, overrideExisting, SessionContext);
		}

		#region Materialized View Design API

		/// <summary>
		/// Returns everything needed to edit one view part as a single untyped object from the
		/// controller.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Gets all data necessary to create/update view part in one call.")]
		public object GetViewPartDesignData(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			return MaterializedViewDesignController.GetViewPartDesignData(SessionContext, viewRef, viewPartName);
		}

		/// <summary>
		/// Save and delete of view parts set the transaction id first. The build, destroy,
		/// activate, deactivate and synchronize calls below only check session and admin rights.
		/// None of these methods calls MetaDataChangeAssert.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Inserts or Updates materialized view part.")]
		public object SaveViewPart(string viewRef, string originalName, MetaDataDefinition.Revisions.R1.ViewPartMetaData viewPartMetaData)
		{
			SessionAssert();
			AdminRightsAssert();
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			return MaterializedViewDesignController.SaveViewPart(SessionContext, viewRef, originalName, viewPartMetaData);
		}

		[WebMethod(EnableSession = false, Description = "Deletes materialized view part.")]
		public void DeleteViewPart(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			MaterializedViewDesignController.DeleteViewPart(SessionContext, viewRef, viewPartName);
		}
		/// <summary>
		/// These lifecycle calls all take viewRef and viewPartName and return nothing; they differ
		/// only in the controller method they invoke.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Builds materialized view part.")]
		public void BuildViewPart(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			MaterializedViewDesignController.BuildViewPart(SessionContext, viewRef, viewPartName);
		}
		[WebMethod(EnableSession = false, Description = "Builds materialized view part.")]
		public void DestroyViewPart(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			MaterializedViewDesignController.DestroyViewPart(SessionContext, viewRef, viewPartName);
		}
		[WebMethod(EnableSession = false, Description = "Builds materialized view part.")]
		public void ActivateViewPart(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			MaterializedViewDesignController.ActivateViewPart(SessionContext, viewRef, viewPartName);
		}
		[WebMethod(EnableSession = false, Description = "Builds materialized view part.")]
		public void DeactivateViewPart(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			MaterializedViewDesignController.DeactivateViewPart(SessionContext, viewRef, viewPartName);
		}
		[WebMethod(EnableSession = false, Description = "Builds materialized view part.")]
		public void SynchronizeViewPart(string viewRef, string viewPartName)
		{
			SessionAssert();
			AdminRightsAssert();
			MaterializedViewDesignController.SynchronizeViewPart(SessionContext, viewRef, viewPartName);
		}

		#endregion Materialized View Design API

		/// <summary>
		/// convMethod arrives as an int and is forwarded as its decimal string, so 3 becomes "3".
		/// The returned string comes from the controller.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Performs the data conversion for field.")]
		public string ConvertFieldData(string tableRef, string fieldName, int convMethod)
		{
			SessionAssert();
			AdminRightsAssert();
			return DataConversionController.ConvertFieldData(tableRef, fieldName, convMethod.ToString(), SessionContext);
		}

		/// <summary>
		/// Takes a conversion id string and returns the controller's state object for it unchanged.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Checks field data conversion state.")]
		public object CheckFieldDataConversion(string conversionId)
		{
			SessionAssert();
			AdminRightsAssert();
			return DataConversionController.CheckFieldDataConversion(conversionId, SessionContext);
		}

		[WebMethod(Description = "Gets the list of discrepancies (inconsistencies) in metadata indexes and schema indexes for specified business object.", EnableSession = false)]
		public IEnumerable<object> GetObjectIndexesDiscrepancies(string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetObjectIndexesDiscrepancies(tableRef, SessionContext);
		}

		/// <summary>
		/// The key size is computed by the controller for the named index on the given table.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Gets key size of index.")]
		public int GetIndexKeySize(string indexName, string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetIndexKeySize(indexName, tableRef, SessionContext);
		}

		/// <summary>
		/// A null settings object deletes the table's settings instead of updating them, so a
		/// client clears settings by sending null.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Updates table settings.")]
		public void UpdateTableSettings(TableMetaDataSettings settings, string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			if(settings != null)
				TableSettingsController.UpdateTableSettings(settings, tableRef, SessionContext);
			else
				TableSettingsController.DeleteTableSettings(tableRef, SessionContext);
		}
		
		/// <summary>
		/// Unlike UpdateTableSettings, there is no null branch; settings is passed to
		/// CreateTableSettings as received.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Updates table settings.")]
		public void CreateTableSettings(TableMetaDataSettings settings, string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			TableSettingsController.CreateTableSettings(settings, tableRef, SessionContext);
		}

		[WebMethod(EnableSession = false, Description = "Resets all synchronized objects so that they will be refreshed on next use.")]
		public void MarkAllSynchronizedDataAsStale(string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			TableSettingsController.MarkAllSynchronizedDataAsStale(tableRef, SessionContext);
		}

		#region External business objects management.

		[WebMethod(EnableSession = false, Description = "Returns all business objects which marked as External.")]
		public object GetExternalBusinessObjects()
		{
			SessionAssert();
			AdminRightsAssert();
			return BusinessObjectCtrl.GetExternalBusinessObjects(SessionContext);
		}

		#endregion

		#region Group BusinessObject Conversion.
		/// <summary>
		/// Changes the object's structure, so it runs the metadata-change check and sets the
		/// transaction id before the conversion.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Converts Stand-alone business object to Group business object.")]
		public void ConvertToGroupObject(string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			MetaDataChangeAssert();
			DataLayer.ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			BusinessObjectCtrl.ConvertToGroupObject(tableRef, SessionContext);
		}
		#endregion
	}
}
