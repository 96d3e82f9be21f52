/*
 * Collects the data types that form services pass around: layout and link-field records,
 * validation-list and search requests and results, grid data, stored-prompt and time zone records,
 * and the ModalFormAbsent exception. Nearly all are plain property bags with no behaviour.
 * SearchFieldMetaData copies field metadata in its constructor, and ExpressionHelper creates
 * ExpressionStatus.Status objects and calls ExpressionParser2, turning any problem the status
 * records into an exception.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.Form
{
    public static class FormServiceController
    {
        /// <summary>
        /// Carries only a message; catch blocks can tell it apart from other failures by its type
        /// alone.
        /// </summary>
        public class ModalFormAbsent : Exception
        {
            public ModalFormAbsent(string message) : base(message)
            {
            }
        }

        public class ObjectLayoutDef
        {
            public FormDef FormDef { get; set; }

            public string ObjectDisplayName { get; set; }
        }

        public class TreeLinkFieldNode
        {
            public string id { get; set; }

            public string parentId { get; set; }
        }

        public class ObjectSelectParams
        {
            public string tableRef { get; set; }

            public string gridName { get; set; }
        }

        public class ObjectSelectData
        {
            public string objectType { get; set; }

            public string gridData { get; set; }
        }

        public class ValidationDisplayValueFields
        {
            public string value { get; set; }

            public string displayValue { get; set; }
        }

        /// <summary>
        /// Adds a value and display-value pair to the inherited LinkFieldSelectData.
        /// </summary>
        public class ValidationListSelectData : SaaS.WebUI.Services.LinkFieldSelectData
        {
            public ValidationDisplayValueFields validationDisplayValueFields { get; set; }
        }

        public class SearchObjectData
        {
            public bool IsGroupObject { get; set; }

            public bool IsGscObject { get; set; }

            public string objectType { get; set; }

            public string objectName { get; set; }

            public RightsForLinkTable objectRights { get; set; }

            public List<Array> SearchObjects { get; set; }

            public object FieldsTreeData { get; set; }

            public string gridData { get; set; }

            public string DefaultSearchName { get; set; }

            public string DefaultSearchId { get; set; }

            public SearchList FavoriteSearches { get; set; }

            public FieldValidationTable linkFilterCondition { get; set; }
        }

        public class PromptValidationList
        {
            public string FieldRef { get; set; }

            public string ValidatorName { get; set; }

            public DataModel DataModel { get; set; }

            public string ObjectId { get; set; }

            public string TableRef { get; set; }
        }

        public class FormValidationList
        {
            public string objectId { get; set; }

            public DataModel MasterFormValues { get; set; }

            public string LinkValidationLists { get; set; }

            public string NamedValidators { get; set; }

            public string ValidatorsOverride { get; set; }
        }

        public class ValidatorOverride
        {
            public string ValidationListName { get; set; }

            public string SearchPattern { get; set; }
        }

        public class GridResultData
        {
            public string gridData { get; set; }
        }

        /// <summary>
        /// Same grid string as its base, plus a FieldValidationTable alongside it.
        /// </summary>
        public class ValidationGridResultData : GridResultData
        {
            public FieldValidationTable fieldValidationTable { get; set; }
        }

        public class SearchFieldMetaData
        {
            /// <summary>
            /// Leaves every property at its default so an instance can be created empty and filled
            /// in afterwards.
            /// </summary>
            public SearchFieldMetaData()
            {
            }

            public SearchFieldMetaData(IFieldMetaData field)
            {
                // A null field gives the same empty instance as the parameterless constructor
                // instead of throwing.
                if (field == null)
                    return;
                FieldName = field.FieldName;
                // Falls back to the field name when the display name is null or empty, e.g.
                // FieldName Status with DisplayName "" gives DisplayName Status.
                DisplayName = string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName;
                // Keeps the data type as its ToString text rather than as the metadata's own type.
                DataType = field.DataType.ToString();
                Length = field.Length;
            }

            public string FieldName { get; set; }

            public string DisplayName { get; set; }

            public string DataType { get; set; }

            public int Length { get; set; }

            /// <summary>
            /// Neither constructor sets behaviour; callers fill it in.
            /// </summary>
            public string behaviour { get; set; }
        }

        public class AdvancedLinkSearchConfiguration
        {
            public string ObjectId { get; set; }

            public string ObjectDisplayName { get; set; }

            /// <summary>
            /// Both lists start empty rather than null, so callers can add to or enumerate them
            /// without a null check.
            /// </summary>
            public List<SearchFieldMetaData> initialFields { get; set; } = new List<SearchFieldMetaData>();

            public List<SearchFieldMetaData> availableFields { get; set; } = new List<SearchFieldMetaData>();
        }

        public class StoredPromptRecord
        {
            public string StoredPromptId { get; set; }

            public string StoredPromptName { get; set; }

            public string Association { get; set; }
        }

        public class TimezoneRecord
        {
            public string TimezoneId { get; set; }

            public string DisplayName { get; set; }

            public int TimeDiff { get; set; }

            public int SortOrder { get; set; }
        }

        public static class ExpressionHelper
        {
            /// <summary>
            /// Builds a status with tableRef and thisTableRef both set to the given table, using
            /// the initializer rather than the three-argument constructor that ParseExpression
            /// uses.
            /// </summary>
            public static ExpressionStatus.Status GetPrettyPrintStatus(ISessionContext sessionContext, string tableRef)
            {
                return new ExpressionStatus.Status
                {
                    context = sessionContext,
                    tableRef = tableRef,
                    thisTableRef = tableRef
                };
            }

            public static ExpressionMetaData ParseExpression(string expression, string fieldType, string tableRef, string otherTableRef,
                ISessionContext sessionContext, bool checkFields, ExpressionFunction.EvalContext evalContext)
            {
                var status = new ExpressionStatus.Status(sessionContext, tableRef, otherTableRef);
                status.functionEvalContext = evalContext;
                // checkFields is inverted into doNotCheckFields, so passing false tells the parser
                // to skip field checks.
                status.doNotCheckFields = !checkFields;

                // A null or empty fieldType picks the overload without a target type; any other
                // value, e.g. "Text", is passed to the three-argument overload.
                ExpressionMetaData result = string.IsNullOrEmpty(fieldType)
                    ? ExpressionParser2.ParseExpression(expression, status)
                    : ExpressionParser2.ParseExpression(expression, fieldType, status);

                // Problems recorded on the status become one plain Exception carrying the composed
                // message, so a result comes back only when the status is Ok.
                if (!status.Ok())
                {
                    throw new Exception(status.ComposeMessage());
                }
                return result;
            }
        }
    }
}
