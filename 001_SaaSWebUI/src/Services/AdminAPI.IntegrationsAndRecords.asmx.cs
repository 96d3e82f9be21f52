/*
 * Admin-only web methods for integration connections and their XSLT attachments, for DSM, EPM and
 * SAP integration settings, and for reading, editing and deleting records of validation lists and
 * other business-object tables. Every web method here starts with SessionAssert(500) and
 * AdminRightsAssert before any data work, and the ones that change records also set a change-log
 * transaction id in the session context and, for record edits and deletes, call
 * MetaDataChangeAssert. Audited writes follow one order: ChangeLogHelper decides whether logging
 * is needed, the old or new record XML is read through DataAccess on the same kind of connection,
 * the change is made, and LogChangeLog writes the entry afterwards. Most work is delegated to
 * data-layer controllers; this code orders those calls, reshapes results into positional arrays or
 * anonymous objects for the client, and wraps errors for the user interface.
 */
using DataLayer;
using DataLayer.IntegrationManagerFrameworkComponents;
using DataLayer.Localization.EntityControllers;
using DataLayer.Localization.Providers;
using DataLayer.Modularization;
using DataLayer.MonitoringPoolResult;
using DataLayer.Search.Contracts;
using dotless.Core.Parser.Infrastructure;
using HEAT.BrandingSettings.SharedInterface.Contract;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.MetadataServices.OOB.Actions;
using SaaS.WebUI.ServiceAPI.DSM;
using SaaS.WebUI.ServiceAPI.EPM;
using SaaS.WebUI.ServiceAPI.Ticketing;
using SaaS.WebUI.ServiceAPI.Ticketing.Custom;
using SaaS.WebUI.ServiceAPI.Monitoring;
using ServiceManager.HttpContextCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telemetry = ServiceManager.Telemetry;
using System.Security.Cryptography;
using System.Text;
using Ninject;
using System.Web.Mvc;
using System.Collections;
using SaaS.WebUI.ServiceAPI.BrowserDetection;
using SaaS.WebUI.ServiceAPI.SAP;
using SaaS.WebUI.ServiceAPI.CertificateCheck;
using System.Web.Script.Serialization;
using SaaS.WebUI.MetadataServices.Survey;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.MetadataServices.Survey.OOBActions;
using SaaS.WebUI.ServiceAPI.CertificateManagement;
using DataLayer.Localization;
using System.Reflection.Emit;
using DataLayer.Functions.UDFFramework;
using SaaS.WebUI.MetadataServices.Admin;
using ServiceManager.Logging;
using SaaS.WebUI.Exceptions;
using System.Runtime.Remoting.Messaging;
using SaaS.WebUI.MetadataServices.Customization;
using Newtonsoft.Json;
using DataLayer.GridSQL;
using DataLayer.MetaDefOp;

namespace SaaS.WebUI.Services
{
  public partial class AdminAPI : AdminUiWebService 
  {
    /// <summary>
    /// Stores the text in data as an attachment on object id and returns the new attachment id
    /// (fid). The string is turned into bytes with Encoding.Default, which on the .NET Framework is
    /// the system ANSI code page. The change-log entry can only be built after the insert, because
    /// fid is what ChangeLogHelper is asked about and what is read back as NewXml.
    /// </summary>
    [WebMethod]
    public string IntegrationAttachXslt(string id, string fileName, string hostName, string data) {
      SessionAssert(500);
      AdminRightsAssert();
      
      // The transaction id is set on the session context before anything changes, so the
      // change-log calls made later in this method run with it already in place.
      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      var attachmentOp = new SaaS.WebUI.Handlers.AttachmentOp(SessionContext, null, fileName);
      var dlAttachmentsConfiguration = SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
      // The attachment is tied to its owner through ObjectId here, with ObjectType and
      // relationshipTag passed as empty strings.
      var fid = DataLayer.AttachmentsController.InsertAttachment(new global::DataLayer.ExecuteAction(), attachmentOp, dlAttachmentsConfiguration, new ObjectAttachmentCommandData() {
        fileData = System.Text.Encoding.Default.GetBytes(data),
        fileName = fileName,
        hostName = hostName,
        ObjectId = id,
        ObjectType = string.Empty,
        relationshipTag = string.Empty
      });
      // A separate connection, opened after the insert has returned, serves the change-log read
      // and write.
      using (var conn = new Connection(SessionContext)) {
        var dataAccess = new DataAccess();
        var changeLog = SaaS.WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, "insert", fid, "Attachment#", false);
        // When logging is required the freshly inserted record is read back as NewXml;
        // LogChangeLog is called whether or not ToLog is set.
        if (changeLog.ToLog) {
          changeLog.NewXml = dataAccess.Get(conn, changeLog.Bo, changeLog.ObjectId);
        }
        DataLayer.ChangeLogger.LogChangeLog(SessionContext, conn, changeLog);
      }

      return fid;

    }

    /// <summary>
    /// Deletes attachment id. Its current record is read as OldXml before DeleteAttachment, since
    /// after the delete there is nothing left to read. The log is written on a second connection
    /// opened after the first is disposed, so if DeleteAttachment throws, no change-log entry is
    /// written.
    /// </summary>
    [WebMethod]
    public void IntegrationDeleteXslt(string id) {
      SessionAssert(500);
      AdminRightsAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      var dlAttachmentsConfiguration = SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
      var changeLog = SaaS.WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, "delete", id, "Attachment#");
      using (var conn = new Connection(SessionContext)) {
        var dataAccess = new DataAccess();
        if (changeLog.ToLog) {
          changeLog.OldXml = dataAccess.Get(conn, changeLog.Bo, changeLog.ObjectId);
        }
        DataLayer.AttachmentsController.DeleteAttachment(conn, dlAttachmentsConfiguration, id);
      }

      using (var conn = new Connection(SessionContext)) {
        DataLayer.ChangeLogger.LogChangeLog(SessionContext, conn, changeLog);
      }

    }

    /// <summary>
    /// Returns the connection's XSLT entries as IntegrationController gives them;
    /// IntegrationDownloadXslt reads each entry as an attachment id and a file name separated by a
    /// comma.
    /// </summary>
    [WebMethod]
    public List<string> IntegrationGetXslt(string id) {
      SessionAssert(500);
      AdminRightsAssert();
      return IntegrationController.getConnectionXslt(id, SessionContext);

    }

    /// <summary>
    /// Copies every XSLT attachment of connection id into folder path on the server's file system.
    /// Each body is read from its stored location and written again with SaveType FileSystem,
    /// SaveDirectory path and the listed name. Any exception, the path rejection included, is
    /// logged in the catch below and rethrown as a UserInterfaceException carrying the original
    /// message.
    /// </summary>
    [WebMethod]
    public void IntegrationDownloadXslt(string id, string path) {
      try {
        SessionAssert(500);
        AdminRightsAssert();

        var dlAttachmentsConfiguration = SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
        var xslts = IntegrationController.getConnectionXslt(id, SessionContext);
        using (var conn = new Connection(SessionContext)) {
          // isInitialFile makes the whitelist check run on the first loop pass only, as path does
          // not change between passes; with an empty xslts list the check never runs and nothing
          // is written.
          bool isInitialFile = false; 
          foreach (var xslt in xslts) {
            if (!isInitialFile && !IsWhiteListedPath(path))
            {
              var message = "Accessing Local Server Path or URI is restricted for security reasons.";
              _logAccess.LogInfo(SubSystemID.ADMUI, LoggingContext.FromSessionContext(SessionContext), message);
              // This exception is caught by the method's own catch, logged there as an error and
              // rethrown as a new UserInterfaceException with the same message.
              throw new UserInterfaceException(S._E(message), S._S("Error"));
            }

            isInitialFile = true;
            // An entry like "id,name" gives item[0] = "id" and item[1] = "name"; an entry without
            // a comma makes item[1] throw IndexOutOfRangeException, which the catch reports.
            var item = xslt.Split(',');
            var attachmentEntity = DataLayer.AttachmentsController.GetAttachmentById(conn, item[0]);
            var data = DataLayer.AttachmentsController.ReadAttachmentBody(attachmentEntity, dlAttachmentsConfiguration, conn);
            attachmentEntity.Name = item[1];
            // Overriding the save settings on the loaded entity is what makes WriteAttachmentBody
            // target the folder in path rather than the attachment's own store.
            attachmentEntity.SaveType = AttachmentsSaveType.FileSystem;
            attachmentEntity.SaveDirectory = path;
            DataLayer.AttachmentsController.WriteAttachmentBody(attachmentEntity, dlAttachmentsConfiguration, data, null, conn);

          }
        }
      }
      catch (Exception e)
      {
        _logAccess.LogError(SubSystemID.ADMUI, LoggingContext.FromSessionContext(SessionContext), e, "AdminAPI.asmx - Exception Occurred in IntegrationDownloadXslt");
        throw new UserInterfaceException(S._E(e.Message), S._S("Error"));
      }
    }

    [WebMethod]
    public void IntegrationActivateIntegration(string integrationId, bool activateFlag) {
      SessionAssert(500);
      AdminRightsAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      IntegrationController.ActivateIntegration(integrationId, activateFlag, SessionContext);

    }    

    /// <summary>
    /// The clone methods below each set the change-log transaction id first and return the
    /// controller's string result unchanged.
    /// </summary>
    [WebMethod]
    public string IntegrationCloneConnection(string connectionId) {
      SessionAssert(500);
      AdminRightsAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      return IntegrationController.cloneConnection( connectionId, SessionContext);

    }    

    [WebMethod]
    public string IntegrationCloneCommonConnection(string commonId, string connectionId) {
      SessionAssert(500);
      AdminRightsAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      return IntegrationController.cloneCommonConnection(commonId, connectionId, SessionContext);

    }    

    [WebMethod]
    public string IntegrationCloneCommonRepository(string id) {
      SessionAssert(500);
      AdminRightsAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      return IntegrationController.cloneCommonRepository(id, SessionContext);

    }

    /// <summary>
    /// Returns a two-item list: index 0 is the DSM service URL, or an empty string when the config
    /// service returns null, and index 1 is the client authentication key. The empty placeholder
    /// keeps the key at index 1, so callers reading by position still find it.
    /// </summary>
    [WebMethod(Description = "Return DSM Integration Service URL & Client Authentication Key")]
    public List<string> GetDSMIntegrationConfig()
    {
      SessionAssert(500);
      AdminRightsAssert();

      var urls = new List<string>();
      var config = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetDSMIntegrationConfig();
      if (!Object.ReferenceEquals(config, null))
      {
        urls.Add(config.Url);
      }
      else
      {
        urls.Add(string.Empty);
      }

      urls.Add(GetClientAuthenticationKey());

      return urls;
    }
    
    /// <summary>
    /// Combines the stored DSM settings from DSMConfigController with the two-item URL and key list
    /// placed in OldConfig. The call to GetDSMIntegrationConfig repeats the session and admin
    /// checks already made here.
    /// </summary>
    [WebMethod(Description = "Return DSM Integration Configuration. DsmConfig= new dsm configuration (data of Bradalin_def_integration_dsm_config), OldConfig= DSM Integration Service URL & Client Authentication Key, TeamList=list of Team")]
    public DSMIntegrationConfigResponse GetDSMIntegrationConfiguration()
    {
      SessionAssert(500);
      AdminRightsAssert();

      DSMIntegrationConfigResponse response = DSMConfigController.GetDSMIntegrationConfig(this.SessionContext);
      response.OldConfig = this.GetDSMIntegrationConfig();
      return response;
    }

    [WebMethod(Description = "Save DSM Configuration")]
    public void SaveDSMIntegrationConfig(DSMConfiguration config)
    {
      SessionAssert(500);
      AdminRightsAssert();

      DSMConfigController.SaveDSMConfig(config, this.SessionContext);
      return;
    }

    [WebMethod(Description = "Try to get response from url")]
    public DSMUrlTestResult TestUrlConnection(string webAddress)
    {
      this.SessionAssert(500);
      this.AdminRightsAssert();

      return DSMConfigController.TestUrlConnection(webAddress);
    }

    [WebMethod(Description = "Active/de-active all DSM Web service scripts")]
    public void DSMActiveAllConnectionService(bool active)
    {
      SessionAssert(500);
      AdminRightsAssert();

      DSMConfigController.DSMActiveAllConnectionService(active, this.SessionContext);
    }

    [WebMethod(Description = "Try to get response from url")]
    public EPMUrlTestResult TestEPMUrlConnection(string webAddress)
    {
      this.SessionAssert(500);
      this.AdminRightsAssert();

      return EPMConfigController.TestUrlConnection(webAddress);
    }

    [WebMethod(Description = "Returns EPM Configuration")]
    public EPMIntegrationConfigResponse GetEPMIntegrationConfiguration()
    {
      SessionAssert(500);
      AdminRightsAssert();

      return EPMConfigController.GetEPMIntegrationConfig(this.SessionContext);
    }

    [WebMethod(Description = "Save EPM Configuration")]
    public void SaveEPMIntegrationConfig(EPMConfiguration config)
    {
      SessionAssert(500);
      AdminRightsAssert();

      EPMConfigController.SaveEPMConfig(config, this.SessionContext);      
    }

    [WebMethod(Description = "Returns SAP Configuration")]
    public SAPIntegrationConfigResponse GetSAPIntegrationConfig()
    {
      SessionAssert(500);
      AdminRightsAssert();

      return SAPConfigController.GetSAPIntegrationConfig(this.SessionContext);
    }

    /// <summary>
    /// Identity data is saved before the configuration; if the identity save throws, the
    /// configuration is not saved.
    /// </summary>
    [WebMethod(Description = "Save SAP Configuration")]
    public void SaveSAPIntegrationConfig(SAPIdentityData identity, SAPConfiguration config)
    {
      SessionAssert(500);
      AdminRightsAssert();

      SAPConfigController.SaveSAPIntegrationConfig(identity, this.SessionContext);
      SAPConfigController.SaveSAPConfig(config, this.SessionContext);
    }

    /// <summary>
    /// Returns validation-list rows matching the typed text, each trimmed to its first two columns.
    /// A '%' is appended to searchPattern, so "Ne" is sent as "Ne%". HasMore is copied from the
    /// controller so the client knows more rows exist than were sent.
    /// </summary>
    [WebMethod]
    public Search.LimitedListResult GetValidationListData(string tableRef, string validatedFieldRef, string searchPattern , string existingStoreValue)
    {
      SessionAssert(500);
      AdminRightsAssert();
      
      var ctx = SessionContext;

      var tables = DataLayer.ValidationListDataController.GetValidationListDataWithoutCondition(tableRef,validatedFieldRef,searchPattern+"%",existingStoreValue,ctx);
      Search.LimitedListResult result = new Search.LimitedListResult();
      result.HasMore = tables.More;
      // tables.Data is cast to List<object[]>; the capacity is preset to its count because exactly
      // one output row is made per source row.
      result.Data = new List<object[]>(((List<object[]>)tables.Data).Count);
      foreach (var item in (List<object[]>)tables.Data)
      {
        var clientRow = new object[2];
        // Each source row must hold at least two items, or Array.Copy throws ArgumentException.
        Array.Copy(item, clientRow, 2);
        result.Data.Add(clientRow);
      }
      return result;
    }

    /// <summary>
    /// Reads up to maxRows employees from q as [id, displayText] pairs. When an identity store
    /// exists the id is the primary email and the text becomes "{email} [{name}] " with a trailing
    /// space; otherwise the id is the login id and the text is the display name alone.
    /// existingValueFetched tells the caller whether existingStoreValue was among the ids read.
    /// </summary>
    private static Search.LimitedListResult FetchEmployeeData(ObjectQuery q, int maxRows, string existingStoreValue, ISessionContext sessionContext, out bool existingValueFetched)
    {
      Search.LimitedListResult result = new Search.LimitedListResult() { Data = new List<object[]>() };
      existingValueFetched = false;
      int counter = 0;
      var identitystoreExists = new IdentityStore(sessionContext).Exists;
      // Assigning the connection in the using header ties its lifetime to this one enumeration of
      // q.
      using (q.Connection = new Connection(sessionContext))
      {
        foreach (Record r in q)
        {
          // With maxRows 10, rows 0 to 9 are added; an eleventh row, if the query yields one, only
          // sets HasMore and ends the loop without being added.
          if (counter < maxRows)
          {
            string id = string.Empty;
            string displayName = r.of[q.FirstTable.TableKey, "DisplayName"].GetString();

            if (identitystoreExists)
            {
              id = r.of[q.FirstTable.TableKey, "PrimaryEmail"].GetString();
              displayName = string.Format("{0} [{1}] ", id, displayName);
            }
            else
            {
              id = r.of[q.FirstTable.TableKey, "LoginID"].GetString();
            }

            // Once a match is found the flag stays true; object.Equals on two strings compares
            // them ordinally and case-sensitively, and a null id never matches a non-null value.
            if (!existingValueFetched)
            {
              existingValueFetched = object.Equals(id, existingStoreValue);
            }

            result.Data.Add(new object[] { id, displayName });
          }
          else
          {
            result.HasMore = true;
            break;
          }
          counter++;
        }
      }
      return result;
    }

    /// <summary>
    /// Builds a query over currentUserTableRef limited to maxRows rows and sorted by DisplayName
    /// ascending. Each mode selects only the fields FetchEmployeeData reads in that mode,
    /// DisplayName with PrimaryEmail or LoginID with DisplayName, so identitystoreExists here must
    /// agree with the IdentityStore check made there.
    /// </summary>
    private static ObjectQuery CreateEmployeeQuery(int maxRows, ISessionContext sessionContext, bool identitystoreExists, string currentUserTableRef)
    {
      var q = new ObjectQuery(sessionContext) { Top = maxRows };
      q.AddTable(currentUserTableRef);
      if (identitystoreExists)
      {
        q.AddFields(q.FirstTable.TableKey, "DisplayName", "PrimaryEmail");
      }
      else
      {
        q.AddFields(q.FirstTable.TableKey, "LoginID", "DisplayName");
      }
      q.AddOrderBy(r => r.tf["DisplayName"], MetaDataDefinition.OrderByDirection.Ascending);
      return q;
    }
    
    /// <summary>
    /// After the checks, forwards to the overload that takes an explicit session context.
    /// </summary>
    [WebMethod]
    public object GetValidationListDataWithLocalizedValues(string ValidatorRecId, string searchPattern) {

      SessionAssert(500);
      AdminRightsAssert();

      return GetValidationListDataWithLocalizedValues(ValidatorRecId, searchPattern, SessionContext);
    }

    /// <summary>
    /// Returns every record of tableRef for a localized grid: a field list, rows of values in
    /// matching order, and fixed client flags. Columns are the non-system, non-link fields other
    /// than the primary key, plus, for each localizable field, one column per enabled culture other
    /// than the default language pack. The primary key is added to the query first, so item 0 of
    /// each data row is the key and the remaining items follow the sorted allFields order.
    /// </summary>
    [WebMethod]
    public object GetObjectData(string tableRef)
    {
      SessionAssert(500);
      AdminRightsAssert();

      MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, SessionContext, null);
      List<object[]> data = new List<object[]>();
      DataLayer.Query query = new DataLayer.Query();     
      query.AddTable(tableMeta.TableName);

      #region Set fields for query

      string[] fields = tableMeta.Fields.Values.Where(field => !field.System && field.FieldName != tableMeta.PrimaryKeyFieldRef && !field.IsLinkField()).Select(field => field.FieldName).ToArray();      
      query.AddField(tableMeta.PrimaryKeyFieldRef);

      List<LocalizedField> allFields = new List<LocalizedField>();
      List<DataLayer.Localization.CultureRecord> enabledCultures = LocalizationController.GetEnabledCultures(SessionContext);
      foreach (string fieldRef in fields)
      {
        allFields.Add(new LocalizedField(fieldRef));
        if (tableMeta.Fields[fieldRef].IsLocalizable)
        {
          // The default language pack is skipped because the plain field added just above stands
          // for it.
          foreach (var culture in enabledCultures.Where(c => !c.LanguagePack.Equals(Global.Localization.DefaultLanguagePack)))
          {
            allFields.Add(new LocalizedField(fieldRef, DataLayer.ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(fieldRef, culture.LanguagePack), culture.LanguagePack, culture.DisplayName));
          }
        }
      }
      // Order: non-audit fields before the four audit fields (false sorts before true), then by
      // name, then the default-language column ahead of its translations, then translations by
      // culture display name. For example: Name, Name (French), Name (German), Title, then
      // CreatedBy, CreatedDateTime, LastModBy, LastModDateTime.
      allFields = allFields.OrderBy(field => auditFieldNames.Contains(field.Name)).ThenBy(field => field.Name).ThenByDescending(field => Global.Localization.DefaultLanguage.Equals(field.Language)).ThenBy(field => field.CultureDisplayName).ToList();
      query.AddFields(allFields.Select(field => field.QueryName).ToArray());
      // Snapshot of the query's fields, key first, so that position i in each row matches
      // fieldsAdded[i].
      QuerySyntax.Field[] fieldsAdded = query.Fields.ToArray();

      #endregion

      #region Fetch records

      using (Connection conn = new Connection(SessionContext))
      {
        query.Connection = conn;
        foreach (var record in query)
        {
          var oneRowData = new object[fieldsAdded.Length];
          for (var i = 0; i < fieldsAdded.Length; i++)
          {
            // Null values are sent as empty strings.
            oneRowData[i] = record.tf[fieldsAdded[i].ResultName].GetValue() ?? string.Empty;
          }
          data.Add(oneRowData);
        }
      }

      #endregion

      // allFields in the result leaves out the primary key, which appears only at index 0 of each
      // row. AllFieldsCount counts the non-audit columns, which the sort above places before the
      // audit ones.
      return new
      {
        allFields = allFields.Select(field => new { name = field.Name, language = field.Language, cultureDisplayName = field.CultureDisplayName }),
        data = data,
        AllFieldsCount = allFields.Count(field => !auditFieldNames.Contains(field.Name)),
        AntiForgeryHandler = false,
        IsGridDataPost = false,
        Format24Hour = true,
        RequiresRowValidation = true,
        IsLocalizedData = true
      };
    }

    /// <summary>
    /// Should always prevent paths on the local server from being accessed for security reasons
    /// </summary>
    /// <param name="pathToCheck"></param>
    /// <returns></returns>
    private static bool IsWhiteListedPath(string pathToCheck) {
      // Path.GetFullPath resolves relative segments and ".." before the prefix test, so a path
      // that climbs out of an allowed folder is judged by where it really ends up. The test is a
      // case-insensitive prefix match against each entry of s_whitelistedPaths. An empty or
      // malformed path makes GetFullPath throw, which IntegrationDownloadXslt's catch reports.
      string fullPath = Path.GetFullPath(pathToCheck);
      return s_whitelistedPaths.Any(whiteListedPath => fullPath.StartsWith(whiteListedPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// On top of admin rights, editing values needs MetaDataChangeAssert; the change-log
    /// transaction id is set before delegating to the internal overload.
    /// </summary>
    [WebMethod]
    public void UpdateValidationListValue(string validatorRefId, string recId, List<UpdateLocalizedField> values)
    {
      SessionAssert(500);
      AdminRightsAssert();
      MetaDataChangeAssert();
      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

      UpdateValidationListValue(validatorRefId, recId, values, SessionContext);
    }

    /// <summary>
    /// Resolves the validation list definition to its backing table's metadata and hands the update
    /// to UpdateValidationListValueWithTable. It runs no session or rights checks of its own, so
    /// those have to be made by the caller first.
    /// </summary>
    internal static void UpdateValidationListValue(string validatorRefId, string recId, List<UpdateLocalizedField> values, ISessionContext sessionContext)
    {
      MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition def = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validatorRefId, sessionContext, null);
      MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(def.TableRef, sessionContext, null);
      UpdateValidationListValueWithTable(table, recId, values, sessionContext);
    }

    /// <summary>
    /// Returns the backing table's modal form together with its tableRef, so the client knows both
    /// which form to show and which table a saved record belongs to.
    /// </summary>
    [WebMethod]
    public object GetValidationListEditForm(string validatorRefId)
    {
      SessionAssert(500);
      AdminRightsAssert();

      var def = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validatorRefId, SessionContext, null);
      return new
      {
        modalForm = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(def.TableRef, SessionContext, null).ModalForm,
        tableRef = def.TableRef
      };      
    }

    [WebMethod]
    public string GetObjectModalFrom(string tableRef)
    {
      SessionAssert(500);
      AdminRightsAssert();

      return DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, SessionContext, null).ModalForm;
    }

    /// <summary>
    /// Deletes one record of tableRef inside an ObjectTransaction. The old record is read as OldXml
    /// on the transaction's connection before the delete is queued. ExecuteAndCommit runs it,
    /// BuildResponse fills resp, and a failed response is thrown as an Exception carrying the error
    /// text, or a generic message when no error text exists. The change log is written only after a
    /// successful commit.
    /// </summary>
    [WebMethod]
    public void DeleteObjectRecord(string tableRef, string recId)
    {
      SessionAssert(500);
      AdminRightsAssert();
      MetaDataChangeAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);
      using (var txn = new ObjectTransaction(SessionContext))
      {
        var dataAccess = new DataAccess();
        var changeLog = SaaS.WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, "delete", recId, tableRef);
        if (changeLog.ToLog)
        {
          changeLog.OldXml = dataAccess.Get(txn.GetConnection(), changeLog.Bo, changeLog.ObjectId);
        }      

        txn.AddDelete(tableRef, recId);
        SaveAndActionResponse resp = new SaveAndActionResponse();
        ObjectSave.ExecuteAndCommit(txn, resp.errors, new global::DataLayer.ExecuteAction());
        // BuildResponse is given a lookup that returns null for every operation id.
        SaveBatch.BuildResponse(txn, opId => null, resp);
        if (!resp.OK())
        {
          throw new Exception(resp.errors != null && resp.errors.HasErrors() ? resp.errors.GetMessageText() : S._S("Failed to delete record."));
        }
        DataLayer.ChangeLogger.LogChangeLog(SessionContext, txn.GetConnection(), changeLog);
      }
    }


    /// <summary>
    /// Same flow as DeleteObjectRecord, except that the table comes from the validation list
    /// definition, which is resolved before the transaction opens.
    /// </summary>
    [WebMethod]
    public void DeleteValidationListRecord(string validatorRefId, string recId)
    {
      SessionAssert(500);
      AdminRightsAssert();
      MetaDataChangeAssert();

      DataLayer.ChangeLogger.SetTxIdInSessionContext(SessionContext);

      var def = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validatorRefId, SessionContext, null);
      using (var txn = new ObjectTransaction(SessionContext))
      {
        var dataAccess = new DataAccess();
        var changeLog = SaaS.WebUI.MetadataServices.ChangeLogHelper.IsChangeLogRequired(SessionContext, "delete", recId, def.TableRef);
        if (changeLog.ToLog)
        {
          changeLog.OldXml = dataAccess.Get(txn.GetConnection(), changeLog.Bo, changeLog.ObjectId);
        }  

        txn.AddDelete(def.TableRef, recId);
        SaveAndActionResponse resp = new SaveAndActionResponse();
        ObjectSave.ExecuteAndCommit(txn, resp.errors, new global::DataLayer.ExecuteAction());
        Func<string, IDictionary<string, object>> g = opId => { return null; };
        SaveBatch.BuildResponse(txn, g, resp);
        if (!resp.OK())
        {
          throw new Exception(resp.errors != null && resp.errors.HasErrors() ? resp.errors.GetMessageText() : S._S("Failed to delete record."));
        }
        DataLayer.ChangeLogger.LogChangeLog(SessionContext, txn.GetConnection(), changeLog);
      }
    }
  }
}
