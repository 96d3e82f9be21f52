/*
 * Reads workflow definitions from the data layer and turns each one into a Workflow XElement for
 * the metadata services. Every read method builds its queries through Helper and passes each
 * matching record to CreateWorkflowElement, which copies the type columns and the definition
 * columns into child elements. When InMemoryValidator is set, definitions and types are queried
 * separately and then paired. In that mode Get also wraps its work in a DdlController tracking
 * session, and the session state is carried between calls in ValidatorSqlSchemaState. GetAll and
 * Get return absence and failure as Option values, while the other read methods return null or let
 * exceptions escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using SaaS.Shared.Extensions;
using SaaS.Shared;
using SaaS.StandardizedMetadata;
using Exceptional = SaaS.Shared.Exceptional<System.Xml.Linq.XElement>;
using Nothing = SaaS.Shared.Nothing<System.Xml.Linq.XElement>;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    public class WorkflowMetadataAccess : IMetadataAccess
    {
        public ISessionContext SessionContext { get; private set; }
        /// <summary>
        /// Switches every read between the joined workflow query and the separate definition and
        /// type queries used with the in-memory validator.
        /// </summary>
        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Opaque tracking state that is passed into DdlController.BeginTracking and replaced by
        /// the value EndTracking returns, so successive Get calls continue from the previous state.
        /// </summary>
        public object ValidatorSqlSchemaState { get; set; }

        public WorkflowMetadataAccess(ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
        }

        /// <summary>
        /// Returns one Option for each workflow definition whose type is not a request offering
        /// workflow type. Any exception stops the scan, keeps the entries already built and appends
        /// an Exceptional as the last entry.
        /// </summary>
        public IEnumerable<Option<XElement>> GetAll()
        {
            var resources = new List<Option<XElement>>();
            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    // The set ignores letter case, so type ids that differ only in case, such as
                    // "AB12" and "ab12", are excluded together.
                    var requestOfferingWorkflowTypeIds = new HashSet<String>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var defTypeRecId in Helper.GetRequestOfferingWorkflowTypeIds((IConnection)connection))
                    {
                        if (!requestOfferingWorkflowTypeIds.Contains(defTypeRecId))
                        {
                            requestOfferingWorkflowTypeIds.Add(defTypeRecId);
                        }
                    }
                    if (!InMemoryValidator)
                    {
                        // Each record here carries both the def.* and type.* columns, so the same
                        // record is passed as both arguments of CreateWorkflowElement.
                        foreach (var rec in Helper.CreateWorkflowQuery((IConnection)connection))
                        {
                            var typeRecId = rec.tf["type.RecId"].GetString();
                            if (!requestOfferingWorkflowTypeIds.Contains(typeRecId))
                            {
                                // Get Definition
                                var workflow = CreateWorkflowElement(rec, rec);
                                resources.Add(workflow.ToOption());
                            }
                        }
                    }
                    else
                    {
                        // In validator mode the types are listed first, and each kept type's
                        // definitions are queried by its RecId, so every definition record is
                        // paired with its own type record.
                        foreach (var recType in Helper.CreateWorkflowTypeQuery((IConnection)connection))
                        {
                            var typeRecId = recType.tf["type.RecId"].GetString();
                            if (!requestOfferingWorkflowTypeIds.Contains(typeRecId))
                            {
                                // Get Definitions
                                foreach (var recDef in Helper.CreateWorkflowDefinitionQuery((IConnection)connection, typeRecId))
                                {
                                    // Create Wf element w/record in InMemory DB
                                    var workflow = CreateWorkflowElement(recDef, recType);
                                    resources.Add(workflow.ToOption());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Option<XElement> er = new Exceptional(ex);
                resources.Add(er);
            }
            return resources;
        }

        /// <summary>
        /// Looks up one definition by its RecId. An empty id gives Nothing without opening a
        /// connection, a query with no rows gives Nothing, and an exception gives Exceptional.
        /// </summary>
        public Option<XElement> Get(MetadataType metadataType, string id)
        {
            if (string.IsNullOrEmpty(id))
                return new Nothing();

            using (var connection = new Connection(SessionContext))
            {
                try
                {
                   if (InMemoryValidator)
                    {
                        // Tracking starts from the stored state, and every exit path below ends
                        // it, passing true only when a workflow element was built.
                        DataLayer.DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                    } 
                    // Get Definition
                    Query query = !InMemoryValidator ? Helper.CreateWorkflowQueryById(connection, id) :
                        Helper.CreateWorkflowQueryDefinitionById(connection, id);
                    // a deleted version is none (deleteWorkFlowVersion keeps its row), as the designer's version list skips it
                    query.AddWhere(r => r.tf["def." + Helper.ISDELETED] == (DataValue)false || r.tf["def." + Helper.ISDELETED] == null);

                    if (query.Any())
                    {
                        XElement workflow = null;
                        // If several records match, each pass overwrites workflow, so the element
                        // built from the last record is the one returned.
                        foreach (var rec in query)
                        {
                            if (!InMemoryValidator)
                            {
                                workflow = CreateWorkflowElement(rec, rec);
                            }
                            else
                            {
                                // Get type
                                var queryType = Helper.CreateWorkflowQueryTypeById(connection, rec.tf["def.WorkflowTypeLink_RecID"]);
                                // The definition's WorkflowTypeLink_RecID column selects its type
                                // record, which supplies the type.* columns.
                                foreach (var recType in queryType)
                                {
                                    workflow = CreateWorkflowElement(rec, recType);
                                }
                            }
                        }
                        if (InMemoryValidator)
                        {
                            ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, true);
                        }

                        return workflow.ToOption();
                    }
                    else
                    {
                        if (InMemoryValidator)
                        {
                            ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, false);
                        }
                    }
                    return new Nothing(); // not found
                }
                catch (Exception ex)
                {
                    if (InMemoryValidator)
                    {
                        ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, false);
                    }

                    return new Exceptional(ex);
                }
            }
        }

        /// <summary>
        /// Does the same lookup as Get, but on the caller's connection, with no tracking and no
        /// deleted filter, and returns null instead of an Option. The first record that yields an
        /// element is returned. WorkflowMetadataUpdate calls it with the connection of its open
        /// transaction right after inserting a definition.
        /// </summary>
        public XElement GetXmlDefinition(IConnection connection, MetadataType metadataType, string id)
        {
            if (id == null)
                return null;

            // Get Definition
            Query query = !InMemoryValidator ? Helper.CreateWorkflowQueryById(connection, id) :
                Helper.CreateWorkflowQueryDefinitionById(connection, id);

            foreach (var rec in query)
            {
                if (!InMemoryValidator)
                {
                    return CreateWorkflowElement(rec,rec);
                }                               
                // Get type
                var queryType = Helper.CreateWorkflowQueryTypeById(connection, rec.tf["def.WorkflowTypeLink_RecID"]);
                foreach (var recType in queryType)
                {                     
                    return CreateWorkflowElement(rec, recType);
                }
            }
            return null;
        }


        /// <summary>
        /// Returns every definition of every workflow type bound to the given table reference.
        /// There is no request offering filter here and no exception handling.
        /// </summary>
        public IEnumerable<Option<XElement>> GetByTableRef(string tableRef)
        {
            var workflows = new List<Option<XElement>>();
            // A trailing '#' is trimmed, so "Incident#" and "Incident##" both become "Incident".
            // Otherwise each '#' becomes '.', so "Incident#Note" becomes "Incident.Note".
            var objectTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef.Replace("#", ".");

            using (var connection = new Connection(SessionContext))
            {
                foreach (var recordType in Helper.CreateWorkflowTypeQuery(connection, objectTableRef))
                {
                    foreach (var recordDef in Helper.CreateWorkflowDefinitionQuery(connection, recordType.tf["type.RecId"].GetString()))
                    {
                        var workflow = CreateWorkflowElement(recordDef, recordType);
                        workflows.Add(workflow.ToOption());
                    }
                }
            }

            return workflows;
        }

        public string Path(MetadataType metadataType, string id)
        {
            var name = global::SaaS.StandardizedMetadata.MetadataExtensions.Name(metadataType).Pluralize();
            // Nothing and Exceptional fail this cast, which leaves the passed id unchanged.
            var found = Get(metadataType, id) as Just<XElement>;
            if (found != null)
                id = found.Value.Id();
            return string.Format("/{0}/{1}[@{2}=\"{3}\"/{4}]", name, global::SaaS.StandardizedMetadata.MetadataExtensions.Name(metadataType), "BRADALIN_ID", id, "value");
        }

        public MetadataDefinition Definition(MetadataType metadataType, string id)
        {
            return new MetadataDefinition() { Type = metadataType, Id = id, Path = Path(metadataType, id) };
        }

        public Option<XElement> GetField(string tableRef, string fieldRef)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// rec supplies the def.* columns and recType supplies the type.* columns. The BRADALIN_ID
        /// attribute holds the definition RecId, followed by the type elements, then the definition
        /// elements, then three CDATA blocks.
        /// </summary>
        private XElement CreateWorkflowElement(DataLayer.Record rec, DataLayer.Record recType)
        {
            XElement workflow = new XElement(XName.Get("Workflow"));
            workflow.Add(new XAttribute(XName.Get("BRADALIN_ID"), rec.tf["def.RecId"].GetString()));
            workflow = CreateWorkflowTypeElement(workflow, recType);
            workflow.Add(new XElement(XName.Get("DefRecId"), rec.tf["def.RecId"].GetString()));
            workflow.Add(new XElement(XName.Get("IsPublished"), rec.tf["def.IsPublished"].GetString()));
            workflow.Add(new XElement(XName.Get("IsActive"), rec.tf["def.IsActive"].GetString()));
            workflow.Add(new XElement(XName.Get("IsDeleted"), rec.tf["def.IsDeleted"].GetString()));
            workflow.Add(new XElement(XName.Get("MajorDefVersion"), rec.tf["def.MajorDefVersion"].GetString()));
            workflow.Add(new XElement(XName.Get("DefVersion"), rec.tf["def.DefVersion"].GetString()));
            XElement ele = new XElement(XName.Get("TriggerDetails"));
            var value = rec.tf["def.TriggerDetails"].GetString();
            // A null or empty value still yields an empty CDATA section, so TriggerDetails,
            // ExceptionHandling and Details are always present. WorkflowMetadataUpdate reads them
            // with First(), which throws on a missing element.
            if (!string.IsNullOrEmpty(value))
            {
                XCData cData = new XCData(value);
                ele.Add(cData);
            }
            else
            {
                XCData cData = new XCData("");
                ele.Add(cData);
            }
            workflow.Add(ele);
            XElement ele1 = new XElement(XName.Get("ExceptionHandling"));
            var exceptionHandling = rec.tf["def.ExceptionHandling"].GetString();
            if (!string.IsNullOrEmpty(exceptionHandling))
            {
                XCData cData = new XCData(exceptionHandling);
                ele1.Add(cData);
            }
            else
            {
                XCData cData = new XCData("");
                ele1.Add(cData);
            }
            workflow.Add(ele1);
            XElement details = new XElement(XName.Get("Details"));
            var Details = rec.tf["def.Details"].GetString();
            if (!string.IsNullOrEmpty(Details))
            {
                XCData cData = new XCData(Details);
                details.Add(cData);
            }
            else
            {
                XCData cData = new XCData("");
                details.Add(cData);
            }
            workflow.Add(details);


            return workflow;
        }

        /// <summary>
        /// Appends the type.* columns to the given element and returns that same element.
        /// </summary>
        private XElement CreateWorkflowTypeElement(XElement workflow, DataLayer.Record rec)
        {
            workflow.Add(new XElement(XName.Get("TypeRecId"), rec.tf["type.RecId"].GetString()));
            workflow.Add(new XElement(XName.Get("Name"), rec.tf["type.Name"].GetString()));
            workflow.Add(new XElement(XName.Get("DisplayName"), rec.tf["type.DisplayName"].GetString()));
            workflow.Add(new XElement(XName.Get("ObjectType"), rec.tf["type.ObjectType"].GetString()));
            workflow.Add(new XElement(XName.Get("Category"), rec.tf["type.Category"].GetString()));
            workflow.Add(new XElement(XName.Get("IsInternal"), rec.tf["type.IsInternal"].GetString()));
            workflow.Add(new XElement(XName.Get("Description"), rec.tf["type.Description"].GetString()));
            return workflow;
        }
    }
}
