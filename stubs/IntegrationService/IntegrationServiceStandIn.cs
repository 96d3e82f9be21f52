// Stands in for the farm's integration service, the server that takes the queued runs of integrations
// (Bradalin_ops_integration_queue, written by IntegrationController.ScheduleNow) and imports their source into the
// tenant's business objects. This stand-in runs file imports: the CSV file uploaded on the integration's connection
// (DataImportUpload), its columns mapped by the integration's mapping (a DataMappingDef: TargetField <- the source
// column named by SourceValueDef.Value) into the business object named by the integration's "TargetObject" setting.
// Each row is saved through the data layer's save (SaveBatch), so the business object's rules and validation apply.
// A file uploaded for a connection is handed to the service (Watch), which runs the connection's first queued run soon
// after; the service's own clock (IntegrationServiceModule) takes the tenant's later queued runs and queues a run of each
// integration whose mapped schedule entry comes due (QueueScheduled), as the service's schedule would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrideRa.Integration.Adapter.Configuration;
using DataLayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.Shared;

namespace IntegrationHostStandIn
{
    public static class IntegrationServiceStandIn
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Watched = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        /// <summary>Takes the file uploaded for a connection: runs the queued integrations of the connection every two seconds
        /// while the file is there (at most ten minutes), with the uploader's session.</summary>
        public static void Watch(string connectionId, SaaS.WebUI.SessionContext context)
        {
            if (!Watched.TryAdd(connectionId, true))
            {
                return;
            }
            var session = new SaaS.WebUI.SessionContext(context.GetSessionInfo());
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < 300; i++)
                    {
                        System.Threading.Thread.Sleep(2000);
                        if (RunQueued(session, connectionId) > 0)
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // the session ended or the database went away: the file waits for the next upload
                }
                finally
                {
                    bool removed;
                    Watched.TryRemove(connectionId, out removed);
                }
            });
        }

        /// <summary>Runs every queued integration of the session's tenant (or of one connection); answers how many runs it made.</summary>
        public static int RunQueued(ISessionContext context, string connectionId = null)
        {
            var queued = new List<Tuple<string, string>>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Bradalin_ops_integration_queue", "q"));
                q.AddFields("q.RecId", "q.IntegrationObjectRecID");
                q.AddWhere(r => r.tf["q.Status"] == (DataValue)"Queued");
                if (connectionId != null)
                {
                    q.AddJoin("q", new QuerySyntax.Table("Bradalin_def_integration", "i"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["i.RecId"] == r.tf["q.IntegrationObjectRecID"]);
                    q.AddWhere(r => r.tf["i.ConnectionLink_RecID"] == (DataValue)connectionId);
                }
                foreach (Record r in q)
                {
                    queued.Add(Tuple.Create(r.tf["q.RecId"].GetString(), r.tf["q.IntegrationObjectRecID"].GetString()));
                }
            }

            int runs = 0;
            foreach (var item in queued)
            {
                // take the run (another poll may have taken it meanwhile)
                using (var connection = new Connection(context))
                {
                    var claim = new Update("Bradalin_ops_integration_queue") { Connection = connection };
                    claim.SetValue("Status", "Running");
                    claim.AddWhere(r => r.tf["RecId"] == (DataValue)item.Item1 && r.tf["Status"] == (DataValue)"Queued");
                    if (claim.Execute() != 1)
                    {
                        continue;
                    }
                }
                runs++;

                string status = "Completed";
                string comments;
                int imported = 0, failed = 0;
                try
                {
                    var errors = new List<string>();
                    Import(item.Item2, context, ref imported, ref failed, errors);
                    comments = string.Format("{0} record(s) imported, {1} failed", imported, failed) + (errors.Count > 0 ? ": " + string.Join("; ", errors) : string.Empty);
                    if (imported == 0 && failed > 0)
                    {
                        status = "Failed";
                    }
                }
                catch (Exception ex)
                {
                    status = "Failed";
                    comments = ex.Message;
                }

                using (var connection = new Connection(context))
                {
                    var update = new Update("Bradalin_ops_integration_queue") { Connection = connection };
                    update.SetValue("Status", status);
                    update.SetValue("Comments", comments);
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    update.AddWhere(r => r.tf["RecId"] == (DataValue)item.Item1);
                    update.Execute();

                    var history = new Update("Bradalin_data_integration_history") { Connection = connection };
                    history.SetValue("QueueStatus", status);
                    history.SetValue("RecordsProcessed", imported);
                    history.SetValue("RecordsFailed", failed);
                    history.SetValue("LastModDateTime", DateTime.UtcNow);
                    history.AddWhere(r => r.tf["QueueLink_RecID"] == (DataValue)item.Item1);
                    history.Execute();
                }
            }

            return runs;
        }

        /// <summary>Queues a run of each integration one of whose mapped schedule entries (IntegrationMapSchedules) comes due after
        /// <paramref name="sinceUtc"/> and by <paramref name="nowUtc"/>, into the integration's queue and history as ScheduleNow does;
        /// answers how many it queued.</summary>
        public static int QueueScheduled(ISessionContext context, DateTime sinceUtc, DateTime nowUtc)
        {
            var integrations = new List<string>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Bradalin_def_integration", "i"));
                q.AddFields("i.RecId");
                foreach (Record r in q)
                {
                    integrations.Add(r.tf["i.RecId"].GetString());
                }
            }

            int queued = 0;
            foreach (var integrationId in integrations)
            {
                if (ActionShared.Helpers.Integration.IntegrationHelper.GetMappedSchedules(integrationId, context)
                    .Any(scheduleId => WorkflowEngineStandIn.WorkflowEngine.ComesDue(scheduleId, context, sinceUtc, nowUtc)))
                {
                    SaaS.WebUI.Services.IntegrationController.ScheduleNow(integrationId, context, string.Empty, string.Empty, false);
                    queued++;
                }
            }
            return queued;
        }

        private static void Import(string integrationId, ISessionContext context, ref int imported, ref int failed, List<string> errors)
        {
            string connectionId = null, settings = null, mapping = null;
            byte[] file = null;
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("Bradalin_def_integration", "i"));
                q.AddFields("i.ConnectionLink_RecID", "i.Settings");
                q.AddWhere(r => r.tf["i.RecId"] == (DataValue)integrationId);
                foreach (Record r in q)
                {
                    connectionId = r.tf["i.ConnectionLink_RecID"].GetString();
                    settings = r.tf["i.Settings"].GetString();
                }

                var m = new Query { Connection = connection };
                m.AddTable(new QuerySyntax.Table("Bradalin_def_integration_mapping", "m"));
                m.AddFields("m.MappingDefinition");
                m.AddWhere(r => r.tf["m.IntegrationLink_RecID"] == (DataValue)integrationId);
                foreach (Record r in m)
                {
                    mapping = r.tf["m.MappingDefinition"].GetString();
                }

                var c = new Query { Connection = connection };
                c.AddTable(new QuerySyntax.Table("Bradalin_def_integration_connection", "c"));
                c.AddFields("c.UploadFile");
                c.AddWhere(r => r.tf["c.RecId"] == (DataValue)connectionId);
                foreach (Record r in c)
                {
                    file = r.tf["c.UploadFile"].GetValue() as byte[];
                }
            }

            if (connectionId == null)
            {
                throw new InvalidOperationException("The integration " + integrationId + " was not found.");
            }
            if (file == null || file.Length == 0)
            {
                throw new InvalidOperationException("No file is uploaded on the integration's connection.");
            }
            string target = ReadSetting(settings, "TargetObject");
            if (string.IsNullOrEmpty(target))
            {
                throw new InvalidOperationException("The integration names no target business object (TargetObject).");
            }
            var mappingDef = string.IsNullOrEmpty(mapping) ? null : JsonConvert.DeserializeObject<DataMappingDef>(mapping);
            if (mappingDef == null || mappingDef.FieldMapDefs.Count == 0)
            {
                throw new InvalidOperationException("The integration maps no fields.");
            }

            var rows = ReadCsv(Encoding.UTF8.GetString(file).TrimStart('\uFEFF'));
            if (rows.Count == 0)
            {
                throw new InvalidOperationException("The uploaded file has no header row.");
            }
            var header = rows[0].Select(h => h.Trim()).ToList();
            foreach (var map in mappingDef.FieldMapDefs)
            {
                if (header.FindIndex(h => string.Equals(h, map.SourceValueDef?.Value, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    throw new InvalidOperationException("The uploaded file has no column " + map.SourceValueDef?.Value + ".");
                }
            }

            for (int i = 1; i < rows.Count; i++)
            {
                if (rows[i].All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }
                // the new record's default values first (its counters, e.g. the incident number), as a new record of the form has them
                string objectType = target.Contains("#") ? target : target + "#";
                var values = new SerializableDictionary<string, object>();
                foreach (var d in ObjectSave.GetDefaultValues(context, objectType, "(new1)", Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectType, context).Fields.Keys).Objects.Values.First().Values)
                    values[d.Key] = d.Value;
                foreach (var map in mappingDef.FieldMapDefs)
                {
                    int col = header.FindIndex(h => string.Equals(h, map.SourceValueDef.Value, StringComparison.OrdinalIgnoreCase));
                    values[map.TargetField] = col < rows[i].Count ? rows[i][col] : string.Empty;
                }

                var data = new Dictionary<string, SaveDataItem>
                {
                    ["(new1)"] = new SaveDataItem { op = "insert", objectId = "(new1)", objectType = objectType, values = values }
                };
                var response = SaveBatch.SaveDataExecuteAction(context, true, data, null, new ExecuteAction(), null, new List<PromptData>());
                if (response.status == "OK")
                {
                    imported++;
                }
                else
                {
                    failed++;
                    errors.Add(string.Format("row {0}: {1}", i + 1, response.errors?.GetMessageText()));
                }
            }
        }

        private static string ReadSetting(string settings, string key)
        {
            if (string.IsNullOrEmpty(settings))
            {
                return null;
            }
            var token = JToken.Parse(settings);
            if (token is JArray)
            {
                var pair = token.FirstOrDefault(t => string.Equals((string)t["Key"], key, StringComparison.OrdinalIgnoreCase));
                return pair == null ? null : (string)pair["Value"];
            }
            return (string)token[key];
        }

        /// <summary>Rows of a CSV text (RFC 4180: commas, double-quoted fields with doubled quotes, CRLF or LF).</summary>
        public static List<List<string>> ReadCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (ch == '"') { quoted = false; }
                    else { field.Append(ch); }
                }
                else if (ch == '"') { quoted = true; }
                else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (ch == '\n' || ch == '\r')
                {
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { i++; }
                    row.Add(field.ToString()); field.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else { field.Append(ch); }
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
