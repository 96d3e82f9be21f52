/*
 * Script-callable web service methods for the form, grid and permissions designers. Each method
 * first asserts a valid session, and every update method also asserts admin rights; permission
 * updates assert one more right on top of that. Each method then hands its work to
 * DesignerController, AdminUIController or MetaDataPermissionsController, passing the current
 * SessionContext. Form and grid updates also run a metadata change check and set a transaction id
 * in the session context before they delegate.
 */
using MetaDataDefinition.Revisions.R1;

using Microsoft.AspNetCore.Http;

using SaaS.WebUI.AdminUI.Controllers;

using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;


namespace SaaS.WebUI.Services
{
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[ScriptService]
	//Include this to cause all the enums to be generated in the javascript file.
	[GenerateScriptType(typeof(Currency))]
	public class Designer : AdminUiWebService
	{

        //Javascript web service calls are way behind... until everything is an integer we have to send strings...
        public class GetFieldsArgumentType
        {
            public string objectType;
            public string tableRef;
            public string action;
        }

        public Designer() { }

        public Designer(HttpContext httpContext)
            : base(httpContext)
        {
        }

		[WebMethod]
		public UpdateDefResponse UpdateFormDef(FormChanges changes, string newName, string action)
		{
			SessionAssert();
			AdminRightsAssert();
			// The form definition JSON is parsed here only to read its table reference for the
			// change check; the original changes object is still passed on as received.
			DesignerFormDef formDef = (DesignerFormDef)JsonReadWrite.JsonObject.JsonToObject(typeof(DesignerFormDef), changes.formDef);
			// The change key is built as Form-tableRef-newName-Edit; for example, table Incident
			// and name Main give Form-Incident-Main-Edit.
			MetaDataChangeAssert("Form-" + formDef.FormMeta.TableRef + "-" + newName + "-Edit");
			// Set before delegating so the controller call finds the transaction id already in the
			// session context.
			DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
			return DesignerController.UpdateFormDef(changes, newName, action, SessionContext);
		}

		[WebMethod]
		public UpdateDefResponse UpdateGridDef(String changes, String newName, String action, DateTime lastModified)
		{
			SessionAssert();
			AdminRightsAssert();
			// Unlike UpdateFormDef, this change check is called without a key.
			MetaDataChangeAssert();
			DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
			return DesignerController.UpdateGridDef(changes, newName, action, SessionContext, lastModified);
		}

		[WebMethod]
		public FieldsTreeData GetFieldsTreeData(string tableRef, string srtFilterName)
		{
			SessionAssert();
			return DesignerController.GetFieldsTreeData(tableRef, srtFilterName, SessionContext);
		}

		[WebMethod]
		public FieldsTreeData GetFieldsTreeDataForMulti(string tableRef, string srtFilterName, string multiParam)
		{
			SessionAssert();
			// This is the same controller call as GetFieldsTreeData, with multiParam added as the
			// last argument.
			return DesignerController.GetFieldsTreeData(tableRef, srtFilterName, SessionContext,multiParam);
		}

		[WebMethod]
		public FormDesignerData GetFieldsForForm(string formName)
		{
			SessionAssert();
			// Form data comes from AdminUIController rather than DesignerController.
			return AdminUIController.GetFormDesignerData(formName, SessionContext);
		}

		[WebMethod]
		public GridDesignerData GetFieldsForGrid(string objectType, string tableRef)
		{
			SessionAssert();
			return DesignerController.GetFieldsForGrid(objectType, tableRef, SessionContext);
		}

		[WebMethod]
		public GridMetaData GetGridMetaData(string gridName)
		{
			SessionAssert();
			return DesignerController.GetGridMetaData(gridName, SessionContext);
		}
		[WebMethod]
		public GetControlPropertiesResult GetControlProperties(string formName, string sourceType, string sourceKey, string tableRef, string fieldRef, List<string> propertyNames)
		{
			SessionAssert();
			return DesignerController.GetControlProperties(formName, sourceType, sourceKey, tableRef, fieldRef, propertyNames, SessionContext);
		}

		[WebMethod]
		public PermissionsDesignerData GetPermissions(string tableRef)
		{
			SessionAssert();
			AdminRightsAssert();
			return MetaDataPermissionsController.GetPermissions(tableRef, SessionContext);
		}

		[WebMethod]
		public UpdateDefResponse UpdatePermissionsDef(string permissionsDef)
		{
			SessionAssert();
			AdminRightsAssert();
			// Permission definition updates need a third assertion beyond the session and admin
			// rights checks.
			FRSAdminRightsAssert();
			return MetaDataPermissionsController.UpdatePermissionsDef(permissionsDef, SessionContext);
		}

		[WebMethod]
		public void UpdateIndividualPermissions(string tableRef, string[] components, int permissions) 
		{
			SessionAssert();
			AdminRightsAssert();
			FRSAdminRightsAssert();
			// The integer sent by the script caller is cast directly to the Permissions enum
			// before it is passed on.
			MetaDataPermissionsController.UpdateIndividualPermissions(tableRef, components, (Permissions)permissions, SessionContext);
		}
	}
}
