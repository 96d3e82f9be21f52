/*
 * Creates an LDAP sync workflow type and then fills it with a definition built from an embedded
 * XML template. AddWorkflow picks a name that does not clash with existing revisions and returns
 * the new type's record id. Callers pass that id as workflowId to AddWorkflowDefinition, together
 * with a schedule id and the LDAP configuration name. Each method opens its own database
 * connection from the given session.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web; 
using System.Xml;
using System.Xml.Serialization;
using SaaS.Shared.DirectoryServices;
using SaaS.Shared.SystemExtensions;
using SaaS.WebUI.AdminUI.handlers;
using SaaS.WebUI.Services;
using DataLayer;

namespace SaaS.WebUI.LDAP
{
    public class LDAPController
    {
        public static string AddWorkflow(
            string workflowName,
            DataLayer.ISessionContext sessionContext)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                var revision = WorkflowController.getWorkflowNameRevision(workflowName, sessionContext, connection);
                // Example: if "Users" already has revision 2, the new workflow is named "Users
                // (3)"; with revision 0 the name stays unchanged.
                if (revision > 0)
                {
                    workflowName = String.Format("{0} ({1})", workflowName, revision + 1);
                }

                return WorkflowController.createWorkflowType(workflowName, workflowName, "LDAP Sync", "ScheduleEntry", false, sessionContext, connection, "").strTypeRecId;
            }
        }

        public static void AddWorkflowDefinition(
            string workflowId,
            string scheduleId,
            string ldapname,
            DataLayer.ISessionContext sessionContext)
        {
            using (var manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SaaS.WebUI.src.LDAP.LDAPWorkflowTemplate.xml"))
            {
                if (manifestResourceStream == null)
                {
                    throw new Exception("LDAP Sync workflow template resource was not found.");
                }
                using (StreamReader sr = new StreamReader(manifestResourceStream))
                {
                    // The LDAP name is XML-escaped before it replaces its placeholder in the
                    // template; the schedule id is inserted as given.
                    var workflowAsString = sr.ReadToEnd().Replace("{ldapname}", System.Security.SecurityElement.Escape(ldapname)).Replace("{scheduleId}", scheduleId);
                    XmlSerializer serializer = new XmlSerializer(typeof(WorkflowVersionInformation));
                    using (StringReader strReader = new StringReader(workflowAsString))
                    using (XmlTextReader xmlReader = new XmlTextReader(strReader))
                    {
                        // DTD processing is prohibited, so a template that carries a DOCTYPE fails
                        // to deserialize instead of being expanded.
                        xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                        WorkflowVersionInformation info = (WorkflowVersionInformation)serializer.Deserialize(xmlReader);
                        using (Connection connection = new Connection(sessionContext))
                        {
                            // The imported version's id is used to read the definition back, and
                            // its last-modified time is then passed to the version update.
                            var strNewVersionRecId = WorkflowController.importWorkflow(info, workflowId, sessionContext, connection, "");
                            var updatedWorkflow = WorkflowController.getWorkflowDefinition(strNewVersionRecId, workflowId, sessionContext, connection);
                            WorkflowController.updateWorkflowVersion(strNewVersionRecId, workflowId, true, true, updatedWorkflow.lastModifiedDateTime, sessionContext, connection);
                        }
                    }
                }
            }
        }
    }
}
