/*
 * Checks embedded list (Grid) controls in stored form definitions against the metadata they refer
 * to, and writes a report to the task log. RunInternal reads each row of the Bradalin_def_forms
 * table and parses its Definition JSON into a dictionary. CheckGridRelation then walks that form's
 * controls and resolves, in order, the list metadata, its related object, the form's parent table
 * and the relationship between them. It stops at the first step that fails for a control.
 * DisplayErrorsList writes a header naming the form and control, followed by the collected
 * messages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ServiceManager.Service.Common;
using JsonReadWrite;
using static DataLayer.Meta;
using System.IO;
using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    internal partial class CheckEmbeddedGrids : MaintenanceTask
    {
        /// <summary>
        /// The appId goes to the base MaintenanceTask. The task type marks this run as an integrity
        /// check, not an upgrade.
        /// </summary>
        internal CheckEmbeddedGrids(string appId)
            : base(appId)
        {
            this.TaskType = TaskType.CheckIntegrity;
        }

        /// <summary>
        /// Opens one connection from connectionParams and passes it to every per-form check. The
        /// shared context and LogWriter are also passed to each check.
        /// </summary>
        internal override void RunInternal()
        {
            LogWriter.WriteLine("Starting embedded list metadata analysis.");
            using (var connection = new Connection(connectionParams))
            {
                // On a database without the forms table, no form is read and the log shows only
                // the start and completion lines.
                if (SchemaQuery.TableExists(connection, "Bradalin_def_forms"))
                {
                    using (var query = new Query())
                    {
                        query.Connection = connection;
                        query.AddTables("Bradalin_def_forms");
                        query.AddFields("Definition");
                        query.AddFields("Name");
                        query.AddFields("TableRef");

                        // Each record is one form definition. Name and TableRef are fetched but
                        // not used; the checks read Name and TableRef from inside the parsed
                        // Definition.
                        foreach (var record in query)
                        {
                            var formDefinitionName = record.tf["Name"].FetchString();
                            var formTableRef = record.tf["TableRef"].FetchString();

                            // Definition text that parses to null is skipped. A JSON parse failure
                            // is not caught here.
                            var form = JsonSerializer.Instance.Deserialize<Dictionary<string, Object>>(record.tf["Definition"].FetchString());
                            if (form != null)
                                CheckGridRelation(context, connection, LogWriter, form);
                        }
                    }
                }
                LogWriter.WriteLine("Analysis completed. Ok");
            }
        }

        /// <summary>
        /// Reports problems only through logWriter and returns nothing. A form with no problems
        /// writes no lines.
        /// </summary>
        private static void CheckGridRelation(ISessionContext context, IConnection connection, StreamWriter logWriter, Dictionary<string, object> form)
        {
            // The dictionary indexer throws KeyNotFoundException when the form has no Controls
            // key. A Controls value that is not a JSON object ends the check for this form.
            var controls = form["Controls"] as Dictionary<string, object>;
            if (controls == null) return;
            foreach(var control in controls)
            {
                var controlDictionary = control.Value as Dictionary<string, object>;
                // Only controls whose Category equals the string Grid are checked. The indexer
                // throws if a control object has no Category key.
                if (controlDictionary != null && controlDictionary["Category"].Equals("Grid"))
                {
                    // Both missing-key checks run before reporting, so a control that lacks
                    // GridName and GridRelationshipTag gets one header followed by two messages.
                    // The continue is needed because every later step reads these two keys.
                    List<string> gridErrors = new List<string>();
                    if (!controlDictionary.ContainsKey("GridName"))
                    {
                        gridErrors.Add("List is broken. Propery was not found: GridName");
                    }
                    if (!controlDictionary.ContainsKey("GridRelationshipTag"))
                    {
                        gridErrors.Add("List was not fixed with the upgrade steps. Propery was not found: GridRelationshipTag");
                    }
                    if(gridErrors.Count > 0)
                    {
                        DisplayErrorsList(form, controlDictionary, logWriter, gridErrors);
                        continue;
                    }

                    var gridName = controlDictionary["GridName"].ToString();
                    // The list metadata is looked up by GridName through the open connection. A
                    // null result is reported as a missing list.
                    var gridMetadata = Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>(gridName, context, connection);
                    if(gridMetadata == null)
                    {
                        gridErrors.Add(string.Format("List was not found: {0}", gridName));
                        DisplayErrorsList(form, controlDictionary, logWriter, gridErrors);
                        continue;
                    }
                    // The related object is the table named by the list's own TableRef. It is
                    // looked up with a null connection.
                    var objectMetadata = Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(gridMetadata.TableRef, context, null);
                    if (objectMetadata == null)
                    {
                        gridErrors.Add(string.Format("Related object was not found: {0}", gridMetadata.TableRef));
                        DisplayErrorsList(form, controlDictionary, logWriter, gridErrors);
                        continue;
                    }
                    // The parent is the table the form itself is bound to, taken from the form's
                    // TableRef. It is a concrete TableMetaData because FindRelationship is called
                    // on it below.
                    var parentTableMetaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.TableMetaData>(form["TableRef"].ToString(), context, null);
                    if(parentTableMetaData == null)
                    {
                        gridErrors.Add(string.Format("Unable to find parent table \"{0}\" metadata.", form["TableRef"]));
                        DisplayErrorsList(form, controlDictionary, logWriter, gridErrors);
                        continue;
                    }
                    string relationTag = controlDictionary["GridRelationshipTag"].ToString();
                    // Looks up a relationship from the parent table to the list's object by tag.
                    // For example, a form on Incident with a list on Task needs an
                    // Incident-to-Task relationship with the stored tag.
                    var relationshipMetadata = parentTableMetaData.FindRelationship(context, objectMetadata, relationTag, connection);
                    if (relationshipMetadata == null)
                    {
                        // An empty or null tag is shown as a readable placeholder, not as empty
                        // quotes.
                        gridErrors.Add(string.Format("Relationship with tag \"{0}\" was not found.", string.IsNullOrEmpty(relationTag) ? "Empty relationship tag" : relationTag));
                    }
                    
                    // At this point gridErrors can hold only the relationship message, because
                    // every earlier error returned via continue.
                    if (gridErrors.Count() > 0)
                    {
                        DisplayErrorsList(form, controlDictionary, logWriter, gridErrors);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one header line for the control, then one line per error prefixed with three
        /// dashes. An example is ---List was not found: X.
        /// </summary>
        private static void DisplayErrorsList(Dictionary<string, object> form, Dictionary<string, object> controlDictionary, StreamWriter logWriter, List<string> gridErrors)
        {
            // Uses Name as the form label when DisplayName is null or empty. GridName and
            // GridRelation go through GetValueOrNull, so a missing key prints as empty text.
            // TableRef, DisplayName and control Name use the indexer and throw if absent.
            logWriter.WriteLine($"Metadata errors were found in BO \"{form["TableRef"]}\", Form \"{ (form["DisplayName"] == null || string.IsNullOrEmpty(form["DisplayName"].ToString()) ? form["Name"] : form["DisplayName"])}\", Control: \"{controlDictionary["Name"]}\", List \"{GetValueOrNull(controlDictionary, "GridName")}\", Relation \"{GetValueOrNull(controlDictionary, "GridRelation")}\"");
            foreach(string gridError in gridErrors)
                logWriter.WriteLine($"{"---"}{gridError}");
        }

        /// <summary>
        /// Returns null for an absent key instead of throwing the way the Dictionary indexer does.
        /// </summary>
        private static object GetValueOrNull(Dictionary<string, object> dictionary, string key)
        {
            object value;
            return dictionary.TryGetValue(key, out value) ? value : null;
        }

        private static string FixRelationshipName(string relationshipName)
        {
            string relationshipTag = string.Empty;
            string relationshipTable = string.Empty;
            string relationshipField = string.Empty;

            if(relationshipName.Contains("#"))
            {
                var splittedFull = relationshipName.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
                if (splittedFull.Length > 0)
                    relationshipTag = splittedFull[0];
                if (splittedFull.Length > 1)
                    relationshipTable = splittedFull[1];
            }
            else
            {
                relationshipTable = relationshipName;
            }

            if(!string.IsNullOrEmpty(relationshipTable) && relationshipTable.Contains("."))
            {
                var splitted = relationshipTable.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                if (string.IsNullOrEmpty(relationshipTag) && splitted.Length > 0)
                    relationshipTag = splitted[0];
                if (splitted.Length > 1)
                    relationshipField = splitted[1];
            }

            return $"{relationshipTag}#.{relationshipField}";
        }

        private static MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData FindRelationship(IConnection connection, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table, string relationshipName)
        {
            MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData relationship = null;
            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData groupTable = null;
            if (table.Relationships != null && table.Relationships.TryGetValue(relationshipName, out relationship))
                return relationship;
            if (table.IsGroupMember())
            {
                groupTable = JsonSerializer.Instance.Deserialize<MetaDataDefinition.Revisions.R1.TableMetaData>(GetTableMeta(connection, (string)table.GroupBaseTableRef()));
                if ((groupTable != null) && (groupTable.Relationships != null) && groupTable.Relationships.TryGetValue(relationshipName, out relationship))
                    return relationship;
            }
            return null;
        }
    }
}
