/*
 * Exposes metadata administration operations as a WCF service. Each operation first turns the
 * caller's session key into a session context, then hands the work to an admin or designer
 * controller or to the Meta store, and maps the result back to a DTO. Most calls build the context
 * through CreateContext, which also stores it in the current HTTP request's items for the rest of
 * that request. The older operations address objects by table reference or name and pass
 * definitions to the controllers as JSON. The id-based Get/Insert/Update/Delete operations reject
 * an empty session key and call Meta.Readonly or Meta.Writable with a pair of types: the DTO and
 * the R1 model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Activation;
using System.Web;
using DataLayer;
using DataLayer.MetaData.DTO;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1.DTO;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Allowed means ASP.NET compatibility is permitted but not required. HttpContext.Current is
    /// only set when the host enables that mode, and CreateContext writes to it, so nearly every
    /// operation here depends on the host setting.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Administration : ServiceAPIBase, IAdministration
    {
        /// <summary>
        /// List all the business objects.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string[]> ListBusinessObjects(string sessionKeyStr, string tenantId)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // The rows are returned exactly as the controller builds them. The layout of each
            // string array is decided there, not here.
            return AdminUI.Controllers.AppDesignCtrl.GetBusinessObjects(true, context);
        }

        /// <summary>
        /// Get the definition of the specified business object.
        /// </summary>
        /// <param name="tableRef">Table reference of the business object.</param>
        /// <param name="includeParent"></param>
        /// <returns></returns>
        public TableMetaData GetBusinessObjectDefinition(string sessionKeyStr, string tenantId, string tableRef, bool includeParent)
        {
            // The controller returns the definition as a JSON string in TableDef. A fresh
            // DDLResult is passed in and never read afterwards. includeParent is forwarded
            // unchanged, and the last flag is fixed to false.
            var result = AdminUI.Controllers.BusinessObjectCtrl.GetObjectDefinition(CreateContext(sessionKeyStr), tableRef,
                new AdminUI.Controllers.DDLResult(), includeParent, false);
            // The JSON is parsed into the R1 model and then converted to the DTO, because the
            // controller works in JSON while the service contract returns DTOs.
            var table = JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.TableMetaData>(result.TableDef);

            return MetaDataDefinition.Revisions.R1.DTO.TableMetaData.ToDTO(table);
        }

        /// <summary>
        /// Create a business object.
        /// </summary>
        /// <param name="definition">Definition of the business object.</param>
        /// <returns></returns>
        public bool CreateBusinessObject(string sessionKeyStr, string tenantId, TableMetaData definition, out IEnumerable<string> errors, out IEnumerable<string> warnings)
        {
            var context = CreateContext(sessionKeyStr);
            // The controller takes the definition as JSON, so the DTO is serialized before the
            // call.
            var json = JsonObject.ObjectToJson(definition);
            // DateTime.MinValue is the default value of an unset DateTime. A client that sends no
            // timestamp therefore gets the server's current UTC time, while any other value the
            // client sends is kept as the modification time.
            var lastModified = DateTime.MinValue == definition.LastModified
                ? DateTime.UtcNow
                : definition.LastModified;
            // An empty dictionary fills the controller's mapping argument. Errors and warnings are
            // copied to the out parameters whether or not the creation succeeded.
            var result = AdminUI.Controllers.BusinessObjectCtrl.CreateBusinessObject(context, json, new Dictionary<string, string>(),
                lastModified);
            errors = result.Errors;
            warnings = result.Warnings;
            return result.Ok;
        }

        /// <summary>
        /// Validate a business object.
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        public IEnumerable<AdminUI.Controllers.ValidationResult> ValidateBusinessObject(string sessionKeyStr, string tenantId,
            TableMetaData definition, List<MetaDataDefinition.Revisions.R1.ValidationListDefinition> validationListDefinitions, RuleMetaData rules)
        {
            var context = CreateContext(sessionKeyStr);
            var jsonDefinition = JsonObject.ObjectToJson(definition);
            // A missing list or rule set is sent as an empty string rather than as serialized
            // null, so the controller receives "" for each part the caller left out.
            var jsonValidationListDefinitions = string.Empty;
            if (validationListDefinitions != null)
            {
                jsonValidationListDefinitions = JsonObject.ListToJson(validationListDefinitions);
            }

            var jsonRules = string.Empty;
            if (rules != null)
            {
                jsonRules = JsonObject.ObjectToJson(rules);
            }
            return AdminUI.Controllers.BusinessObjectCtrl.ValidateBusinessObject(context, jsonDefinition, jsonValidationListDefinitions, jsonRules);
        }

        /// <summary>
        /// Save a business object.
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        public bool SaveBusinessObject(string sessionKeyStr, string tenantId, TableMetaData definition, out IEnumerable<string> errors, out IEnumerable<string> warnings)
        {
            // The definition's own LastModified serves as both the saved time and the base time,
            // so a single-object save is the group save with those two values equal.
            return SaveGroupBusinessObject(sessionKeyStr, tenantId, definition, out errors, out warnings, definition.LastModified);
        }

        /// <summary>
        /// Save a business object.
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        public bool SaveGroupBusinessObject(string sessionKeyStr, string tenantId, TableMetaData definition, out IEnumerable<string> errors, out IEnumerable<string> warnings, DateTime baseModified)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // This value is read once and passed unchanged to both the pre-save and the save call,
            // so the two steps see the same pair of times.
            DateTime savedModifiedTime = definition.LastModified;
            string jsonDefinition = JsonObject.ObjectToJson(definition);

            // Saving happens in two phases. The pre-save runs with empty collections and a null
            // final argument, and its errors and warnings are assigned at once, so the out
            // parameters are set even when the save phase never runs.
            var status = AdminUI.Controllers.BusinessObjectCtrl.PreSaveBusinessObject(context, jsonDefinition, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), savedModifiedTime, baseModified, new Dictionary<string, string>(), null);
            errors = status.Errors;
            warnings = status.Warnings;

            // The real save only runs when the pre-save reports Ok. Its errors and warnings then
            // replace, rather than merge with, those from the pre-save, and the method returns the
            // status of the last phase that ran.
            if (status.Ok)
            {
                status = AdminUI.Controllers.BusinessObjectCtrl.SaveBusinessObject(context, jsonDefinition, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), savedModifiedTime, baseModified, null);
                errors = status.Errors;
                warnings = status.Warnings;
            }
            return status.Ok;
        }

        /// <summary>
        /// Save a Validation List
        /// </summary>
        /// <param name="def">the ValidationListDefintion</param>
        /// <returns></returns>
        public string SaveValidationList(string sessionKeyStr, MetaDataDefinition.Revisions.R1.ValidationListDefinition def, out IEnumerable<string> errors)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            var errorList = new List<string>();
            try
            {
                // A record without a RecId gets a new one generated from the application ID. The
                // caller's object is changed in place, so the caller sees the new RecId
                // afterwards.
                if (string.IsNullOrEmpty(def.RecId))
                {
                    def.RecId = ODB.NewGuid(context.ApplicationID());
                }
                // An existing record under this RecId turns the call into an Update; otherwise the
                // definition is inserted. A newly generated RecId normally finds nothing and leads
                // to an Insert.
                var test = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ValidationListDefinition>(def.RecId, context);
                if (test != null)
                {
                    Meta.Writable.Update(def, context);
                }
                else
                {
                    Meta.Writable.Insert(def, context);
                }
            }
            catch (Exception exc)
            {
                // Any exception from the lookup or the write is reduced to its message and is not
                // rethrown. Callers must inspect errors, because the method still returns
                // normally.
                errorList.Add(exc.Message);
            }
            finally
            {
                // Assigning in finally guarantees the out parameter is set on every path,
                // including the exception path.
                errors = errorList;
            }

            // The return value is def.Id, read after the write. The RecId generated above is a
            // separate property that stays on the caller's object.
            return def.Id;

        }


        /// <summary>
        /// Get an object's business rules' metadata.
        /// </summary>
        /// <param name="tableRef">Table reference of the business object.</param>
        /// <returns></returns>
        public RuleMetaData GetBusinessRules(string sessionKeyStr, string tenantId, string tableRef)
        {
            // Rules are looked up in the read-only store using the table reference as the key,
            // then converted to the DTO shape.
            MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData rules = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData>(tableRef, CreateContext(sessionKeyStr));
            return RuleMetaData.ToDTO(rules);
        }

        /// <summary>
        /// Save an object's business rules.
        /// </summary>
        /// <param name="allRulesDTO"></param>
        /// <returns></returns>
        public void SaveBusinessRules(string sessionKeyStr, string tenantId, RuleMetaData allRulesDTO)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // The DTO is converted back to the R1 model and written with Update; this method never
            // calls Insert.
            MetaDataDefinition.Revisions.R1.RuleMetaData rules = MetaDataDefinition.Revisions.R1.DTO.RuleMetaData.FromDTO(allRulesDTO);
            Meta.Writable.Update(rules, context);
        }


        /// <summary>
        /// Get an object's override business rules' metadata.
        /// </summary>
        /// <param name="tableRef">Table reference of the business object.</param>
        /// <param name="formRef">Form reference of the business object.</param>
        /// <returns></returns>
        public RuleOverrideMetaData GetOverrideBusinessRules(string sessionKeyStr, string tenantId, string tableRef, string formRef)
        {
            // Override rules are keyed by the pair of table and form references. The read-only
            // store is passed in explicitly to the static Meta.Get.
            MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData rules = Meta.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData>(Meta.Readonly, tableRef, formRef, CreateContext(sessionKeyStr));
            return RuleOverrideMetaData.ToDTO(rules);
        }

        /// <summary>
        /// Save an object's override business rules.
        /// </summary>
        /// <param name="allOverrideRulesDTO"></param>
        /// <returns></returns>
        public void SaveOverrideBusinessRules(string sessionKeyStr, string tenantId, RuleOverrideMetaData allOverrideRulesDTO)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // This mirrors SaveBusinessRules: the DTO is converted to the R1 override model and
            // written with Update.
            MetaDataDefinition.Revisions.R1.RuleOverrideMetaData rules = MetaDataDefinition.Revisions.R1.DTO.RuleOverrideMetaData.FromDTO(allOverrideRulesDTO);
            Meta.Writable.Update(rules, context);
        }

        /// <summary>
        /// List the grids of the specified business object.
        /// </summary>
        /// <param name="tableRef">Table reference of the business object.</param>
        /// <returns></returns>
        public IEnumerable<string[]> ListGrids(string sessionKeyStr, string tenantId, string tableRef, bool getDetails, string key, bool isMobile)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // getDetails, key and isMobile go to the controller unchanged; their meaning is
            // decided there.
            return SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.GetObjectGrids(tableRef, getDetails, key, isMobile, context);
        }

        /// <summary>
        /// Get the definition of a grid.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="gridName"></param>
        /// <returns></returns>
        public GridMetaData GetGrid(string sessionKeyStr, string tenantId, string gridName)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // The designer controller loads the grid by name, and the R1 result is converted to
            // the DTO.
            return MetaDataDefinition.Revisions.R1.DTO.GridMetaData.ToDTO(SaaS.WebUI.Services.DesignerController.GetGridMetaData(gridName, context));
        }

        /// <summary>
        /// Save a grid.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="gridName"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        [Obsolete]
        public UpdateDefinitionResponse SaveGrid(string sessionKeyStr, string tenantId, string gridName, string action, GridMetaData definition)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // A transaction id is placed in the context before the update, and UpdateGridDef
            // receives that same context, so this call has to come first.
            ChangeLogger.SetTxIdInSessionContext(context);
            string InDefJson = JsonObject.ObjectToJson(definition);
            // The modification time passed is the server's current UTC time, not the LastModified
            // carried in the definition.
            SaaS.WebUI.Services.UpdateDefResponse rtUpdate = SaaS.WebUI.Services.DesignerController.UpdateGridDef(InDefJson, gridName, action, context, DateTime.UtcNow);
            // The controller's lowercase response fields are copied one by one into the PascalCase
            // data contract returned to service clients.
            return new UpdateDefinitionResponse
            {
                Ok = rtUpdate.ok,
                ForeignLastModified = rtUpdate.foreignLastModified,
                LastModifiedDate = rtUpdate.lastmodifieddate,
                Message = rtUpdate.message,
                PrimaryLastModified = rtUpdate.primaryLastModified
            };
        }

        public GridMetaData InsertGridMetaData(string sessionKey, GridMetaData gridMetaData)
        {
            // Like the other id-based operations, this one treats an empty key the same as null
            // and throws ArgumentNullException for both.
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            // The generic Insert is given the DTO type and the R1 type, and it returns the stored
            // record in DTO form.
            return Meta.Writable.Insert<GridMetaData, MetaDataDefinition.Revisions.R1.GridMetaData>(gridMetaData, CreateContext(sessionKey));
        }

        /// <summary>
        /// List the forms of the specified business object.
        /// </summary>
        /// <param name="tableRef">Table reference of the business object.</param>
        /// <returns></returns>
        public IEnumerable<string[]> ListForms(string sessionKeyStr, string tenantId, string tableRef, bool getDetails, string key, bool isMobile)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            return SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.GetObjectForms(tableRef, getDetails, key, isMobile, context);
        }

        /// <summary>
        /// Get the definition of a form.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="formName"></param>
        /// <returns></returns>
        [Obsolete]
        public FormMetaData GetForm(string sessionKeyStr, string tenantId, string formName)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // Only the form metadata inside the designer data's FormDef is used; the rest of the
            // designer data is dropped.
            var metaData = AdminUI.Controllers.AdminUIController.GetFormDesignerData(formName, context).FormDef.FormMeta;
            return FormMetaData.ToDTO(metaData);
        }

        /// <summary>
        /// Save a form.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="formName"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        [Obsolete]
        public UpdateDefinitionResponse SaveForm(string sessionKeyStr, string tenantId, string formName, string action, FormMetaData definition)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            ChangeLogger.SetTxIdInSessionContext(context);
            // UpdateFormDef reads the designer's form definition: the form and the time it was read at
            string inDefJson = JsonObject.ObjectToJson(new AdminUI.Controllers.DesignerFormDef { FormMeta = FormMetaData.FromDTO(definition), LastModified = definition.LastModified });
            SaaS.WebUI.Services.FormChanges formChanges = new SaaS.WebUI.Services.FormChanges();
            // Only formDef is filled in. The other members of FormChanges keep their default
            // values.
            formChanges.formDef = inDefJson;

            // Unlike SaveGrid, no time is passed here; the only timestamp is the LastModified
            // inside the JSON.
            SaaS.WebUI.Services.UpdateDefResponse rtUpdate = SaaS.WebUI.Services.DesignerController.UpdateFormDef(formChanges, formName, action, context);
            return new UpdateDefinitionResponse
            {
                Ok = rtUpdate.ok,
                ForeignLastModified = rtUpdate.foreignLastModified,
                LastModifiedDate = rtUpdate.lastmodifieddate,
                Message = rtUpdate.message,
                PrimaryLastModified = rtUpdate.primaryLastModified
            };
        }

        public FormMetaData GetFormMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id", "search metadata id is required.");
            }

            // The record is read by id from the read-only store and returned in its DTO form.
            return Meta.Readonly.Get<FormMetaData, MetaDataDefinition.Revisions.R1.FormMetaData>(id, CreateContext(sessionKey));
        }

        public FormMetaData InsertFormMetaData(string sessionKey, FormMetaData formMetaData)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Insert<FormMetaData, MetaDataDefinition.Revisions.R1.FormMetaData>(formMetaData, CreateContext(sessionKey));
        }

        public FormMetaData UpdateFormMetaData(string sessionKey, FormMetaData formMetaData)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            // Update takes and returns the DTO; the generic arguments name the R1 type that is
            // actually stored.
            return Meta.Writable.Update<FormMetaData, MetaDataDefinition.Revisions.R1.FormMetaData>(formMetaData, CreateContext(sessionKey));
        }

        public void DeleteFormMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            // Only the session key is checked here. A null or empty id is passed to the store as
            // it is.
            Meta.Writable.Delete<MetaDataDefinition.Revisions.R1.FormMetaData>(id, CreateContext(sessionKey));
        }

        public FormMetaData ConvertFormMetaData(MetaDataDefinition.Revisions.R1.FormMetaData formMetaData)
        {
            // The conversion uses the shared mapper instance and needs no session key and no store
            // access.
            return DTOMetaDataMapper.Instance.Map<MetaDataDefinition.Revisions.R1.FormMetaData, FormMetaData>(formMetaData);
        }

        /// <summary>
        /// List the layouts of the specified business object.
        /// </summary>
        /// <param name="tableRef">Table reference of the business object.</param>
        /// <returns></returns>
        public IEnumerable<BusinessObjectLayout> ListLayouts(string sessionKeyStr, string tenantId, string tableRef)
        {
            var context = CreateContext(sessionKeyStr);
            // The controller loads the layouts for the table, and each one is projected into the
            // flat BusinessObjectLayout contract.
            var layoutResult = SaaS.WebUI.AdminUI.Controllers.BusinessObjectLayoutController.LoadLayouts(tableRef, false, context);
            var layouts = new List<BusinessObjectLayout>();
            foreach (var element in layoutResult)
            {
                // Six fields are copied. The source names its timestamp lastModDateTime in lower
                // camel case.
                layouts.Add(new BusinessObjectLayout()
                {
                    Name = element.Name,
                    TableRef = element.TableRef,
                    DefaultViewName = element.DefaultViewName,
                    ModifiedBy = element.ModifiedBy,
                    LastModDateTime = element.lastModDateTime,
                    IsFrsOwned = element.IsFrsOwned
                });
            }
            return layouts;
        }

        /// <summary>
        /// Get the definition of a layout.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="layoutName"></param>
        /// <returns></returns>
        [Obsolete]
        public LayoutMetaData GetLayout(string sessionKeyStr, string tenantId, string tableRef, string layoutName)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            // LoadLayoutDef returns the layout as JSON. It is parsed into the R1 model and
            // converted to the DTO, and the final true flag is forwarded unchanged.
            return LayoutMetaData.ToDTO(JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.LayoutMetaData>(SaaS.WebUI.AdminUI.Controllers.BusinessObjectLayoutController.LoadLayoutDef(layoutName, tableRef, context, true)));
        }

        /// <summary>
        /// Save a layout.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="layoutName"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        [Obsolete]
        public void SaveLayout(string sessionKeyStr, string tenantId, string tableRef, string originalName, string layoutName, LayoutMetaData definition)
        {
            SaaS.WebUI.SessionContext context = CreateContext(sessionKeyStr);
            string inDefJson = JsonObject.ObjectToJson(definition);
            // Both the original and the new layout name are passed to the controller together with
            // the serialized definition.
            AdminUI.Controllers.BusinessObjectLayoutController.SaveLayout(originalName, layoutName, tableRef, inDefJson, context);
        }

        public LayoutMetaData GetLayoutMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id", "search metadata id is required.");
            }

            return Meta.Readonly.Get<LayoutMetaData, MetaDataDefinition.Revisions.R1.LayoutMetaData>(id, CreateContext(sessionKey));
        }

        public LayoutMetaData InsertLayoutMetaData(string sessionKey, LayoutMetaData layoutMetaData)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Insert<LayoutMetaData, MetaDataDefinition.Revisions.R1.LayoutMetaData>(layoutMetaData, CreateContext(sessionKey));
        }

        public LayoutMetaData UpdateLayoutMetaData(string sessionKey, LayoutMetaData layoutMetaData)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Update<LayoutMetaData, MetaDataDefinition.Revisions.R1.LayoutMetaData>(layoutMetaData, CreateContext(sessionKey));
        }

        public void DeleteLayoutMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            Meta.Writable.Delete<MetaDataDefinition.Revisions.R1.LayoutMetaData>(id, CreateContext(sessionKey));
        }

        public LayoutMetaData ConvertLayoutMetaData(MetaDataDefinition.Revisions.R1.LayoutMetaData layoutMetaData)
        {
            return DTOMetaDataMapper.Instance.Map<MetaDataDefinition.Revisions.R1.LayoutMetaData, LayoutMetaData>(layoutMetaData);
        }

        /// <summary>
        /// list out validation lists
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="tableRef"></param>
        /// <param name="layoutName"></param>
        /// <returns>list of validation lists in the form of string[] (first one = recId)</returns>
        public IEnumerable<string[]> ListValidationLists(string sessionKeyStr, string tenantId, string tableRef, string originalName, string layoutName, LayoutMetaData definition)
        {
            // CreateContext is called only to register the context in the request items; its
            // return value is discarded, and the query below reads the SessionContext member
            // instead.
            CreateContext(sessionKeyStr);
            // Lists are sorted by Name, and each row is a pair of RecId followed by Name. ToList
            // runs the query before the method returns.
            return Meta.Readonly.GetAllBrief<IValidationListDefinitionBrief>(SessionContext).OrderBy(l => l.Name)
                                .Select(l => new[] { l.RecId, l.Name }).ToList();
        }

        /// <summary>
        /// get all validatons lists directly and indirectly used by the table
        /// </summary>
        /// <param name="tableRef"></param>
        public IEnumerable<MetaDataDefinition.Revisions.R1.ValidationListDefinition> GetValidationListDefinitions(string sessionKeyStr, string tableRef)
        {
            // GetContext is called directly here, so unlike most operations this one does not
            // store the context in the request items.
            var sessionContext = GetContext(sessionKeyStr);
            var vldList = new List<MetaDataDefinition.Revisions.R1.ValidationListDefinition>();
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            // A missing table, a null ValidatedFields or an empty one all produce an empty list
            // rather than null.
            if (table == null || table.ValidatedFields == null || !table.ValidatedFields.Any())
            {
                return vldList;
            }
            // ValidatedFields is a keyed collection. Entries whose value has no ValidatorRef are
            // dropped before any lookup.
            var validatedFields = table.ValidatedFields.Where(item => !string.IsNullOrEmpty(item.Value.ValidatorRef));
            // One lookup runs per remaining field, with no de-duplication, so a list referenced by
            // two fields appears twice. The as cast yields null when the stored object is not the
            // concrete R1 class.
            vldList.AddRange(validatedFields.Select(valiatedField => Meta.Readonly.Get<IValidationListDefinition>(valiatedField.Value.ValidatorRef, sessionContext) as MetaDataDefinition.Revisions.R1.ValidationListDefinition));
            // Nulls from failed lookups or failed casts are removed. For example, three validated
            // fields, one with no ValidatorRef and one whose list is missing, give one result.
            vldList = vldList.Where(x => x != null).ToList();
            return vldList;
        }


        [Obsolete]
        public void GetValidationList(string sessionKeyStr, string tenantId, string Name)
        {
            CreateContext(sessionKeyStr);
        }

        public ValidationListDefinition GetValidationListMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id", "search metadata id is required.");
            }

            // The id is checked before the read, and the result is the DTO form of the R1
            // validation list.
            return Meta.Readonly.Get<ValidationListDefinition, MetaDataDefinition.Revisions.R1.ValidationListDefinition>(id, CreateContext(sessionKey));
        }

        public ValidationListDefinition InsertValidationListMetaData(string sessionKey, ValidationListDefinition validationListMetaData)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Insert<ValidationListDefinition, MetaDataDefinition.Revisions.R1.ValidationListDefinition>(validationListMetaData, CreateContext(sessionKey));
        }

        public ValidationListDefinition UpdateValidationListMetaData(string sessionKey, ValidationListDefinition validationListMetaData)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Update<ValidationListDefinition, MetaDataDefinition.Revisions.R1.ValidationListDefinition>(validationListMetaData, CreateContext(sessionKey));
        }

        public void DeleteValidationListMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            Meta.Writable.Delete<MetaDataDefinition.Revisions.R1.ValidationListDefinition>(id, CreateContext(sessionKey));
        }

        public ValidationListDefinition ConvertValidationListMetaData(MetaDataDefinition.Revisions.R1.ValidationListDefinition validationListMetaData)
        {
            return DTOMetaDataMapper.Instance.Map<MetaDataDefinition.Revisions.R1.ValidationListDefinition, ValidationListDefinition>(validationListMetaData);
        }

        /// <summary>
        /// get quick action
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns>quick action</returns>
        public QuickActionMetaData GetQuickAction(string sessionKeyStr, string tenantId, string actionId)
        {
            var context = CreateContext(sessionKeyStr);
            // Despite its name, id holds the action definition looked up by actionId.
            var id = SaaS.WebUI.QuickActions.QuickActionsController.GetActionDefinition(actionId, context);
            return MetaDataDefinition.Revisions.R1.DTO.QuickActionMetaData.ToDTO(id);
        }

        /// <summary>
        /// get quick action
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns>quick action</returns>
        public QuickActionMetaData GetQuickActionByName(string sessionKeyStr, string tenantId, string actionName, string tableRef)
        {
            var context = CreateContext(sessionKeyStr);
            // This overload finds the action by name within the given table rather than by its id.
            return QuickActionMetaData.ToDTO(
                SaaS.WebUI.QuickActions.QuickActionsController.GetActionDefinition(actionName, tableRef, context));
        }

        /// <summary>
        /// Create/Update quick action
        /// </summary>
        /// <param name="actionMeta"></param>
        /// <returns></returns>
        public string CreateQuickAction(string sessionKeyStr, string tenantId, QuickActionMetaData actionMeta)
        {
            var context = CreateContext(sessionKeyStr);
            MetaDataDefinition.Revisions.R1.QuickActionMetaData metaData = MetaDataDefinition.Revisions.R1.DTO.QuickActionMetaData.FromDTO(actionMeta);
            // The DTO is converted to the R1 model and passed on with a null second argument. The
            // controller's string result is returned as it is.
            return SaaS.WebUI.QuickActions.QuickActionsController.CreateQuickAction(metaData, null, context);
        }


        public SearchMetaData GetSearchMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id", "search metadata id is required.");
            }

            // The read is identical to the form and layout reads, keyed by id, but uses the search
            // metadata types.
            return Meta.Readonly.Get<SearchMetaData, MetaDataDefinition.Revisions.R1.SearchMetaData>(id, CreateContext(sessionKey));
        }

        public SearchMetaData InsertSearchMetaData(string sessionKey, SearchMetaData searchMetadata)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Insert<SearchMetaData, MetaDataDefinition.Revisions.R1.SearchMetaData>(searchMetadata, CreateContext(sessionKey));
        }

        public SearchMetaData UpdateSearchMetaData(string sessionKey, SearchMetaData searchMetadata)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            return Meta.Writable.Update<SearchMetaData, MetaDataDefinition.Revisions.R1.SearchMetaData>(searchMetadata, CreateContext(sessionKey));
        }

        public void DeleteSearchMetaData(string sessionKey, string id)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            Meta.Writable.Delete<MetaDataDefinition.Revisions.R1.SearchMetaData>(id, CreateContext(sessionKey));
        }

        public SearchMetaData ConvertSearchMetaData(MetaDataDefinition.Revisions.R1.SearchMetaData searchMetadata)
        {
            return DTOMetaDataMapper.Instance.Map<MetaDataDefinition.Revisions.R1.SearchMetaData, SearchMetaData>(searchMetadata);
        }

        public void AutoGenerateUI(string sessionKey, string tableRef, string layoutName, bool overrideExisting)
        {
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new ArgumentNullException("sessionKey", "Session key is required.");
            }

            var context = CreateContext(sessionKey);
            // The table, layout name and override flag go to the generation controller unchanged.
            AdminUI.Controllers.AutoGenerationController.AutoGenerateUI(tableRef, layoutName, overrideExisting, context);
        }

        /// <summary>
        /// Builds the session context for the key and makes it the current request's context. Most
        /// operations call this first, so code they reach during the same request can find the
        /// context in HttpContext items.
        /// </summary>
        private SaaS.WebUI.SessionContext CreateContext(string sessionKeyStr)
        {
            SaaS.WebUI.SessionContext context = GetContext(sessionKeyStr);
            // Each call writes under the same key, so a later call in the same request replaces
            // the earlier context.
            HttpContext.Current.Items[ContextConst.SessionContext] = context;
            return context;
        }

        /// <summary>
        /// Carries the list entries returned by ListLayouts. LastModDateTime and IsFrsOwned are
        /// nullable, so missing values serialize as null instead of default values.
        /// </summary>
        [DataContract]
        public class BusinessObjectLayout
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string TableRef { get; set; }

            [DataMember]
            public string DefaultViewName { get; set; }

            [DataMember]
            public string ModifiedBy { get; set; }

            [DataMember]
            public DateTime? LastModDateTime { get; set; }

            [DataMember]
            public bool? IsFrsOwned { get; set; }
        }

        /// <summary>
        /// Returned by SaveGrid and SaveForm. The three DateTime members are not nullable, so any
        /// time the controller leaves unset is sent as DateTime.MinValue.
        /// </summary>
        [DataContract]
        public class UpdateDefinitionResponse
        {
            [DataMember]
            public bool Ok { get; set; }

            [DataMember]
            public string Message { get; set; }

            [DataMember]
            public DateTime LastModifiedDate { get; set; }

            [DataMember]
            public DateTime PrimaryLastModified { get; set; }

            [DataMember]
            public DateTime ForeignLastModified { get; set; }
        }
    }
}
