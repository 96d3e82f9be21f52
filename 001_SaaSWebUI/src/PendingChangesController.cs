/*
 * Computes a record type's default field values by evaluating each default-value rule from its
 * read-only metadata and returning a map of field name to value text. One connection is opened for
 * all the evaluations and disposed when the method returns.
 */
using System.Collections.Generic;
using System.Web;
using DataLayer;
using static DataLayer.Meta;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI
{
    public class PendingChangesController
    {
        public static Dictionary<string, string> getDefaultValues(string objectRef,DataLayer.ISessionContext context)
        {
            using (DataLayer.Connection connection = new Connection(context))
            {
                Dictionary<string, string> defaultValues = new Dictionary<string, string>();
                var meta = Meta.Readonly.Get<IRuleMetaData>(objectRef, context, null);
                foreach (var rule in meta.DefaultValues)
                {
                    string fieldName = rule.FieldName;
                    // RecId is left out, so the result never supplies a record id; a second rule
                    // for the same field would make Add throw.
                    if (fieldName == "RecId")
                    {
                        continue;
                    }
                    string strValue = ExpressionEvalContext.GetValue(rule.Expression, null,null,context,connection).ToString();
                    defaultValues.Add(fieldName, strValue);
                }
                return defaultValues;
            }
        }
    }
}
