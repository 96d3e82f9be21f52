/*
 * Creates an incident for an incoming SAP request in a single object transaction and returns the
 * incident number the save produces. SaveIncident first resolves the requesting employee. It then
 * builds an SAPUpdatePackage holding the incident insert and any text items, lets the subclass
 * hook change that package, applies it, and optionally runs a quick action template on the new
 * record. Finally it executes and commits the transaction. Subclasses provide only the template id
 * and the extension hook. Any failure along the way is raised as SAPInternalException before
 * Commit is reached.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.SAPShared;
using DataLayer;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public abstract class IncidentHandlerBase : SAPHandler
    {
        protected IncidentHandlerBase(SAPIntegrationService sapIntegrationService, ISAPIntegrationServiceExtension wsExtension) : base(sapIntegrationService, wsExtension)
        {
        }

        /// <summary>
        /// A null or empty id makes ApplyIncidentTemplate skip the template step. Any other value
        /// must resolve to quick action metadata, or the save fails.
        /// </summary>
        protected abstract string GetTemplateId();
        
        /// <summary>
        /// Called after the incident insert and the text items are queued but before ApplyContent,
        /// so items an override adds or changes are saved in the same transaction.
        /// </summary>
        protected abstract void CallExtensionBeforeSaveProcessing(SAPUpdatePackage updatePackage);
        
        protected decimal SaveIncident(WebServiceInsertIncidentRequestBase request)
        {

            // The employee is resolved before the connection is opened. An empty record id stops
            // the call with the requestor's PersonId in the message, before any incident work
            // starts.
            EmployeeHandler processEmployeeHandler = new EmployeeHandler(_sapIntegrationService, _wsExtension);
            string employeeRecId = processEmployeeHandler.ProcessEmployee(request.GetRequestorEmployee());
            if (string.IsNullOrEmpty(employeeRecId))
            {
                throw new SAPInternalException(S._S("Unable to find or create employee. PersonId {0}", request.GetRequestorEmployee().PersonId));
            }

            decimal incidentNumber;

            using (var conn = new Connection(this._sapIntegrationService.CurrentSessionContext))
            using (var transaction = new ObjectTransaction(this.SessionContext, conn))
            {
                // This temporary key is the insert item's Id, the parent for journal links and
                // field updates, the template's target and the key the IncidentNumber is read
                // from. All of these must use the same string.
                var newIncidentId = "NewIncident";
                var errors = new SaveResponseErrors();
                var response = new SaveAndActionResponse();
                var statements = request.GetStatements();
                var shortDescription = request.GetIctHead().ShortDescription;
                // Subject always gets ShortDescription, while Symptom prefers a non-empty SU99
                // statement text. For example, ShortDescription "Printer down" plus SU99 text
                // "Paper jam" gives Subject "Printer down" and Symptom "Paper jam".
                if (statements != null && statements.Any())
                {
                    var sapText = statements.GetStatementText("SU99");
                    shortDescription = string.IsNullOrEmpty(sapText) ? request.GetIctHead().ShortDescription : sapText;
                }

                var updatePackage = new SAPUpdatePackage();
                var values = new Dictionary<string, object>
                {
                    { "ProfileLink_RecID", employeeRecId },
                    { "Subject", request.GetIctHead().ShortDescription },
                    { "Symptom", shortDescription },
                    { "sapIncidentGUID", request.GetIctHead().IncidentGuid },
                    { "sapIncidentId", request.GetSAPIncidentId() },
                    { "sapPriority", request.GetIctHead().Priority }
                };

                // add a new incident
                updatePackage.AddUpdateItem(new SAPUpdateItem
                {
                    Op = SAPOp.Insert,
                    Id = newIncidentId,
                    TableRef = "Incident#",
                    Values = values
                });
                // add the entry text and journal records to newly created incident
                SAPAddTextHelper.ProcessSapAddText(SessionContext, statements, updatePackage, newIncidentId);

                //call extension before save processing
                CallExtensionBeforeSaveProcessing(updatePackage);
                
                // The package is applied before the template so the template acts on an incident
                // that already exists in the transaction under the temporary key.
                updatePackage.ApplyContent(transaction, out errors);

                if (errors.HasErrors())
                {
                    throw new SAPInternalException(errors.GetMessageText());
                }

                // apply the quick action template to the object
                ApplyIncidentTemplate(transaction, newIncidentId);

                // Execute runs the queued work; errors it reports are rethrown, so Commit is
                // skipped.
                transaction.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);
                if (response.errors.HasErrors())
                {
                    throw new SAPInternalException(response.errors.GetMessageText());
                }

                // The number is read only after Execute, from the transaction's current value for
                // the temporary key. A null value converts to 0.
                incidentNumber = System.Convert.ToDecimal(transaction.GetCurrentValue(newIncidentId, "IncidentNumber"));
                    
                // Reached only when no exception was thrown. Otherwise the using blocks dispose
                // the transaction and connection without Commit.
                transaction.Commit();
            }

            return incidentNumber;
        }

        /// <summary>
        /// Looks up the configured quick action and executes it against the new incident inside the
        /// caller's transaction. A missing definition or any execution error becomes an
        /// SAPInternalException.
        /// </summary>
        private void ApplyIncidentTemplate(ObjectTransaction transaction, string newIncidentId)
        {
            var templateId = GetTemplateId();
            if (!string.IsNullOrEmpty(templateId))
            {
                var dto = Meta.Readonly.Get<IQuickActionMetaData>(templateId, this.SessionContext);
                if (dto == null)
                {
                    throw new SAPInternalException(DataLayer.S._S("Template: {0} not found", templateId));
                }
                
                // The read-only metadata is cloned to a writable copy before a runtime action
                // instance is built from it.
                var sysAction = SystemActionDef.GetRuntimeInstance(dto.CloneToWritable());
                sysAction.Prepare(transaction, newIncidentId, new FormActionParams());
                // ObjectOpKey is set to the temporary key so the action targets the incident
                // queued in this transaction.
                sysAction.ObjectOpKey = newIncidentId;
                var response = SaveBatch.ExecuteSingleQuickAction(transaction, new global::DataLayer.ExecuteAction(), sysAction, newIncidentId);
                if (response.errors.HasErrors())
                {
                    throw new SAPInternalException(response.errors.GetMessageText());
                }
            }
        }
    }
}
