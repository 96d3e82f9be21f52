/*
 * Runs a script action's script against one record. ExecuteActionViaProxy decides where it runs:
 * on a remote script host, or locally after setting ExecutionIsAllowed, which Execute requires.
 * Locally, Execute copies every field's current value into a case-insensitive dictionary and runs
 * the script on it. It then writes back only the fields whose normalized value changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.ServiceAPI;

namespace SaaS.WebUI.Action
{
    public class ScriptActionDef : SystemActionDef, IProxyAction
    {
        /// <summary>
        /// Execute throws unless this is true. Once ExecuteActionViaProxy sets it, it stays true
        /// for this instance, so later calls on the same instance always run locally.
        /// </summary>
        public bool ExecutionIsAllowed { get; set; }

        // The script host runs the script: when it is this machine (as ScriptHost.SetupScriptProvider decides), here in the
        // caller's transaction; else the host's Execute over SOAP, whose false answer is the action's error.
        public void ExecuteActionViaProxy(IObjectTransaction transaction, string objectId, SaveAndActionResponse response)
        {
            var host = new AppServerScriptService.ScriptActionHostAPI();
            // The call goes to the remote host only when local execution is not yet allowed, the
            // host URL is set and the host is not this machine.
            if (!ExecutionIsAllowed && !string.IsNullOrEmpty(host.Url) && !ScriptHost.IsLocalHost(host.Url))
            {
                if (!host.Execute(transaction.SessionContext.SessionKey(), transaction.SessionContext.ApplicationID(), ActionDef.TableRef, objectId, ((ScriptActionMetaData)ActionDef).ExecScript))
                {
                    response.errors.AddError(S._S("The script host failed to execute the script action '{0}'.", ActionDef.Name));
                }
                return;
            }
            ExecutionIsAllowed = true;
            // Runs without grid context, post actions or a related object.
            Execute((ObjectTransaction)transaction, false, objectId, response, null, null);
        }

        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            if (!ExecutionIsAllowed)
            {
                throw new InvalidOperationException("Script execution is not allowed for this action.");
            }
            // a rule's script may be unset (ElasticSearchController writes its scripts from optional appSettings): nothing to run
            if (string.IsNullOrWhiteSpace(((ScriptActionMetaData)ActionDef).ExecScript))
            {
                return;
            }

            // The script sees the record's field values as "record"; the values it changes there are set on the record.
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(ActionDef.TableRef, transaction.SessionContext);
            if (tableMeta == null)
            {
                throw new Exception(S._S("Business object definition is not found: {0}", ActionDef.TableRef));
            }
            var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in tableMeta.Fields.Keys)
            {
                record[field] = transaction.GetCurrentValue(recId, field);
            }
            // Snapshot of the values before the script runs, used to find what the script changed.
            var before = new Dictionary<string, object>(record, StringComparer.OrdinalIgnoreCase);

            var interpreter = new ScriptActionInterpreter.SynchronizationScriptInterpreter(null, null, null, ScriptActionInterpreter.Security.ExecutionTrustLevel.FullTrust);
            interpreter.Run(((ScriptActionMetaData)ActionDef).ExecScript, new Dictionary<string, object> { { "record", record } });

            // Keys the script adds that are not fields are ignored. ToList fixes the set of
            // changes before any value is set.
            foreach (var pair in record.Where(p => tableMeta.Fields.ContainsKey(p.Key) && !Equals(Normalize(p.Value), Normalize(before[p.Key]))).ToList())
            {
                SetFieldValue(transaction, recId, pair.Key, Normalize(pair.Value), response.errors);
            }
        }

        /// <summary>
        /// Makes script values comparable with stored ones: DBNull becomes null, and doubles become
        /// int or decimal.
        /// </summary>
        private static object Normalize(object value)
        {
            if (value is double)
            {
                double d = (double)value;
                // A whole number strictly inside the int range becomes an int: 3.0 gives 3.
                // Anything else becomes a decimal: 2.5 gives 2.5m, and 3e10 gives 30000000000m.
                return Math.Floor(d) == d && Math.Abs(d) < int.MaxValue ? (object)(int)d : (decimal)d;
            }
            return value is DBNull ? null : value;
        }
    }
}
