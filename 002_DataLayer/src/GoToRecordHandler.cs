/*
 * Resolves the RecId of the record a go-to-record action should open. The action's field-value
 * expression is first evaluated against the originating record. The target table is then searched
 * for a record whose field equals that value. If none is found, the method either throws or
 * inserts a new record built from the action's default values and returns the new id. Before the
 * insert, each default-value expression is parsed, and plain field references are rejected.
 */
using System.Linq;
using DataLayer.Models;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace DataLayer
{
    public class GoToRecordHandler
    {
        public string HandleGoToRecordContextUpdate(GoToRecordContextModel context, GoToRecordActionMetaData gotoMetaData)
        {
            string recId = "";

            // Overwrites the metadata's FieldValue in place with the evaluated result. The query
            // filter and the not-found error message therefore use the resolved value, not the
            // expression text.
            gotoMetaData.FieldValue = GetGoToRecordFieldValue(context, gotoMetaData.FieldValue, gotoMetaData.TableRef);

            using (var conn = new Connection(context.SessionContext))
            {
                using (var qry = new Query { Connection = conn })
                {
                    // TrimEnd removes every trailing '#' from the table reference, so "Orders##"
                    // becomes "Orders".
                    qry.AddTable(gotoMetaData.TargetTableRef.TrimEnd('#'));
                    qry.AddField(gotoMetaData.FieldName);
                    qry.AddField("RecId");
                    qry.AddWhere(r => r.tf[gotoMetaData.FieldName] == (string)gotoMetaData.FieldValue);

                    // Only the first row the query yields is used. If several records match, the
                    // rest are ignored.
                    foreach (Record item in qry)
                    {
                        recId = item.tf["RecId"].GetString();
                        break;
                    }
                }
            }

            // Both an empty and a null RecId count as no match.
            if (string.IsNullOrEmpty(recId))
            {
                recId = HandleGoToRecordNotFound(context, gotoMetaData);
            }

            return recId;
        }

        public string CreateRecordWithDefaultValues(GoToRecordActionMetaData goToRecordMetaData, GoToRecordContextModel context)
        {
            ParseFieldValueExpressions(context.SessionContext, goToRecordMetaData);

            return ExecuteInsertOperation(goToRecordMetaData, context);
        }

        private string ExecuteInsertOperation(GoToRecordActionMetaData metaData, GoToRecordContextModel context)
        {
            // The target table is passed as both the table and the child table of the insert
            // action.
            var insertActionMetaData = new InsertObjectActionMetaData()
            {
                FieldValues = metaData.DefaultRecordValues,
                TableRef = metaData.TargetTableRef,
                ChildTableRef = metaData.TargetTableRef,
                ActionType = "InsertObject"
            };

            using (var conn = new Connection(context.SessionContext))
            {
                using (var t = new ObjectTransaction(context.SessionContext, conn))
                {
                    t.CurrentCollectionItem = context.CollectionVariableName;
                    string actionId = ODB.NewGuid(context.SessionContext.ApplicationID());

                    var actionDef = SystemActionDef.GetRuntimeInstance(insertActionMetaData);
                    actionDef.CompositeActionRecId = context.CompositeActionId;

                    var response = new SaveAndActionResponse()
                    {
                        parentActionExecutionInstanceId = context.ActionExecutionInstanceId,
                    };

                    // The order matters: prepare, then run the quick action, then execute the
                    // transaction. Errors are checked before Commit, so a failed insert throws and
                    // Commit is never reached.
                    actionDef.Prepare(t, actionId, null);
                    t.ExecuteQuickAction(false, actionId, actionDef, response, null, null, null, context.CompositeActionId);
                    t.Execute(response.errors, new ExecuteAction(), response);

                    if (response.errors.HasErrors())
                    {
                        throw new Exceptions.GoToRecordException(response.errors.GetMessageText());
                    }

                    t.Commit();

                    // Runs after Commit and before the new object ids are read from the same
                    // response.
                    SaveBatch.BuildResponse(t, s => new System.Collections.Generic.Dictionary<string, object>(), response, null);

                    // Returns the first new object id. If the insert produced none, it returns an
                    // empty string.
                    return response.newObjectIds.Values.Any() ? response.newObjectIds.Values.First() : string.Empty;
                }
            }
        }

        private void ParseFieldValueExpressions(ISessionContext sessionContext, GoToRecordActionMetaData metaData)
        {
            if (metaData.DefaultRecordValues == null)
            {
                return;
            }

            // Each default value gets its own parse status. The first value whose parsed tree is a
            // field node throws, so ExecuteInsertOperation never runs.
            foreach (FieldValue defaultRecordValue in metaData.DefaultRecordValues)
            {
                var statusObject = new ExpressionStatus.Status(sessionContext, metaData.TargetTableRef, null, null);
                defaultRecordValue.Expression = ExpressionParser2.ParseExpression(defaultRecordValue.ExpressionText, statusObject);

                if (defaultRecordValue.Expression.Tree is ExpressionMetaData.FieldNode)
                {
                    throw new Exceptions.ExpressionException(S._E("Cannot use a field expression when creating a new record"));
                }
            }
        }

        private string HandleGoToRecordNotFound(GoToRecordContextModel context,
            GoToRecordActionMetaData gotoMetaData)
        {
            // Throws unless the action allows creating a record. The message carries the
            // already-evaluated field value.
            if (gotoMetaData.CreateNewRecord == false)
            {
                throw new Exceptions.GoToRecordException("RecId not found in " + gotoMetaData.TargetTableRef + " where FieldName " + gotoMetaData.FieldName + " has a value of " + gotoMetaData.FieldValue);
            }

            return CreateRecordWithDefaultValues(gotoMetaData, context);
        }

        private string GetGoToRecordFieldValue(GoToRecordContextModel context, string expression, string tableRef)
        {
            // Parses the expression as string-typed in the QuickAction evaluation context,
            // relative to tableRef.
            var member = SystemActionDef.ParseExpressionText(expression, typeof(string).ToString(), tableRef, null, false, context.SessionContext, true, null, ExpressionFunction.EvalContext.QuickAction);
            // Field references in the expression resolve against the record that started the
            // action, identified by tableRef and OriginalContextBusObId.
            var ctx = new DataLayer.AbsoluteReferences.DatabaseFieldResolver(new ObjectReference(tableRef, context.OriginalContextBusObId), null, context.SessionContext);
            
            using (var c = new Connection(context.SessionContext))
            {
                // The composite action id is passed lowercased.
                var v = ExpressionEvalContext.GetValueOrPrompt(member, ctx
                    , NullFieldResolver.Instance, context.SessionContext, c
                    , null, null, null, null, null, null, null, null, null
                    , context.CompositeActionId.ToLower(), context.CollectionVariableName, context.ActionExecutionInstanceId);
                
                // The value is converted to a string, which the lookup query then compares
                // against.
                return v.ToString();
            }
        }

    }
}
