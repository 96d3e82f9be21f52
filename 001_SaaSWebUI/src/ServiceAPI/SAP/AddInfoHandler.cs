/*
 * Handles SAP requests against incidents and employees. AddInfoHandler looks up the incident by
 * its SAP GUID, collects header changes, text statements and extension edits into one
 * SAPUpdatePackage, then applies that package to a single object transaction. The transaction is
 * executed and then committed only if neither the apply step nor the execute step reports errors.
 * EmployeeHandler finds the employee matching an SAP person and either inserts a new one or
 * updates its changed fields, each in its own transaction. Both derive from SAPHandler, which
 * holds the integration service and the extension and reads the session context from the service
 * on each use.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.SAPShared;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class AddInfoHandler : SAPHandler
    {
        public AddInfoHandler(SAPIntegrationService sapIntegrationService, ISAPIntegrationServiceExtension wsExtension) :
            base(sapIntegrationService, wsExtension) { }

        /// <summary>
        /// Returns a response with empty error and person-map arrays on success. Any
        /// SAPInternalException raised along the way is turned into a response carrying its ICT
        /// errors instead of a thrown fault.
        /// </summary>
        public AddInfoResponse1 AddInfo(AddInfoRequest request)
        {
            // Only SAPInternalException is caught here, so other exception types leave the method
            // as they are.
            try
            {
                string sapIncidentGuid = request.GetIctHead().IncidentGuid;
                IDictionary<string, object> incidentData;
                // An unknown GUID stops the request before any connection or transaction is
                // opened.
                if (!_sapIntegrationService.TryGetIncidentInfo(sapIncidentGuid, out incidentData))
                {
                    throw new SAPInternalException(S._S("Incident matching SAPIncidentGuid: {0} not found", sapIncidentGuid));
                }
                // The "as string" cast yields null when the stored value is not a string.
                var incidentRecId = incidentData["RecId"] as string;

                // Both the connection and the transaction take the same session context, because
                // the SessionContext property returns
                // _sapIntegrationService.CurrentSessionContext.
                using (var connection = new Connection(_sapIntegrationService.CurrentSessionContext))
                using (var objectTransaction = new ObjectTransaction(this.SessionContext, connection, null))
                {
                    // The package only collects changes, and nothing reaches the transaction until
                    // ApplyContent runs.
                    var updatePackage = new SAPUpdatePackage();

                    ProcessSapHeaderChanges(request.AddInfo.IctHead, updatePackage, incidentData);

                    SAPAddTextHelper.ProcessSapAddText(this.SessionContext, request.AddInfo.IctStatements, updatePackage, incidentRecId);

                    // The extension runs after the header and text changes are in the package, so
                    // it sees them and can add items before anything is saved.
                    _wsExtension.AddInfoBeforeSaveProcessing(request, updatePackage);

                    SaveResponseErrors errors;
                    // ApplyContent reports problems through errors rather than throwing, so they
                    // are checked right after it runs.
                    updatePackage.ApplyContent(objectTransaction, out errors);

                    if (errors.HasErrors())
                        throw new SAPInternalException(errors.GetMessageText());

                    IExecuteAction executeAction = new ExecuteAction();
                    SaveAndActionResponse saveAndActionResponse = new SaveAndActionResponse();
                    // Execute fills saveAndActionResponse.errors, and that collection is checked
                    // before the commit.
                    objectTransaction.Execute(saveAndActionResponse.errors, executeAction, saveAndActionResponse);
                    if (saveAndActionResponse.errors.HasErrors())
                        throw new SAPInternalException(saveAndActionResponse.errors.GetMessageText());

                    // Commit is reached only when both error checks pass. Any throw before this
                    // point leaves the using blocks without a commit.
                    objectTransaction.Commit();
                }

                // Empty arrays are returned rather than null for both Errors and PersonMaps.
                return new AddInfoResponse1 { AddInfoResponse = new AddInfoResponse { Errors = new IctError[0], PersonMaps=new IctPersonMap[0] } };
            }
            catch (SAPInternalException ex)
            {
                return new AddInfoResponse1 { AddInfoResponse = new AddInfoResponse { Errors = ex.GetIctErrors() , PersonMaps = new IctPersonMap[0] } };
            }
        }

        /// <summary>
        /// Builds at most one update item for the incident, plus one journal entry per changed
        /// field. A field counts as changed only when the SAP value is non-empty and differs from
        /// the stored value ignoring case. For example, a stored "Printer down" against an incoming
        /// "PRINTER DOWN" gives no change, no journal and no update item.
        /// </summary>
        private void ProcessSapHeaderChanges(IctIncidentHead head, SAPUpdatePackage updatePackage, IDictionary<string, object> incidentInfo)
        {
            // With no header in the request, the package is left as it is.
            if(head == null)
                return;

            var data = new Dictionary<string, object>();
            var incidentRecId = incidentInfo["RecId"] as string;

            // A missing or non-string stored subject compares as an empty string, so any non-empty
            // incoming subject counts as a change.
            var oldShortDescription = (incidentInfo["Subject"] as string) ?? string.Empty;
            if (!String.IsNullOrEmpty(head.ShortDescription) && !oldShortDescription.Equals(head.ShortDescription, StringComparison.InvariantCultureIgnoreCase))
            {
                data.Add("Subject", head.ShortDescription);
                JournalHelper.CreateJournal(this.SessionContext, S._S("Short Description (Changed from SAP)"), head.ShortDescription, updatePackage, incidentRecId);
            }

            // The priority uses the same rule as the subject, and its journal text records the
            // value as "sapPriority=<value>".
            var oldPriority = (incidentInfo["sapPriority"] as string) ?? String.Empty;
            if (!String.IsNullOrEmpty(head.Priority) && !oldPriority.Equals(head.Priority, StringComparison.InvariantCultureIgnoreCase))
            {
                data.Add("sapPriority", head.Priority);
                JournalHelper.CreateJournal(this.SessionContext, 
                    S._S("Priority (Changed from SAP)"), String.Format("sapPriority={0}", head.Priority), updatePackage, incidentRecId);
            }


            // Only fields that changed are written, and nothing is added when none did.
            if (data.Count > 0)
            {
                SaveResponseErrors errors = new SaveResponseErrors();
                // The item is applied later as an AddUpdate on "Incident#" with the incident's
                // RecId.
                updatePackage.AddUpdateItem(new SAPUpdateItem
                {
                    Op = SAPOp.Update,
                    Id = incidentInfo["RecId"] as string,
                    TableRef = "Incident#",
                    Values = data,
                });
            }
        }
    }
}

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public partial class EmployeeHandler : SAPHandler
    {
        public EmployeeHandler(SAPIntegrationService sapIntegrationService, ISAPIntegrationServiceExtension wsExtension) :
            base(sapIntegrationService, wsExtension) { }

        /// <summary>
        /// Returns the RecId of the matching employee, either existing or newly created. A null
        /// person is rejected with an SAPInternalException.
        /// </summary>
        public string ProcessEmployee(IctIncidentPerson person)
        {
            if(person == null)
                throw new SAPInternalException(DataLayer.S._S("Missing person information"));
            
            // Look up the employee; create it when not found, otherwise update it when needed.
            string employeeRecId = string.Empty;
            Dictionary<string, object> existingEmployeeData;          
            // A found employee's RecId is taken from the data returned by the lookup. Otherwise a
            // new employee is inserted and its generated RecId is used.
            if (!FindHeatEmployee(person, out existingEmployeeData))
            {
                employeeRecId = CreateEmployee(person);
            }
            else
            {
                employeeRecId = existingEmployeeData["RecId"] as string;
                UpdateEmployeeIfNeeded(person, existingEmployeeData);
            }

            return employeeRecId;
        }

        private void UpdateEmployeeIfNeeded(IctIncidentPerson person, Dictionary<string, object> employee)
        {
            var updatedata = new Dictionary<string, object>();
            if(!String.IsNullOrEmpty(person.PersonId) && !person.PersonId.Equals((string)employee["sapBusinessPartnerId"], StringComparison.InvariantCultureIgnoreCase))
                updatedata.Add("sapBusinessPartnerId", person.PersonId);

            if (!String.IsNullOrEmpty(person.Email) && !person.Email.Equals((string) employee["PrimaryEmail"]))
                updatedata.Add("PrimaryEmail", person.Email);
            
            if (!String.IsNullOrEmpty(person.PersonIdExt) && !person.PersonIdExt.Equals((string)employee["sapPersonIdExt"]))
                updatedata.Add("sapPersonIdExt", person.PersonIdExt);

            // No transaction is opened when nothing differs.
            if (updatedata.Count > 0)
            {
                using (var connection = new Connection(_sapIntegrationService.CurrentSessionContext))
                using (var objectTransaction = new ObjectTransaction(this.SessionContext, connection))
                {
                    SaveResponseErrors errors = new SaveResponseErrors();
                    objectTransaction.AddUpdate("Profile#Employee", employee["RecId"] as string, updatedata, errors);
                    
                    IExecuteAction executeAction = new ExecuteAction();
                    var saveAndActionResponse = new SaveAndActionResponse();
                    objectTransaction.Execute(saveAndActionResponse.errors, executeAction, saveAndActionResponse);

                    if (saveAndActionResponse.errors.HasErrors())
                        throw new SAPInternalException(saveAndActionResponse.errors.GetMessageText());

                    // The commit happens only after Execute reports no errors, and a failure is
                    // thrown as SAPInternalException.
                    objectTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts the employee under the temporary key "NewEmployee". After Execute, it reads the
        /// RecId that the transaction assigned to that key, before committing. The e-mail is used
        /// both as LoginID and as PrimaryEmail, and the team comes from the SAP configuration's
        /// default.
        /// </summary>
        private string CreateEmployee(IctIncidentPerson person)
        {
            using (var connection = new Connection(_sapIntegrationService.CurrentSessionContext))
            using (var objectTransaction = new ObjectTransaction(this.SessionContext, connection))
            {
                var recId = "NewEmployee";
                SaveResponseErrors errors = new SaveResponseErrors();
                var saveAndActionResponse = new SaveAndActionResponse();

                var data = new Dictionary<string, object>();
                data.Add("FirstName", person.FirstName);
                data.Add("LastName", person.LastName);
                data.Add("LoginID", person.Email);
                data.Add("Team", _sapIntegrationService.SapConfiguration.DefaultEmployeeTeam);
                data.Add("PrimaryEmail", person.Email);                
                data.Add("sapBusinessPartnerId", person.PersonId);
                data.Add("sapPersonIdExt", person.PersonIdExt);
                
                objectTransaction.AddInsert(true, "Profile#Employee", recId, data, errors);
                
                IExecuteAction executeAction = new ExecuteAction();
                objectTransaction.Execute(saveAndActionResponse.errors, executeAction, saveAndActionResponse);

                if (saveAndActionResponse.errors.HasErrors())
                    throw new SAPInternalException(saveAndActionResponse.errors.GetMessageText());

                // The generated RecId is read from the transaction through the same temporary key
                // that was used in AddInsert.
                var newEmployeeRecId = objectTransaction.GetCurrentValue(recId, "RecId") as string;
                objectTransaction.Commit();

                return newEmployeeRecId;
            }
        }
    }
}

namespace SaaS.WebUI.ServiceAPI.SAP
{
    /// <summary>
    /// Base for the SAP handlers, holding the integration service and the extension supplied by the
    /// constructor.
    /// </summary>
    public abstract class SAPHandler
    {
        protected SAPIntegrationService _sapIntegrationService;
        protected ISAPIntegrationServiceExtension _wsExtension;

        /// <summary>
        /// Read from the service on every access, so the handler always uses the service's current
        /// session context.
        /// </summary>
        protected SessionContext SessionContext
        {
            get { return _sapIntegrationService.CurrentSessionContext; }
        }

        public SAPHandler(SAPIntegrationService sapIntegrationService, ISAPIntegrationServiceExtension wsExtension)
        {
            _sapIntegrationService = sapIntegrationService;
            _wsExtension = wsExtension;          
        }


    }
}
