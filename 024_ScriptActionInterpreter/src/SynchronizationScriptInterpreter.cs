/*
 * Runs a script job's JavaScript in a Jint engine and turns its result into records. The records
 * are then either written into the job's business object or returned as a DataTable. ExecuteScript
 * loads the job and its business object metadata, builds the context, runs the script, and queues
 * an update or insert for each record on one ObjectTransaction, which commits only when no errors
 * were reported. GetRecords uses the same Run core, adding globals for web service connections,
 * headers and the master object. ToValue normalises the numbers Jint returns, and Exists decides
 * between update and insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ActionShared.IntegrationService;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ScriptActionInterpreter.Security;

namespace ScriptActionInterpreter
{
    /// <summary>
    /// Runs the JavaScript of a script job (an external business object's integration): the script sees the console,
    /// the context of the call (heatContext: tenant, login, business object, master object, arguments), the master
    /// object and the arguments, and its last value is the list of records it read, one object of field values each.
    /// </summary>
    public class SynchronizationScriptInterpreter
    {
        public SynchronizationScriptInterpreter(ScriptConsole console, Dictionary<string, object> heatContext, string wsdlFolder, ExecutionTrustLevel trustLevel)
        {
            // Nulls are replaced by fresh objects, so Run can always expose console and
            // heatContext and look up Args.
            Console = console ?? new ScriptConsole();
            HeatContext = heatContext ?? new Dictionary<string, object>();
            WsdlFolder = wsdlFolder;
            TrustLevel = trustLevel;
        }

        public ScriptConsole Console { get; }

        public Dictionary<string, object> HeatContext { get; }

        public string WsdlFolder { get; }

        public ExecutionTrustLevel TrustLevel { get; }

        /// <summary>Synchronizes the script job's business object with the records that its script answers: a record whose
        /// key is stored is updated, any other is inserted.</summary>
        public static void ExecuteScript(ScriptExecutionContext context, string scriptId, Dictionary<string, object> scriptArgs)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // An empty id or a missing row both give a null job, and that ends here with an
            // ArgumentException.
            var scriptJob = ScriptSettingsHelper.GetScriptJob(context.Connection, scriptId);
            if (scriptJob == null)
            {
                throw new ArgumentException(S._S("Invalid parameter: script not found for given id:'{0}'.", scriptId));
            }
            var businessObject = Meta.Readonly.Get<ITableMetaData>(scriptJob.TableRef, context.SessionContext);
            if (businessObject == null)
            {
                throw new Exception(S._S("Business object definition is not found: {0}", scriptJob.TableRef));
            }

            var sessionContext = context.SessionContext;
            // The metadata dictionary is built as a Dictionary, so the cast holds. Here the master
            // object is null, and scriptArgs becomes the Args entry.
            var heatContext = ScriptSettingsHelper.ToHeatContext(sessionContext.ApplicationID(), sessionContext.LanguageId(), sessionContext.ServerURL(), sessionContext.LoginID(),
                (Dictionary<string, object>)ScriptSettingsHelper.ToDictionary(businessObject), null, null, scriptArgs);
            // A null console makes the constructor create a new ScriptConsole.
            var interpreter = new SynchronizationScriptInterpreter(null, heatContext, context.WsdlFolder, ExecutionTrustLevel.FullTrust);
            var records = interpreter.Run(scriptJob.Script, null);

            string key = businessObject.PrimaryKeyFieldRef;
            using (var transaction = new ObjectTransaction(sessionContext, context.Connection))
            {
                var response = new SaveAndActionResponse();
                int n = 0;
                foreach (var record in records)
                {
                    // The key is left out of the written values, comparing names ignoring case.
                    // Records from Run also look keys up ignoring case, so "recid" matches a key
                    // field named "RecId".
                    var values = record.Where(p => !string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).ToList();
                    object recId;
                    // A record is updated only when it has a non-null key value that already
                    // exists in the table. Otherwise it is inserted, and its values omit the key
                    // field there as well.
                    if (record.TryGetValue(key, out recId) && recId != null && Exists(context.Connection, businessObject, recId.ToString()))
                    {
                        transaction.AddUpdate(scriptJob.TableRef, recId.ToString(), values, response.errors);
                    }
                    else
                    {
                        // Only inserts advance n. For the records update, insert, insert, the
                        // inserts get "(sync1)" and "(sync2)".
                        transaction.AddInsert(true, scriptJob.TableRef, "(sync" + (++n) + ")", values, response.errors);
                    }
                }
                // Errors raised while queuing skip execution; errors from queuing or from
                // execution are thrown as one message, so Commit is reached only when there are
                // none.
                if (!response.errors.HasErrors())
                {
                    // ActionExecutor must be null or an IExecuteAction; any other object makes the
                    // cast throw. A null executor gets a new ExecuteAction.
                    transaction.Execute(response.errors, (IExecuteAction)context.ActionExecutor ?? new ExecuteAction(), response);
                }
                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
                transaction.Commit();
            }
        }

        /// <summary>The records that the script answers, as a table of the fields they carry.</summary>
        public DataTable GetRecords(ScriptExecutionContext context, string script, WebServiceConnection[] connections, Dictionary<string, string> headers,
            ITableMetaData businessObject, object validationList, string masterObjectName, IDictionary<string, object> masterObject)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // Missing inputs become empty values, so the script can read masterObject, connections
            // and headers without checking for null.
            var globals = new Dictionary<string, object>
            {
                { "masterObject", masterObject == null ? new Dictionary<string, object>() : new Dictionary<string, object>(masterObject) },
                { "connections", connections ?? WebServiceConnection.EmptySet },
                { "headers", headers ?? new Dictionary<string, string>() }
            };
            // The table is named after the business object, or "Records" when there is none.
            var table = new DataTable(businessObject == null ? "Records" : businessObject.Name);
            foreach (var record in Run(script, globals))
            {
                // Columns grow as new keys appear, all typed string. A row that lacks a column
                // added by a later or earlier record holds DBNull there.
                foreach (var name in record.Keys.Where(k => !table.Columns.Contains(k)))
                {
                    table.Columns.Add(name, typeof(string));
                }
                var row = table.NewRow();
                foreach (var pair in record)
                {
                    // Values are formatted with the invariant culture, so 2.5 is stored as "2.5"
                    // whatever the server's locale; null is stored as DBNull.
                    row[pair.Key] = pair.Value == null ? (object)DBNull.Value : Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>Runs a script with the console, the call's context and the given globals; answers the records of its last value.</summary>
        public List<Dictionary<string, object>> Run(string script, IDictionary<string, object> globals)
        {
            // A null, empty or whitespace-only script throws before an engine is created.
            if (string.IsNullOrWhiteSpace(script))
            {
                throw new ArgumentException(S._S("The script is empty."));
            }

            // A script running longer than 30 seconds is stopped with an exception.
            var engine = new Jint.Engine(options => Jint.ConstraintsOptionsExtensions.TimeoutInterval(options, TimeSpan.FromSeconds(30)));
            engine.SetValue("console", Console);
            engine.SetValue("heatContext", HeatContext);
            object args;
            // Args comes from the context under any casing when the context compares keys ignoring
            // case; otherwise the script gets an empty dictionary.
            engine.SetValue("args", HeatContext.TryGetValue("Args", out args) ? args : new Dictionary<string, object>());
            if (globals != null)
            {
                foreach (var global in globals)
                {
                    // Globals are set after the standard names, so a global called "args" or
                    // "console" replaces them.
                    engine.SetValue(global.Key, global.Value);
                }
            }

            object result = engine.Evaluate(script).ToObject();
            var records = new List<Dictionary<string, object>>();
            // A JavaScript array becomes object[], and a single object becomes a one-item list.
            // Any other last value gives no records, and array items that are not objects are
            // skipped.
            var items = result as object[] ?? (result is IDictionary<string, object> ? new[] { result } : new object[0]);
            foreach (var item in items.OfType<IDictionary<string, object>>())
            {
                // Record keys compare ignoring case, so an object with keys that differ only by
                // case, such as "a" and "A", makes ToDictionary throw.
                records.Add(item.ToDictionary(p => p.Key, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase));
            }
            return records;
        }

        /// <summary>
        /// Jint returns every number as a double. Whole values with a magnitude below int.MaxValue
        /// become int, so 42.0 gives 42; other values become decimal, so 2.5 gives 2.5m and 3e10
        /// gives 30000000000m. NaN, infinities or magnitudes beyond decimal make the decimal cast
        /// throw OverflowException. Non-numbers pass through unchanged.
        /// </summary>
        private static object ToValue(object value)
        {
            if (value is double)
            {
                double d = (double)value;
                return Math.Floor(d) == d && Math.Abs(d) < int.MaxValue ? (object)(int)d : (decimal)d;
            }
            return value;
        }

        /// <summary>
        /// Reads the primary key column filtered by the given id, and answers true as soon as one
        /// row comes back.
        /// </summary>
        private static bool Exists(IConnection connection, ITableMetaData businessObject, string recId)
        {
            var query = new Query { Connection = connection };
            query.AddTable(new QuerySyntax.Table(businessObject.TableName, "t"));
            query.AddFields("t." + businessObject.PrimaryKeyFieldRef);
            query.AddWhere(r => r.tf["t." + businessObject.PrimaryKeyFieldRef] == (DataValue)recId);
            foreach (Record r in query)
            {
                return true;
            }
            return false;
        }
    }
}
