/*
 * Base for system actions whose field-value expressions may need translation. Execute re-parses
 * the expressions for the session when its language pack is not the default, then calls
 * ExecuteInternal. Subclasses implement the shorter ExecuteInternal and may override the one
 * taking IExecuteAction. GetLocalizedProperties adds a FieldValues/name/ExpressionText path for
 * each field value that needs localizing.
 */
using DataLayer;
using DataLayer.MetaData;
using DataLayer.MetaData.Extensions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.ComponentConfigDefinition
{
    public abstract class LocalizableSystemActionDef : SystemActionDef
    {
        /// <summary>
        /// Re-parsing uses the action's table and, when a related object is present, its table. It
        /// runs before ExecuteInternal, so execution sees expressions parsed for the session's
        /// language.
        /// </summary>
        internal override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, IExecuteAction executeAction, string compositeActionRecId = null)
        {
            if (!transaction.SessionContext.IsDefaultLanguagePack())
            {
                string relatedObjectTableRef = relatedObject.IsNullRelatedObject() ? null : relatedObject.TableRef;
                ParseExpressionsForEvaluation(ActionDef.TableRef, relatedObjectTableRef, transaction.SessionContext);
            }
            ExecuteInternal(transaction, gridCtx, recId, response, postActions, relatedObject, executeAction, compositeActionRecId);
        }

        /// <summary>
        /// Sealed so this path cannot skip the localization step; it forwards to the overload above
        /// with a null executeAction.
        /// </summary>
        protected sealed override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            Execute(transaction, gridCtx, recId, response, postActions, relatedObject, (IExecuteAction)null, compositeActionRecId);
        }

        protected abstract void ExecuteInternal(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null);

        /// <summary>
        /// The default ignores executeAction and calls the abstract overload. Override it when the
        /// action needs executeAction.
        /// </summary>
        protected virtual void ExecuteInternal(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, IExecuteAction executeAction, string compositeActionRecId = null)
        {
            ExecuteInternal(transaction, gridCtx, recId, response, postActions, relatedObject, compositeActionRecId);
        }

        /// <summary>
        /// The base class's properties come first, followed by the field-value paths.
        /// </summary>
        public sealed override List<string> GetLocalizedProperties(DataLayer.ISessionContext sessionContext)
        {
            var result = base.GetLocalizedProperties(sessionContext);
            var fieldValues = GetLocalizedFieldValues();
            var propNames = GetLocalizedPropertyNames(fieldValues, sessionContext);
            result.AddRange(propNames);
            return result;
        }

        public abstract IEnumerable<IFieldValue> GetLocalizedFieldValues();

        /// <summary>
        /// When table metadata with validated fields exists, it lists only field values whose
        /// expression starts with $(Prompt, in any case, or whose field is not validated; without
        /// that metadata it lists every field value. Example: A with a $(Prompt...) expression and
        /// B a validated field with plain text yield only FieldValues/A/ExpressionText.
        /// </summary>
        private IEnumerable<string> GetLocalizedPropertyNames(IEnumerable<IFieldValue> fieldValues, DataLayer.ISessionContext sessionContext)
        {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(ActionDef.TableRef, sessionContext);
            if (tableMeta != null && tableMeta.ValidatedFields != null)
            {
                return fieldValues.Where(f => (f.ExpressionText != null && f.ExpressionText.StartsWith("$(Prompt", System.StringComparison.OrdinalIgnoreCase)) ||
                    !tableMeta.ValidatedFields.ContainsKey(f.FieldName)).Select(f => $"FieldValues/{f.FieldName}/ExpressionText");
            }
            return fieldValues.Select(f => $"FieldValues/{f.FieldName}/ExpressionText");
        }
    }
}
