using DataLayer.DataLayerLocalization;
using DataLayer.Extensions;
using DataLayer.Base;
using DataLayer.Initialization;
using DataLayer.MetaData;
using MetaDataDefinition.PropertySet.CustomExtensions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TemplateRender.Functions;
using System.Web;
using ServiceManager.Helpers;
using ServiceManager.Logging;
using HtmlAgilityPack;

namespace DataLayer
{
    public partial class ObjectTransaction
    {
        public partial class ObjectOp
        {
            /// <summary>
            /// Process to build a list of all HTML fields that contain a data url
            /// i.e.: <div> <img src="data: image/jpeg;base64,/9j/4AAQSkZ..."> </div>
            /// Then process each html field to find any image <img> element that is base64 encoded, compress each png or jpg element
            /// by resizing it maintaining its proportions and append the class="img-compressed" to its <img> element so when
            /// the image is rendered in a browser can be differentiated from the only resized html images defined by the class="img-resized"
            /// by default in the application
            /// </summary>
            public void ProcessHtmlFields()
            {
                foreach (var field in Values)
                {
                    if (Table.Fields.TryGetValue(field.Key, out IFieldMetaData fieldMeta) && fieldMeta.DataType == MetaDataDefinition.DBDataType.Html &&
                        field.Value.CurrentOrDatabase != null)
                    {
                        var theValue = field.Value.CurrentOrDatabase.ToString();

                        var htmlDoc = new HtmlAgilityPack.HtmlDocument();

                        Regex regEx = new Regex("<[^<>]*img[^<>]*src=[\"'](data[ ]*:[ ]*image\\/[^;]+;base64,[ ]*([^\"]+?))[\"'][ ]*[^>][>]");
                        MatchCollection matches = regEx.Matches(theValue);

                        foreach (Match match in matches)
                        {
                            if (match.Groups.Count == 3)
                            {
                                htmlDoc.LoadHtml(match.Groups[0].Value);

                                //identify the first <img> element that matches the regEx, if does not find the class attribute
                                //with the value img-compressed then compress the base64 data image
                                if (!htmlDoc.DocumentNode.SelectNodes(query: "//img")[0].Attributes
                                .Any(a => a.Name == "class" && a.Value.Contains("img-compressed")))
                                {
                                    //Check if the matched .Group[2].Value contains surrounding single quotes, if so remove it before
                                    //passing the value to the compress method
                                    string[] parsedValues = match.Groups[2].Value.Split('\'');
                                    string imageCode = parsedValues.Count() > 1 ? parsedValues[0] : match.Groups[2].Value;

                                    try
                                    {
                                        string compressedCode = ImageManager.Compress(imageCode);
                                        theValue = theValue.Replace(imageCode, compressedCode);
                                    }
                                    catch (Exception)
                                    {
                                        _logger.LogError("DAT-LYR-002300", SubSystemID.DataLayer,
                                        LoggingContext.FromHttpContext(_sessionContext.GetHttpContext()), "The image is corrupt and cannot be compressed");
                                    }

                                }
                            }
                        }

                        if (matches.Count > 0)
                        {
                            htmlDoc.LoadHtml(theValue);

                            foreach (var imageNode in htmlDoc.DocumentNode.SelectNodes("//img"))
                            {
                                //set the class attribute to img-compressed which is what the css class resizes to maintain the same proportions as the
                                //original image uploaded
                                var classValue = imageNode.GetAttributeValue("class", "");

                                if (!string.IsNullOrWhiteSpace(classValue) && !classValue.Contains("img-compressed"))
                                {
                                    imageNode.SetAttributeValue("class", classValue + " img-compressed");
                                }
                                else if (string.IsNullOrWhiteSpace(classValue))
                                {
                                    imageNode.SetAttributeValue("class", "img-compressed");
                                }
                            }

                            using (StringWriter sr = new StringWriter())
                            {
                                htmlDoc.Save(sr);
                                theValue = sr.ToString();
                            }

                            TrySetFieldValue(field.Key, theValue, null, ObjectTransaction.DependentFields.DoAll, null, null, true);
                        }

                    }
                }
            }

            public void ProcessReadOnlyRules()
            {
                if (OpKind != Kind.Create && OpKind != Kind.Update)
                    return;

                var strictRules = Rules.ReadOnlyStrict.Where(sr => sr.Value).ToDictionary(i => i.Key, i => i.Value);
                var readOnlyExpressionsAll = OverrideRules == null ? Rules.ReadOnlyExpressions : MetadataUtils.MergeReadOrRequiredExpressions(_sessionContext, Table.TableRef, Rules.ReadOnlyExpressions, OverrideRules.ReadOnly, false, OverrideRules.ReadOnlyCompleteOverride);
                var haveEvaluatableStrictRules = strictRules.Keys.Intersect(readOnlyExpressionsAll.Keys).ToDictionary(t => t,
                                                                                                                t => readOnlyExpressionsAll[t]);
                var autoFillDependenciesRules = AutoFillDependencies.Keys.Intersect(Rules.AutoFill.Keys)
                    .ToDictionary(t => t, t => AutoFillDependencies[t]);
                foreach (var rule in haveEvaluatableStrictRules)
                {
                    var fieldName = rule.Key;

                    // If the field isn't modified, then it. can't cause 
                    // a violation of the strict read-only rules. 

                    if (!ModifiedFields.Contains(fieldName))
                        continue;

                    var value = rule.Value;

                    if (!Table.Fields.TryGetValue(fieldName, out var fMeta))
                    {
                        if (!fieldName.IsRelatedFieldReference())
                        {
                            FieldErrors.Add(new FieldError()
                            {
                                Message = S._S("ReadOnly rule expression field {0} doesn't exist in '{1}'.", fieldName, value.Name),
                                Name = fieldName,
                                ValidationRuleName = value.Name
                            });
                        }

                        continue;
                    }

                    // This is meant to convert any complex-linked data change into a link-id tracked data change. 
                    if (!fMeta.Stored)
                    {
                        if (!fMeta.IsComplexLinkField())
                            continue;
                        else
                            fieldName = Table.GetLinkIdFieldMeta(fieldName).FieldName;
                    }

                    var override_found = OverrideRules != null && OverrideRules.ReadOnly.ContainsKey(fieldName);

                    if (OpKind == Kind.Create || Statement.Values.ContainsKey(fieldName) ||
                        value.FieldRefs.Any(f => f.IsRelatedFieldReference() || Statement.Values.ContainsKey(f)) || override_found)
                    {
                        if (!_transaction.EvalBooleanExpression(Id, value, value.Name))
                        {
                            _transaction.TraceReadOnlyRule(value.Name, this, fieldName, evaluated: false, success: false);
                            continue;
                        }

                        // Detect a value that is changing from one value (including null or empty) 
                        // to a new value (including null or empty). No check of the rule's expression
                        // operator is done because if the expression contains a field-reference, then 
                        // an assumption is being made that when the field-value change operation occurs,
                        // it should emit a no-op. 

                        bool readonlyFail = !ReadOnlyCheckFieldReference(value) && !ReadOnlyCheckInitializationRule(fieldName)
                                                                                && !ReadOnlyCheckBeforeSaveRule(fieldName) 
                                                                                && !ReadOnlyCheckCalculationRule(fieldName, autoFillDependenciesRules) 
                                                                                && !ReadOnlyDirtyFieldRule(fieldName);

                        _transaction.TraceReadOnlyRule(value.Name, this, fieldName, evaluated: true, success: readonlyFail);

                        if (readonlyFail)
                        {
                            FieldErrors.Add(new FieldError()
                            {
                                Message = S._S("ReadOnly field {1} cannot be modified.", Table.DesignerName, !string.IsNullOrEmpty(fMeta.DisplayName) ? fMeta.DisplayName : fieldName),
                                Name = fieldName,
                                ValidationRuleName = "ReadOnly"
                            });
                        }
                    }
                } 
            }


            private bool ReadOnlyCheckInitializationRule(string fieldName)
            {

                // 1) Check Initialization Rules if field is assigned an initial value
                if (Rules.DefaultValues.Where(d => d.FieldName == fieldName).FirstOrDefault().IsNotNull())
                {
                    return true;
                }
                return false;
            }


            private bool ReadOnlyCheckCalculationRule(string fieldName, Dictionary<string, HashSet<AutoFillField>> autoFillDependenciesRules)
            {
                // 2) Check AutoFill to see if the field is a dependent field that gets auto-filled
                foreach (var autoFillDependency in autoFillDependenciesRules)
                {
                    var dependentField =
                        autoFillDependency.Value.Where(df => df.FieldName == fieldName).FirstOrDefault();

                    if (dependentField.IsNotNull() && ModifiedFields.Contains(dependentField.TriggerFieldName))
                    {
                        return true;
                    }

                    if (dependentField.IsNotNull())
                    {
                        return true;
                    }
                }


                // 3) Check Calculation Rules
                foreach (var calculatedDependency in _calculatedDependencies)
                {
                    var dependentField = calculatedDependency.Value.Where(v => v == fieldName);
                    if (dependentField.IsNotNull() && dependentField.Count() > 0)
                    {
                        return true;
                    }
                }


                if (Table.CalculatedRules.ContainsKey(fieldName))
                {
                    return true;
                }

                return false;
            }


            private bool ReadOnlyCheckFieldReference(IExpressionMetaData value)
            {
                // 4) Check the readonly rule expression for a field refs that have modified values. 
                foreach (var fieldRef in value.FieldRefs)
                {
                    if (ModifiedFields.Contains(fieldRef))
                    {
                        return true;
                    }
                }

                return false;
            }


            private bool ReadOnlyCheckBeforeSaveRule(string fieldName)
            {

                // 5) Check BeforeSave Rules if field is assigned an initial value
                if (Rules.BeforeSaveValues.Where(bsr => bsr.FieldName == fieldName).FirstOrDefault().IsNotNull())
                {
                    return true;
                }
                return false;
            }


            private bool ReadOnlyDirtyFieldRule(string fieldName)
            {

                // 1) Check if field is a dirty calculated field
                if (_dirtyCalculatedFields.Where(dcf => dcf == fieldName).FirstOrDefault().IsNotNull())
                {
                    return true;
                }

                // 2) Check if field is a dirty autofill field
                if (_dirtyAutoFillFields.Where(daf => daf.FieldName == fieldName).FirstOrDefault().IsNotNull())
                {
                    return true;
                }

                // 3) Check if field is a dirty relationship push field
                if (_dirtyRelationshipPushFields.Where(daf => daf.FieldName == fieldName).FirstOrDefault().IsNotNull())
                {
                    return true;
                }

                return false;
            }


            // Even if there is nothing being validated, the Required field errors 
            // must be generated so that a database write attempt can be blocked 
            // if it contains a NULL value. 

            private void ProcessRequiredRules()
            {
                if (OpKind != Kind.Create && OpKind != Kind.Update)
                    return;

                var expressions = OverrideRules == null ? Rules.RequiredExpressions : MetadataUtils.MergeReadOrRequiredExpressions(_sessionContext, Table.TableRef, Rules.RequiredExpressions, OverrideRules.Required, false, OverrideRules.RequiredCompleteOverride);

                foreach (var rule in expressions)
                {
                    var fieldName = rule.Key;
                    var value = rule.Value;
                    var fieldNameToCheck = fieldName;

                    if (!Table.Fields.TryGetValue(fieldName, out var fMeta))
                    {
                        if (!fieldName.IsRelatedFieldReference())
                        {
                            FieldErrors.Add(new FieldError()
                            {
                                Message = S._S("Required rule expression field {0} doesn't exist in '{1}'.", fieldName, value.Name),
                                Name = fieldName,
                                ValidationRuleName = value.Name
                            });
                        }
                        continue;
                    }

                    // This is allowed in a Required expression is a convenience feature to 
                    // enforce that complex-linked fields are getting values. But this mean
                    // that the identifier-id has to change to enforce a linked required rule. 

                    if (!fMeta.Stored)
                    {
                        if (!fMeta.IsComplexLinkField())
                            continue;
                        else
                            fieldNameToCheck = Table.GetLinkIdFieldMeta(fieldName).FieldName;
                    }

                    // Test the expression if this op modifies a field involved in the expression 
                    // or a Required Override rule was created for the field. 

                    var override_found = OverrideRules != null && OverrideRules.Required.ContainsKey(fieldNameToCheck);

                    if (OpKind == Kind.Create || Statement.Values.ContainsKey(fieldNameToCheck) ||
                        value.FieldRefs.Any(f => f.IsRelatedFieldReference() || Statement.Values.ContainsKey(f)) || override_found)
                    {
                        if (!_transaction.EvalBooleanExpression(Id, value, value.Name))
                        {
                            _transaction.TraceRequiredRule(value.Name, this, fieldNameToCheck, evaluated: false, success: false);
                            continue;
                        }

                        bool isEmpty = ValueIsEmpty(GetValue(fieldNameToCheck, null));

                        _transaction.TraceRequiredRule(value.Name, this, fieldNameToCheck, evaluated: true, success: isEmpty);

                        if (isEmpty)
                        {
                            FieldErrors.Add(new FieldError()
                            {
                                Message = S._S("Required field {0}.{1} value must be provided.", Table.DesignerName, !string.IsNullOrEmpty(fMeta.DisplayName) ? fMeta.DisplayName : fieldNameToCheck),
                                Name = fieldNameToCheck,
                                ValidationRuleName = "NotEmpty"
                            });
                        }
                    }
                }
            }


            public void DisableValidationOfRowConditions()
            {
                IsRowConditionValidationEnabled = false;
            }



            public bool TransformToConcreteType(string concreteTableRef)
            {
                var table = Meta.Readonly.Get<ITableMetaData>(concreteTableRef, _sessionContext);

                // Confirm member type 

                if (table == null || !table.IsGroupMember() || table.GroupBaseTableRef() != Table.TableRef)
                    return false;

                // First replace the meta references 

                Table = table;
                Rules = Meta.Readonly.Get<IRuleMetaData>(concreteTableRef, _sessionContext).FilterDisabled(_sessionContext);

                // If this something like "INSERT [at TableRef] INTO ..." then obtain the 
                // concrete type and have it default overwritten by the parameter value. 

                if (Table.IsGroupMember() && Statement.FirstTable != null)
                    Statement.SetValue(table.TypeSelectorFieldRef, table.SubtypeName, null, replace: false);

                // Finally, convert the statements meta reference if it holds one. 

                Statement.ReplaceGroupTable(table);

                return true;
            }


            internal bool TryInitialize()
            {
                if ((OpKind != Kind.Create) || State >= OpState.Initialization)
                {
                    // Rules execution can occur around LinkOperation setup with a pre-initialized 
                    // ObjectOp state, so that must be allowed for an operation to pass through.

                    if (State < OpState.Initialization)
                        State = OpState.Initialized;

                    return true;

                }

                State = OpState.Initialization;
                IReadOnlyList<IFieldRule> rules = OverrideRules != null ?
                    MetadataUtils.MergeDefaultRules(Rules.DefaultValues, OverrideRules.DefaultValues) : Rules.DefaultValues;

                var defaultFields = new HashSet<string>(rules.Where(r => !r.Disable && (!_transaction.ServiceCatalogAssignNullToLinkFields ||
                                                                                        !Table.Fields.TryGetValue(r.FieldName, out var fMeta) || fMeta.Link == null))
                                                                 .Select(r => r.FieldName));

                // Test to see if an initialization value will overwrite any property values 
                // being explicitly assigned via the DataFieldValues passed into this create operation. 
                // These are keys by thier full complex field names. 

                HashSet<string> usedComplexRelationshipIdentifiers = DataFieldValues.Any() ? new HashSet<string>() : null;

                _transaction.EnsureReferredObjectsForInsert(Id, defaultFields);

                foreach (var v in DataFieldValues)
                {
                    if (Table.Fields.TryGetValue(v.Key, out var fMeta))
                    {
                        usedComplexRelationshipIdentifiers.Add(fMeta.ComplexFieldName());
                    }

                    // A null or empty string value assigned in a create statement via the Values collection 
                    // just gets ignored. Only do something if the value is not null or empty. This processing
                    // block also avoids having to test the field's nullability-rule setting which 
                    // defaults to NOT allowing null anyway. 

                    if (!v.Value.IsNullOrEmptyValue())
                    {
                        _transaction.TraceInitializeWithExternalValue(this, v.Key, v.Value);

                        if (!TrySetFieldValueInternal(v.Key, v.Value,
                            null, DependentFields.DoNone, null))
                            return false;
                    }
                }

                #region Initialization and Calculated Defaults

                // Calculated field rules are special because fields in the expression may not have been 
                // set by an initialization rule. Therefore evaluating the value will generate and empty-null
                // value during this step. Add all of the initialization rule defaults to the Values set
                // first, but add the calculation rules to the list and then evaluate those from the list
                // that still have no value afterwards. 

                // IMPORTANT: By dropping the calculated rules to the back of this pass and only evaluating
                // calculations after initialization values, it allows initialization values to contribute
                // to the computation of calculated fields. Without such dependency cycle detection, 
                // this becomes a complicated challenge. 

                List<IFieldRule> calcDefaults = new List<IFieldRule>();

                try
                {
                    _isLazyMode = false;

                    foreach (var rule in rules.Where(r => defaultFields.Contains(r.FieldName) && !DataFieldValues.ContainsKey(r.FieldName)))
                    {
                        // If a value was assigned to the property using a explicit values 
                        // collection, block init. 

                        if (usedComplexRelationshipIdentifiers != null && Table.Fields.TryGetValue(rule.FieldName, out var fMeta) &&
                            usedComplexRelationshipIdentifiers.Contains(fMeta.ComplexFieldName()))
                            continue;

                        // If this is a calculated field, skip this step and init via its calculation rule later. 

                        if (Table.CalculatedRules.TryGetValue(rule.FieldName, out var calculation) && calculation.CalculatedExpression != null)
                        {
                            calcDefaults.Add(rule);
                            continue;
                        }

                        var value = _transaction.EvalExpression(Id, rule.Expression, null, null, null, null, null, rule.Name);

                        _transaction.Trace(rule.Name, this, rule.FieldName, value);

                        if (!TrySetFieldValueInternal(rule.FieldName, value,
                                null, DependentFields.DoAll, null))
                            return false;
                    }

                    // Now, evaluate the calculated fields that have not 
                    // been assigned a value yet. 

                    foreach (var rule in calcDefaults.Where(fr => !Values.TryGetValue(fr.FieldName, out var v) || !v.HasCurrentValue))
                    {
                        var value = _transaction.EvalExpression(Id, rule.Expression, null, null, null, null, null, rule.Name);

                        _transaction.Trace(rule.Name, this, rule.FieldName, value);

                        if (!TrySetFieldValueInternal(rule.FieldName, value, null, DependentFields.DoAll, null))
                            return false;
                    }
                }
                finally
                {
                    _isLazyMode = true;
                }

                #endregion

                // If this is a group member with a discriminated union, when the object is created 
                // just go ahead and inject the subtype value. This supports the use of a SubtypeName metadata
                // attribute to be used instead of an initialization default when the metadata is for 
                // either a multi-table abstract class or an MVC view model.  

                if (Table.IsGroupMember())
                {
                    _transaction.TraceSetValue(this, Table.TypeSelectorFieldRef, Table.SubtypeName);
                    TrySetFieldValueInternal(Table.TypeSelectorFieldRef, Table.SubtypeName,
                            null, DependentFields.DoAll, null);
                }

                State = OpState.Initialized;

                // Do not test the ObjectError list here. HowTo Note: When the Initialize() function is invoked on a newly created 
                // object, its state must be set to New in the ObjectOp.State property after Initialize() returns. This 
                // allows tests to occur with the object returned if Initialize() returns false. If it is invoked on an existing 
                // object, gets tricker because id is normally assigned but it is still in an initializing state. For tests 
                // to be able to act, than New has to wait until after a Validate() call if Initializing() was called explicitly. 

                return !HasObjectErrors;
            }

            internal bool TryAssignConstraintField(bool isForSave, Transaction.LinkOp.Kind linkOpKind, ObjectOp parentOp, string fkFieldName, string fkCategoryFieldName,
                                                   bool isParentMaster, SaveResponseErrors errors)
            {
                #region Obtain Master and Dependent Objects
                // Set the constraint values of the subordinate field (e.g.: detail) model with the owning (e.g.: master) model ID. 
                // If the parent is marked as the master, then use its ID on the dependent object model. This means that the cardinality
                // will be either one-to-one or one-to-many, and the parent object (e.g.: employee) is the owner; while the dependent 
                // object (e.g.: address) is owned by the parent object (e.g.: if the employee object is deleted all of its address object
                // will also be deleted). On the other hand if the parent is not marked as the master, then the dependent object model
                // (e.g. order-line) becomes the owner updating the owner ID (e.g. order) in the parent (e.g.: master) model; this is a 
                // many-to-one cardinality where the dependent object (e.g.: child) depends reference to the parent (e.g.: master) 
                // object becomes a foreign key honly for the sake of representing the owning part of the composition, the parent object 
                // can exiss with or withouth its depending objects (e.g. a product id without any reference to an order). 

                ObjectOp master = isParentMaster ? this : parentOp;
                ObjectOp dependent = isParentMaster ? parentOp : this;

                if (fkFieldName == null || !master.Table.Fields.TryGetValue(fkFieldName, out var fMeta))
                {
                    errors.AddErrors(S._S("Attempt to update {0}-operation constraint values between {1} and {2} failed because the foreign-key field {3} was not found in the latter.",
                        linkOpKind, dependent.Table.DesignerName, master.Table.DesignerName, fkFieldName));
                    return false;
                }

                // Constraint fields that access a complex relationship must reference the id value. 
                // The test below this corrects for that. 

                if (fMeta.IsComplexField() && !fMeta.IsComponentIdField())
                    fkFieldName = fMeta.IdFieldName();

                string masterId = null;
                string masterName = null;

                if (linkOpKind == Transaction.LinkOp.Kind.Link)
                {
                    masterId = dependent.RealId ?? dependent.Id; // this must be technically be = this in this case 
                    masterName = dependent.Table.DesignerName;
                }
                #endregion

                if (!master.TryGetFieldValue(fkFieldName, out var fv) || !fv.HasCurrentValue || masterId != (string)fv.Current)
                {
                    _transaction.TraceSetValue(master, fkFieldName, masterId);
                    master.TrySetFieldValueInternal(fkFieldName, masterId, null,
                            DependentFields.DoAll, null);
                }

                if (fkCategoryFieldName != null)
                {
                    if (!master.TryGetFieldValue(fkCategoryFieldName, out fv) || !fv.HasCurrentValue || masterName != (string)fv.Current)
                    {
                        _transaction.TraceSetValue(master, fkCategoryFieldName, masterName);
                        master.TrySetFieldValueInternal(fkCategoryFieldName, masterName, null,
                            DependentFields.DoAll, null);
                    }
                }

                return !HasObjectErrors;
            }
        }
    }
}
