/*
 * Builds the metadata a mobile client needs to show quick-action prompts, filter fields and
 * validation lists, and turns the client's answers back into search conditions and typed values.
 * Quick-action definitions are scanned for prompt functions in field expressions or e-mail
 * templates, and each one becomes a PromptData. The public creators then wrap a PromptData or a
 * table field as a MobilePromptData. Validation lists that any prompt or form field needs go into
 * the shared MobileMetadataCollector, and each list name is checked there before it is added, so
 * it is sent only once per response. Separate entry points fetch list rows on demand, merge prompt
 * data models, and list toolbar actions by walking the menu tree.
 */
using DataLayer;
using DataLayer.Expressions;
using DataLayer.Expressions.Constants;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Mobile.Model.Metadata;
using SaaS.Mobile.Model.ServiceProxies;
using SaaS.Shared;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.QuickActions;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.ServiceAPI.Mobile
{
    public static class QuickActionMetadataUtils
    {
        #region Create Mobile MetaData
        /// <summary>
        /// Wraps a server-side prompt as mobile metadata, with its control type taken from the
        /// prompt's field type. For list prompts it also registers the backing validation list in
        /// metaCollector if the collector does not already hold a list of that name.
        /// </summary>
        public static MobilePromptData CreatePromptData(
            PromptData promptData,
            ISessionContext sessionContext,
            MobileMetadataCollector metaCollector)
        {
            var metadata = new MobilePromptData()
            {
                Control = new FormControlMetadata()
                {
                    Label = promptData.Label,
                    FieldRef = promptData.FieldName,
                    ControlType = SearchControlTypeToMobileControlType(promptData.FieldType)
                }
            };

            // The prompt value carries the current answer and the ValidList name. The steps below
            // may fill in that name, and the value object is the one already attached to the
            // metadata.
            var value = FromPromptData(promptData);
            metadata.Value = value;
            metadata.Required = promptData.Required;

            // Add validation list
            if (metadata.Control.ControlType == ControlType.ValidationList)
            {
                IValidationListDefinition validationList = null;

                // Find validation list reference
                if (String.IsNullOrEmpty(value.ValidList))
                {
                    var tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(promptData.ActionObjectType, sessionContext);
                    if (tableMeta is null)
                    {
                        // An action object type that resolves to no table is treated as a caller
                        // error rather than as a prompt without a list.
                        throw new ArgumentException(String.Format("Invalid table reference: '{0}'", promptData.ActionObjectType));
                    }

                    IValidatedFieldMetaData fieldMetaData;
                    if (tableMeta.ValidatedFields != null && tableMeta.ValidatedFields.TryGetValue(promptData.FieldName, out fieldMetaData))
                    {
                        validationList = DataLayer.Meta.Readonly.Get<IValidationListDefinition>(fieldMetaData.ValidatorRef, sessionContext);
                        if (validationList != null)
                        {
                            value.ValidList = validationList.Name;
                        }
                    }
                }

                // Add validation list if it is not already added
                if (metaCollector.GetValidationList(value.ValidList) == null)
                {
                    // If validation list was found above, use that
                    if (validationList == null)
                    {
                        validationList = MetadataUtils.GetValidationListByName(value.ValidList, sessionContext);
                    }

                    // Get validation list metadata
                    var validationTable = MetadataUtils.GetValidationTable(validationList, null, sessionContext);
                    var validationListValues = ValidationListUtils.GetValidationListDefinitionData(validationTable, true, sessionContext);

                    metaCollector.AddValidationList(new MobileValidationList()
                    {
                        Name = value.ValidList,
                        FilterFields = validationListValues
                    });
                }
            }

            return metadata;
        }

        /// <summary>
        /// Builds prompt metadata for a search filter on one field of tableMeta, with no current
        /// value. The field reference must exist in tableMeta.Fields.
        /// </summary>
        public static MobilePromptData CreatePromptDataForFilter(
            string fieldRef,
            string relationshipName,
            ITableMetaData tableMeta,
            ISessionContext sessionContext,
            MobileMetadataCollector metaCollector)
        {
            var fieldMetaData = tableMeta.Fields[fieldRef];
            IValidatedFieldMetaData validatedMetaData = null;
            ControlType controlType;

            // The search field type is computed from the current web request, so this method
            // relies on being called inside a request.
            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            string type = SearchController.GetSearchFieldType(fieldMetaData, tableMeta, httpContext.Request);
            // A field that is a validated field always gets a validation-list control, whatever
            // search type was computed for it.
            if (tableMeta.ValidatedFields != null && tableMeta.ValidatedFields.TryGetValue(fieldRef, out validatedMetaData))
            {
                controlType = ControlType.ValidationList;
            }
            else
            {
                controlType = SearchControlTypeToMobileControlType(type);
            }

            var metadata = new MobilePromptData()
            {
                Control = new FormControlMetadata()
                {
                    Label = fieldMetaData.DisplayName,
                    FieldRef = fieldRef,
                    ControlType = controlType
                }
            };

            var value = new QuickActionPromptValue()
            {
                ActionId = null,
                Label = fieldMetaData.DisplayName,
                Value = null,
                FieldName = fieldRef,
                FieldType = type,
                ObjectType = string.IsNullOrEmpty(relationshipName) ? tableMeta.TableRef : relationshipName,
            };
            metadata.Value = value;

            if (controlType == ControlType.ValidationList)
            {
                var validationList = DataLayer.Meta.Readonly.Get<IValidationListDefinition>(validatedMetaData.ValidatorRef, sessionContext);
                value.ValidList = validationList.Name;

                // Same once-per-name registration as in CreatePromptData, so filters and prompts
                // share list entries in one collector.
                if (metaCollector.GetValidationList(validationList.Name) == null)
                {
                    var validationTable = MetadataUtils.GetValidationTable(validationList, null, sessionContext);

                    metaCollector.AddValidationList(new MobileValidationList()
                    {
                        Name = validationList.Name,
                        FilterFields = ValidationListUtils.GetValidationListDefinitionData(validationTable, true, sessionContext)
                    });
                }
            }

            return metadata;
        }

        /// <summary>
        /// Rebuilds prompt metadata around a value the client already sent, keeping that value
        /// object as it is and only mapping its field type to a control.
        /// </summary>
        internal static MobilePromptData CreatePromptDataFromExistingValue(string label, QuickActionPromptValue existingValue)
        {
            var metadata = new MobilePromptData()
            {
                Control = new FormControlMetadata()
                {
                    Label = label,
                    FieldRef = existingValue.FieldName,
                    ControlType = SearchControlTypeToMobileControlType(existingValue.FieldType)
                },
                Value = existingValue
            };
            return metadata;
        }
        #endregion Create Mobile MetaData

        #region Mobile MetaData Validation List Values
        /// <summary>
        /// Returns the rows of a validation list for one prompt field. Every other prompt that
        /// already has an answer narrows the rows through an AND-joined equality filter.
        /// </summary>
        public static MobileValidationListValues GetPromptFieldValueList(
            string tableRef,
            string fieldRef,
            string fieldValue,
            string validationList,
            List<QuickActionPromptValue> otherValues,
            ISessionContext sessionContext)
        {
            // Create additional filters from existing prompts
            var additionalFilters = new List<SearchCondition>();
            if (otherValues != null)
            {
                additionalFilters.AddRange(otherValues
                    .Where(p => p.Value != null)
                    .Select(p => new SearchCondition()
                    {
                        Condition = "=",
                        ConditionType = SearchConditionType.Equal,
                        FieldName = p.FieldName,
                        FieldType = p.FieldType,
                        FieldValue = String.IsNullOrEmpty(p.Value) ? "''" : p.Value,
                        ObjectId = p.ObjectType,
                        JoinRule = "AND",
                    }));
            }

            // A configured maximum of zero or below falls back to 500 rows. For example, a setting
            // of 0 gives maxCount 500.
            int maxCount = Global.MaximumRowsForValidationList;
            if (maxCount <= 0) maxCount = 500;

            // A null table reference is passed on as an empty string.
            var data = SearchController.GetFieldsValuesList(tableRef ?? "", fieldRef, fieldValue, sessionContext,
                validationList, true, additionalFilters, maxCount);

            // Create object[] when needed
            var objectArrays = new List<object[]>(data.Count);
            foreach (var row in data)
            {
                // Rows that are already object arrays are kept. Any other array is copied element
                // by element into a new object[] of the same length, so every row in the result
                // has one shape.
                var objectArray = row as object[];

                if (objectArray == null)
                {
                    objectArray = new object[row.Length];
                    row.CopyTo(objectArray, 0);
                }
                objectArrays.Add(objectArray);
            }

            return new MobileValidationListValues()
            {
                Data = objectArrays,
                FieldNames = new string[] { },  // Mobile does not need this information
                HasMore = (objectArrays.Count > maxCount)
            };
        }
        #endregion Mobile MetaData Validation List Values

        #region Mobile Prompt Form MetaData Validation List Values
        /// <summary>
        /// Gets the mobile form validation fields.
        /// </summary>
        /// <returns>List&lt;MobileValidatedField&gt;.</returns>
        public static List<MobileValidatedField> GetFormValidationFields(
            string tableRef,
            string objectId,
            DataModel masterFormValues,
            IEnumerable<string> validatedFields,
            ISessionContext sessionContext,
            MobileMetadataCollector metaCollector)
        {
            // Resolves each named validated field of the table to its validation list and
            // registers each list once in metaCollector. The returned entries pair the field name
            // with the list name.
            var tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var validatedFieldMobileMetadata = new List<MobileValidatedField>();

            foreach (var field in validatedFields)
            {
                // The field name is looked up with the dictionary indexer, so every name in
                // validatedFields must be a validated field of the table.
                IValidatedFieldMetaData validatedField = tableMeta.ValidatedFields[field];
                var validationList = DataLayer.Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, sessionContext);
                var name = validationList.Name;

                // Validation List
                if (String.IsNullOrEmpty(name))
                {
                    // List names key the collector and the returned entries, so a list without a
                    // name cannot be referenced and stops the whole call.
                    throw new InvalidOperationException("Validation list name is empty.");
                }

                if (metaCollector.GetValidationList(name) == null)
                {
                    var validationTable = MetadataUtils.GetValidationTable(validationList, null, sessionContext);
                    // Unlike the prompt paths, which pass true, these form fields pass false as
                    // the second argument.
                    var validationListValues = ValidationListUtils.GetValidationListDefinitionData(validationTable, false, sessionContext);
                    metaCollector.AddValidationList(new MobileValidationList()
                    {
                        Name = name,
                        FilterFields = validationListValues
                    });
                }

                validatedFieldMobileMetadata.Add(new MobileValidatedField()
                {
                    Name = field,
                    ValidationList = name
                });
            }

            return validatedFieldMobileMetadata;
        }

        /// <summary>
        /// Loads the row data of the validation lists requested for a form and returns it keyed by
        /// validation list name. Each requested field is first filled into validationListFields,
        /// keyed by field, which is then converted into the mobile shape.
        /// </summary>
        public static Dictionary<string, MobileValidationListValues> GetFormValidationListData(
            string tableRef,
            string objectId,
            DataModel masterFormValues,
            MobileValidationListParameters validationListParameters,
            ISessionContext sessionContext,
            MobileMetadataCollector metaCollector)
        {
            var validationLists = validationListParameters.ValidationLists;

            var tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var validationListFields = new Dictionary<string, ValidationListClientDataContainer>();
            var forcedEmptyListities = new Dictionary<string, string>();

            // Create the validation list to fields collection.
            foreach (var field in validationLists)
            {
                string searchfilter = null;
                // The client's search text applies only to the single list named ListToFilter;
                // every other list is loaded unfiltered.
                if (field.ValidationList == validationListParameters.ListToFilter)
                {
                    searchfilter = validationListParameters.SearchFilter;
                }

                // The field name serves as the record id under which AddValidationListData stores
                // that field's list data in validationListFields.
                string recId = field.Name;
                string crossTenancyId = null;

                var validationList = MetadataUtils.GetValidationListByName(field.ValidationList, sessionContext);
                FieldValidationTable fvt = MetadataUtils.GetValidationTable(validationList, crossTenancyId, sessionContext);

                // The shared forcedEmptyListities and validationListFields dictionaries collect
                // results across all fields of the loop, so each call can see what earlier fields
                // added.
                ValidationListDataController.AddValidationListData(
                    tableMeta, recId, fvt, validationList.Id, objectId, masterFormValues,
                    searchfilter, forcedEmptyListities, validationListFields,
                    sessionContext);
            }

            // Fill out the validation list data for each field.
            var validationListData = new Dictionary<string, MobileValidationListValues>();
            foreach (var listField in validationListFields)
            {
                var validatedField = listField.Key;
                var listData = new List<object[]>();
                var fieldData = listField.Value;

                // Entries without their own Data are expected to point at another field's list
                // through SameAs; they are skipped here and add nothing to the result.
                if (fieldData.Data != null)
                {
                    listData.AddRange((List<object[]>)fieldData.Data);

                    // Repopulate the field names array in the correct order.
                    string[] fieldNames = null;
                    if (fieldData.FieldMap != null && fieldData.FieldMap.Count > 0)
                    {
                        // FieldMap maps a column name to its position, so the array is sized by
                        // the highest position plus one.
                        fieldNames = new string[fieldData.FieldMap.Max(fm => fm.Value) + 1];
                        foreach (var fm in fieldData.FieldMap)
                        {
                            // Note that some indexes may not be specified (Metadata).
                            fieldNames[fm.Value] = fm.Key;
                        }

                        // Positions that no name claimed get generated names in order. For
                        // example, FieldMap {Name:0, Code:2} gives [Name, null, Code], which
                        // becomes [Name, Field1, Code].
                        int fieldNameIndex = 1;
                        for (int i = 0; i < fieldNames.Length; i++)
                        {
                            if (fieldNames[i] == null)
                            {
                                fieldNames[i] = "Field" + fieldNameIndex;
                                fieldNameIndex++;
                            }
                        }
                    }

                    // Fill field names into the list, along with the data.
                    var validationList = validationLists.First((f) => f.Name == validatedField).ValidationList;
                    validationListData[validationList] = new MobileValidationListValues()
                    {
                        Data = listData,
                        FieldNames = fieldNames,
                        HasMore = fieldData.More
                    };
                }
                else if (string.IsNullOrEmpty(fieldData.SameAs))
                {
                    // Data that is null and names no other list to share cannot be sent, so the
                    // call fails.
                    throw new InvalidOperationException("Unexpected list data: Data property is null and SameAs is empty.");
                }
            }

            return validationListData;
        }
        #endregion Mobile Prompt Form MetaData Validation List Values

        #region Metadata to Mobile Model Convertors
        /// <summary>
        /// Maps the search field type strings to mobile control types: text-like and binary types
        /// become Text, number and float become Number, date becomes Date, and time and datetime
        /// become DateTime. Any other string, including null, throws NotSupportedException.
        /// </summary>
        private static ControlType SearchControlTypeToMobileControlType(string strType)
        {
            switch (strType)
            {
                case "string":
                case "text":
                case "password":
                    return ControlType.Text;

                case "number":
                case "float":
                    return ControlType.Number;

                case "boolean":
                    return ControlType.Boolean;

                case "binary":
                    return ControlType.Text;

                case "date":
                    return ControlType.Date;

                case "time":
                case "datetime":
                    return ControlType.DateTime;

                // The "list" type is what CreatePromptData assigns when a prompt names a
                // validation list, so such prompts get a list control.
                case "list":
                    return ControlType.ValidationList;

                default:
                    throw new NotSupportedException("Control type '" + strType + "' is not supported.");
            }
        }

        /// <summary>
        /// Copies a server prompt into the value object sent to the client. The action object id
        /// becomes RecId and the action object type becomes ObjectType.
        /// </summary>
        private static QuickActionPromptValue FromPromptData(PromptData promptData)
        {
            var value = new QuickActionPromptValue()
            {
                ActionId = promptData.ActionId,
                Label = promptData.Label,
                Value = Convert.ToString(promptData.Value),
                FieldName = promptData.FieldName,
                FieldType = promptData.FieldType,
                ObjectType = promptData.ActionObjectType,
                ValidList = promptData.ValidList,
                RecId = promptData.ActionObjectId
            };
            return value;
        }
        #endregion

        #region Prompt Combining
        /// <summary>
        /// Merges source into target without overwriting. Objects and relationships missing from
        /// target are added with the source entry as it is, and for shared keys only fields that
        /// target lacks are copied, so target values win on every conflict.
        /// </summary>
        public static void CombineData(DataModel target, DataModel source)
        {
            // Objects and values
            foreach (var sourceObjectKvp in source.Objects)
            {
                DataObject targetObject;
                if (!target.Objects.TryGetValue(sourceObjectKvp.Key, out targetObject))
                {
                    target.Objects.Add(sourceObjectKvp.Key, sourceObjectKvp.Value);
                }
                else
                {
                    foreach (var sourceFieldKvp in sourceObjectKvp.Value.Values)
                    {
                        if (!targetObject.Values.ContainsKey(sourceFieldKvp.Key))
                        {
                            targetObject.Values.Add(sourceFieldKvp.Key, sourceFieldKvp.Value);
                        }
                    }

                    // PureValues is merged separately from Values with the same rule, so a field
                    // present in only one of the two dictionaries is still completed from source.
                    foreach (var sourceFieldKvp in sourceObjectKvp.Value.PureValues)
                    {
                        if (!targetObject.PureValues.ContainsKey(sourceFieldKvp.Key))
                        {
                            targetObject.PureValues.Add(sourceFieldKvp.Key, sourceFieldKvp.Value);
                        }
                    }
                }
            }

            // Relationship objects
            foreach (var sourceObjectKvp in source.ObjectRelationships)
            {
                SerializableDictionary<string, string> targetObject;
                if (!target.ObjectRelationships.TryGetValue(sourceObjectKvp.Key, out targetObject))
                {
                    target.ObjectRelationships.Add(sourceObjectKvp.Key, sourceObjectKvp.Value);
                }
                else
                {
                    foreach (var sourceFieldKvp in sourceObjectKvp.Value)
                    {
                        if (!targetObject.ContainsKey(sourceFieldKvp.Key))
                        {
                            targetObject.Add(sourceFieldKvp.Key, sourceFieldKvp.Value);
                        }
                    }
                }
            }
        }
        #endregion Prompt Combining

        #region Prompts
        /// <summary>
        /// Returns the prompts of a quick action, or an empty list when the action type is
        /// unsupported or one of its expressions cannot be turned into prompts.
        /// </summary>
        public static List<PromptData> GetQuickActionPrompts(string actionId, string tableRef, ISessionContext sessionContext)
        {
            List<PromptData> result;
            if (TryGetQuickActionPrompts(actionId, sessionContext, out result))
            {
                return result;
            }
            return new List<PromptData>();
        }

        private static bool TryGetQuickActionPrompts(string actionId, ISessionContext sessionContext, out List<PromptData> prompts)
        {
            var actionMeta = SaaS.WebUI.QuickActions.QuickActionsController.GetActionDefinition(
                actionId, sessionContext);

            return TryGetQuickActionPromptsInternal(actionMeta, sessionContext, out prompts);
        }

        private static bool TryGetQuickActionPromptsInternal(
            QuickActionMetaData actionMeta, ISessionContext sessionContext, out List<PromptData> prompts)
        {
            prompts = null;

            // The runtime action definition decides which branch applies; its ActionDef holds the
            // typed metadata that each branch casts to.
            var actionDef = SystemActionDef.GetRuntimeInstance(actionMeta);

            // Create the prompt list for these fields.
            var promptList = new List<PromptData>();
            if (actionDef is InsertChildObjectActionDef)
            {
                // Each field value whose expression is a top-level prompt function becomes one
                // prompt for that field. Any expression that hides a prompt deeper makes the whole
                // action unsupported.
                var insertAction = (InsertChildObjectActionMetaData)actionDef.ActionDef;

                // set initial values
                foreach (var fieldValue in insertAction.FieldValues)
                {
                    var expression = fieldValue.Expression;

                    if (expression != null && !ProcessExpression(insertAction, expression, fieldValue.FieldName, fieldValue.FieldType, fieldValue.FieldLength, promptList))
                    {
                        return false;
                    }
                }
            }
            else if (actionDef.GetType() == typeof(UpdateObjectActionDef))
            {
                var updateAction = (UpdateObjectActionMetaData)actionDef.ActionDef;

                // set initial values
                foreach (var fieldValue in updateAction.FieldValues)
                {
                    var expression = fieldValue.Expression;

                    if (expression != null && !ProcessExpression(updateAction, expression, fieldValue.FieldName, fieldValue.FieldType, fieldValue.FieldLength, promptList))
                    {
                        return false;
                    }
                }
            }
            else if (actionDef is SendEmailActionDef)
            {
                var emailAction = (SendEmailActionMetaData)actionDef.ActionDef;

                // example for template:
                // "A new incident was created by the user $(1). Title: '$(2)'. Description: $(3)."
                IEnumerable<string> templates = new List<string>();
                // Templates from From, To, Cc and Bcc are chained in that order, skipping parts
                // that are null, so prompts appear in header order.
                if (emailAction.From is not null)
                {
                    templates = emailAction.From.Expressions;
                }

                if (emailAction.To is not null)
                {
                    templates = templates.Concat(emailAction.To.Expressions);
                }

                if (emailAction.Cc is not null)
                {
                    templates = templates.Concat(emailAction.Cc.Expressions);
                }

                if (emailAction.Bcc is not null)
                {
                    templates = templates.Concat(emailAction.Bcc.Expressions);
                }

                foreach (var template in templates)
                {
                    if (!ProcessEmailTemplate(template, emailAction, promptList))
                    {
                        return false;
                    }
                }
            }
            else if (actionDef is CompositeActionDef)
            {
                var compositeAction = (CompositeActionMetaData)actionDef.ActionDef;
                // Sub-actions are processed recursively. A sub-action that cannot produce prompts
                // is skipped rather than failing the composite, so only the usable sub-actions add
                // prompts.
                foreach (var action in compositeAction.actions)
                {
                    List<PromptData> subPrompts;
                    if (TryGetQuickActionPromptsInternal(action, sessionContext, out subPrompts))
                    {
                        promptList.AddRange(subPrompts);
                    }
                }
            }
            else // Unsupported
            {
                return false;
            }

            prompts = promptList;
            return true;
        }

        /// <summary>
        /// Adds one prompt when the expression's root is a prompt function whose arguments are all
        /// literals or null. Otherwise it only checks that no prompt function appears anywhere in
        /// the tree.
        /// </summary>
        private static bool ProcessExpression(QuickActionMetaData meta, ExpressionMetaData expression, string fieldName, string fieldType, int fieldLength, List<PromptData> promptList)
        {
            if (expression.Tree is ExpressionMetaData.FunctionNode functionNode
                && FunctionNames.IsPromptFunctionName(functionNode.FunctionName)
                && functionNode.Arguments.TrueForAll(node => node is null or ExpressionMetaData.LiteralNode))
            {
                promptList.Add(CreatePromptData(meta, fieldName, fieldType, fieldLength, functionNode));
                // No need to make sure descendants are also prompt functions... because we support only literals as arguments!
            }
            else
            {
                // Make sure there are no other Prompts on sub-levels.
                bool hasDeepPrompts = false;
                // Traverse visits every node of the tree, so a prompt call wrapped in any other
                // function is found. A root prompt call with a non-literal argument is also caught
                // here.
                DataLayer.Expressions.ExpressionUtils.Traverse(expression.Tree, (node) =>
                {
                    if (node is IFunctionNode &&
                        FunctionNames.IsPromptFunctionName(((IFunctionNode)node).FunctionName))
                    {
                        hasDeepPrompts = true;
                    }
                });

                if (hasDeepPrompts)
                {
                    // Nested or other complex expression. All prompts are removed!
                    promptList.Clear();

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds each $(n) placeholder in an e-mail template and checks the expression at index n
        /// of the action's Expressions. Such prompts have no field name and a "text" type.
        /// </summary>
        private static bool ProcessEmailTemplate(string template, SendEmailActionMetaData actionMetaData, List<PromptData> promptList)
        {
            // Group 1 captures the digits. For example, "Title: '$(2)'" yields 2, which selects
            // actionMetaData.Expressions[2].
            var regex = new Regex(@"\$\((\d+)\)", RegexOptions.Singleline);
            foreach (Match match in regex.Matches(template))
            {
                int number;
                // The captured text is only digits, so parsing fails only for numbers too large
                // for an int; such placeholders are skipped.
                if (int.TryParse(match.Groups[1].Value, out number))
                {
                    var expression = actionMetaData.Expressions[number];
                    if (!ProcessExpression(actionMetaData, expression, null, "text", 0, promptList))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the prompt function's literal arguments by position: 0 is the label, 1 an optional
        /// validation list name, then the width, height and password flag. The cast at index 0
        /// needs at least one argument that is a literal.
        /// </summary>
        public static PromptData CreatePromptData(
            QuickActionMetaData meta, string fieldName, string fieldType, int fieldLength,
            IFunctionNode functionNode)
        {
            var arguments = functionNode.Arguments;

            // Create the prompt data container
            var defaultValue = arguments.Count > 1 ? ((ILiteralNode)arguments[1]).Value : null;
            // A non-empty second argument names a validation list and switches the prompt's field
            // type to "list". For example, arguments ("Priority", "PriorityList") give type "list"
            // with ValidList "PriorityList".
            string validList = defaultValue != null ? defaultValue.ToString() : null;

            var value = ((ILiteralNode)arguments[0]).Value;

            var promptData = PromptData.CreateNewClientPrompt(
                fieldName,
                string.IsNullOrEmpty(validList) ? fieldType : "list",
                meta.TableRef,
                actionObjectId: null,
                actionParentObjectRelationship: null,
                actionParentObjectRecId: null,
                actionId: meta.Id,
                defaultValue: null,
                promptLabel: value == null ? null : value.ToString(),
                required: false, validList: validList, password: false);

            promptData.FieldLength = fieldLength; // should match fieldType
            // The optional width, height and password arguments are parsed from the string form of
            // each argument node. A value that does not parse leaves the property as it was.
            if (arguments.Count > 2 && arguments[2] != null && int.TryParse(arguments[2].ToString(), out int textAreaWidth))
            {
                promptData.FieldAreaWidth = textAreaWidth;
            }
            if (arguments.Count > 3 && arguments[3] != null && int.TryParse(arguments[3].ToString(), out int textAreaHeight))
            {
                promptData.FieldAreaHeight = textAreaHeight;
            }
            if (arguments.Count > 4 && arguments[4] != null && bool.TryParse(arguments[4].ToString(), out bool isPassword))
            {
                promptData.Password = isPassword;
            }

            return promptData;
        }
        #endregion

        #region Quick Action Meta Data
        /// <summary>
        /// Lists the quick actions reachable from a form's toolbar, keeping only the action types
        /// named below. Only the first toolbar item with the Action command is searched.
        /// </summary>
        public static List<ActionMetaData> GetQuickActionsFromToolbar(
            FormViewMetaData formViewMetaData, string layoutName, ISessionContext sessionContext)
        {
            var formViewData = WorkspaceDef.FindFormViewData(layoutName, formViewMetaData.Name, "(newcli", false, new Dictionary<string, bool>(), sessionContext);

            var actions = new List<ActionMetaData>();
            // Type names are compared ignoring case, so "sendemail" matches "SendEmail".
            var supportedActionTypes = new string[] { "UpdateObject", "SendEmail", "RunForChild", "SearchAndLink", "Composite" };

            var forwardToActionsMenu = formViewData.toolbarDef.Items.Find(ti => ti.Command == ObjectToolbarCommand.Action);
            if (forwardToActionsMenu != null)
            {
                AddActions(forwardToActionsMenu, supportedActionTypes, actions);
            }
            return actions;
        }

        /// <summary>
        /// Walks a toolbar item and its submenus depth first. It adds every action link of a
        /// supported type in menu order, including the starting item itself.
        /// </summary>
        private static void AddActions(ObjectToolbarItemDef menuItem, string[] supportedActionTypes, List<ActionMetaData> resultActions)
        {
            if (menuItem.Kind == ObjectToolbarItemKind.ActionLink && supportedActionTypes.Contains(menuItem.ActionType, StringComparer.InvariantCultureIgnoreCase))
            {
                resultActions.Add(new ActionMetaData()
                {
                    ActionId = menuItem.ActionId,
                    DisplayName = menuItem.Text
                });
            }
            if (menuItem.Submenu != null)
            {
                foreach (var subItem in menuItem.Submenu)
                {
                    AddActions(subItem, supportedActionTypes, resultActions);
                }
            }
        }
        #endregion Quick Action Meta Data

        #region ObjectActions
        /// <summary>
        /// Turns the client's filter answers into search conditions. List-typed answers use the
        /// "()" condition and every other type uses "=".
        /// </summary>
        internal static List<SearchCondition> GetSearchConditions(List<QuickActionPromptValue> filterValues)
        {
            var searchConditions = new List<SearchCondition>(filterValues.Count);
            foreach (var filterValue in filterValues)
            {
                var filter = new SearchCondition()
                {
                    Condition = (filterValue.FieldType == "list") ? "()" : "=",
                    ConditionType = default(SearchConditionType),
                    FieldName = filterValue.FieldName,
                    ObjectId = filterValue.ObjectType,
                    FieldType = filterValue.FieldType,
                    FieldValue = filterValue.Value
                };
                // Filters with no value are dropped, so unanswered filters do not restrict the
                // search; an empty string is still kept.
                if (filter.FieldValue != null)
                {
                    searchConditions.Add(filter);
                }
            }

            return searchConditions;
        }

        /// <summary>
        /// Converts a prompt answer from its string form to the CLR type of its field type. Null or
        /// empty input is returned unchanged, and unknown types keep the string.
        /// </summary>
        internal static object ConvertValueToFieldType(string strValue, string fieldType)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                return strValue;
            }

            if (fieldType == "number")
            {
                // Only whole numbers parse here. For example, "42" gives 42, while "3.5" throws
                // FormatException.
                return int.Parse(strValue);
            }
            else if (fieldType == "float")
            {
                // Invariant culture makes the dot the decimal separator whatever the server
                // culture, so "3.5" gives 3.5.
                return double.Parse(strValue, CultureInfo.InvariantCulture);
            }
            else if (fieldType == "datetime" || fieldType == "date")
            {
                // Dates parse with the invariant format, and "date" and "datetime" answers are
                // handled alike.
                return DateTime.Parse(strValue, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
            }
            else if (fieldType == "boolean")
            {
                // Only "true" or "false" in any letter case parse; any other text throws
                // FormatException.
                return bool.Parse(strValue);
            }

            return strValue;
        }
        #endregion
    }
}
