/*
 * Validates a field selection, meaning a field name with an optional container and optional
 * qualifiers, and returns the expression type of the field. The container is resolved recursively
 * through CheckExpression2, or from the status's current table when there is none. A field is
 * looked up only when the container is a business object that is neither an object reference nor
 * given with a subtype selector. A missing field produces suggestions and is added to
 * status.missingFields. A validated field whose list table is a pure validation object gets its
 * list data and metadata attached to the result type. At most one qualifier is accepted. :original
 * and :current are only scope-checked, while :language can record a culture on the result.
 */
using System.Collections.Generic;
using DataLayer.Localization;
using System.Linq;
using System;
using DataLayer.Revisions.R1.ActionEngine.ActionRuleExpressions;
using MetaDataDefinition.Revisions.R1.Actions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Reporting;
using Revisions.R1.Administration;
using ServiceManager.CentralConfig.Contract;
using ServiceManager.Shared.Utilities;
namespace DataLayer.Expressions
{
    public partial class ExpressionValidator
    {
        /// <summary>
        /// Returns Any on any failure, so callers can keep checking without cascading errors. On
        /// success, the result holds the field's mapped expression type.
        /// </summary>
        private TypedValue CheckSelection(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status, bool not = false)
        {
            var sel = (SelectionNode)node;

            String selName = sel.Selector;
            TypedValue containerType = null;

            if (sel.Container == null)
            {
                containerType = GetDefaultContext(status);
            }
            else
            {
                // The container must produce a business object. If it produces Any, the selection
                // also gives Any without a further message.
                containerType = CheckExpression2(sel.Container, fieldRefs, TypeDescriptor.BusinessObject, status);
            }

            TypedValue res;
            if (containerType.Type.ExpressionType == HEATExpressionType.BusinessObject)
            {

                // A selection whose container is an object reference is not supported here, and it
                // yields Any with a warning.
                if (sel.Container != null && sel.Container.Kind == NodeKind.ObjectReference)
                {
                    status.AddWarning(node, S._S("Object selectors, such as <code>{0}</code> are not supported in this kind of expression.", sel.Selector));
                    res = TypeDescriptor.Any;
                }
                else if (sel.SubSelector != null)
                {
                    status.AddWarning(node, S._S("Subtype selectors, <code>{0}.{1}</code>, are not supported in this expression.", sel.Selector, sel.SubSelector));
                    res = TypeDescriptor.Any;
                }
                else
                {
                    IValidationListDefinition validationListDefinition = null;
                    IValidatedFieldMetaData validationFieldMetaData = null;

                    ITableMetaData table = containerType.Type.TableMetaData;

                    // The out parameter replaces table with the table where the selector resolved,
                    // using the status's field resolvers. When it comes back null, the error names
                    // the form and no suggestions are built.
                    IFieldMetaData field = ExpressionParser2.GetObjectField(table, status.fieldResolvers, sel.Selector, out table, status.context);
                    if (field == null)
                    {
                        // Candidates are every field key, plus each display name that differs from
                        // its key once spaces are removed. Matching ignores spaces. A display-name
                        // candidate is shown with its key, for example ("Owner Team Name",
                        // "OwnerTeam") shows as "OwnerTeam (Owner Team Name)".
                        status.AddError(node, S._S("<code>{0}</code> is not a field of <code>{1}</code>{2}", selName,
                            table == null ? S._S("form") : table.TableRef,
                            table == null ? null : ExpressionSuggestions.DoYouMean(sel.Selector, table.Fields.Select(f=>Tuple.Create<string, string>(f.Key,null)).Concat(
                            table.Fields.Where(g => g.Key != g.Value.DisplayName.Replace(" ", "")).Select(f=> Tuple.Create(f.Value.DisplayName, f.Key))),
                            status, v => v.Item1, t => t.Replace(" ", ""), v => v.Item2 == null ? v.Item1 : $"{v.Item2} ({v.Item1})")));

                        // A missing field is recorded as "TableRef.Selector" when the table is
                        // known, and as the bare selector otherwise.
                        if (table != null)
                        {
                            status.missingFields.Add(table.TableRef + "." + selName);
                        }
                        else
                        {
                            status.missingFields.Add(selName);
                        }
                        res = TypeDescriptor.Any;
                    }
                    else
                    {
                        // The field's data type is mapped to an expression type. Validation-list
                        // details may be added to this type next.
                        res = new TypeDescriptor { ExpressionType = ExpressionParser2.ToMetadataExpressionType(field.DataType) };

                        // Find out, whether this field is a validated field
                        if (table != null && table.ValidatedFields != null && table.ValidatedFields.TryGetValue(sel.Selector, out validationFieldMetaData))
                        {
                            // The validator definition is looked up only for validated fields of a
                            // known table. The list table's PureValidationObject flag decides
                            // whether to attach its data.
                            validationListDefinition = status.Registry.Get<IValidationListDefinition>(validationFieldMetaData.ValidatorRef, status.context, outerConnection: status.outerConnection);
                            if (validationListDefinition != null && status.Registry.Get<ITableMetaData>(validationListDefinition.TableRef, status.context, outerConnection: status.outerConnection).PureValidationObject)
                            {
                                // The reference object is actually stored in form and not in a separate table
                                var tableData = ValidationListDataController.GetValidationListDataWithoutCondition(table.TableRef, sel.Selector, "", null, status.context);
                                // Now store result in the field definition
                                res.Type.ValidatedFieldMetaData = validationFieldMetaData;
                                // Attaching the list data and the validated-field metadata to the
                                // result type lets later checks use the list values without
                                // another lookup.
                                res.Type.ValidationListClientDataContainer = tableData;
                            }
                        }

                    }
                    // Only the first qualifier is processed. A second one is reported and ends the
                    // loop, so any qualifiers after it are not examined.
                    if (sel.Qualifiers != null)
                    {
                        int i = 1;
                        foreach (QualifierNode q in sel.Qualifiers)
                        {
                            if (i++ > 1)
                            {
                                status.AddError(q, S._S("The field <code>{0}</code> can have only a single qualifier.", sel.Selector));
                                break;
                            }
                            // Qualifier names are lowercased, so matching ignores case. The
                            // unknown-qualifier error repeats the name exactly as written.
                            var qn = q.QualifierName.ToLower();
                            string qname = ":" + qn;

                            switch (qn)
                            {
                                case "original":
                                    ExpressionFunction.ValidateConstruct(q, qname, "qualifier", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None);
                                    break;
                                case "language":
                                    // The qualifier is useful when the field itself is
                                    // localizable, or when the display field of its validation
                                    // list is. If neither is, it draws a warning but is still
                                    // processed.
                                    bool stillNeedsLanguageQualifier = field != null && field.IsLocalizable;
                                    if (validationListDefinition != null)
                                    {
                                        IFieldMetaData displayField = ExpressionParser2.GetObjectField(status.Registry.Get<ITableMetaData>(validationListDefinition.TableRef, status.context, outerConnection: status.outerConnection), status.fieldResolvers, validationListDefinition.DisplayValue.FieldRef, status.context);
                                        stillNeedsLanguageQualifier |= displayField.IsLocalizable;
                                    }

                                    if (!stillNeedsLanguageQualifier)
                                    {
                                        status.AddWarning(q, S._S("<code>{0}</code> is not localized.  The :language qualifier is ignored.", sel.Selector));
                                    }

                                    // The :language qualifier is accepted only on Text fields. For
                                    // any other type the error is added to the whole selection
                                    // node, and no culture is set.
                                    if (res.Type != TypeDescriptor.Text)
                                    {
                                        status.AddError(node, S._S("<code>{0}</code> is not a Text field.  Only a Text field reference can have the :language qualifier.", sel.Selector));
                                    }
                                    else
                                    {
                                        if (q.Arguments != null && q.Arguments.Count > 0)
                                        {
                                            ExpressionFunction.ValidateConstruct(q, ":language", "qualifier", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None);
                                            // Exactly one argument names a language. Two or more
                                            // are an error, and the arguments are not checked.
                                            if (q.Arguments.Count > 1)
                                            {
                                                status.AddError(q, S._S("The language qualifier of the field <code>{0}</code> must have 0 or 1 arguments.", sel.Selector));
                                            }
                                            else
                                            {
                                                // The argument must be Text. Only a compile-time
                                                // constant value can be checked against the
                                                // supported cultures.
                                                var l = CheckExpression2(q.Arguments[0], fieldRefs, TypeDescriptor.Text, status);
                                                if (l.IsCTE)
                                                {
                                                    // Check that the referenced language exists
                                                    var cultures = LocalizationUtils.GetSupportedCultures(false, status.context);
                                                    // Culture ids are compared exactly with the argument
                                                    // value.
                                                    List<CultureRecord> foundCultures = cultures.Where(cult => cult.CultureId == (string)l.Value).ToList();
                                                    if (foundCultures.Count() == 0)
                                                    {
                                                        status.AddError(q, S._S("The :language qualifier of field <code>{0}</code> specifies an unknown language {1}{2}", sel.Selector, (string)l.Value, ExpressionSuggestions.DoYouMean((string)l.Value, cultures.Select(cult => cult.CultureId), status)));
                                                    }
                                                    else if (!foundCultures[0].Enabled)
                                                    {
                                                        status.AddError(q, S._S("The :language qualifier of field <code>{0}</code> specifies a language {1} which is not enabled.", sel.Selector, (string)l.Value));
                                                    }

                                                    // The culture is recorded even after an
                                                    // unknown-language or disabled-language error,
                                                    // because those errors do not stop this step.
                                                    res = new TypedValue(res);
                                                    res.Type.ValidationListCulture = (string)l.Value;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            ExpressionFunction.ValidateConstruct(q, qname, "qualifier", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None);
                                            res = new TypedValue(res);
                                            // Without an argument, the qualifier records the
                                            // culture "current".
                                            res.Type.ValidationListCulture = "current";
                                        }
                                    }
                                    break;
                                case "current":
                                    ExpressionFunction.ValidateConstruct(q, qname, "qualifier", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None);
                                    break;
                                default:
                                    // Any other name is an error. The result type is left as it
                                    // is.
                                    status.AddError(q, S._S("Unknown qualifier :{0} of field <code>{1}</code>.  The supported qualifiers are :current, :original, and :language.", q.QualifierName, sel.Selector));
                                    break;
                            }
                        }
                    }
                }
            }
            else if (containerType.Type == TypeDescriptor.Any)
            {
                // An Any container passes through without a message.
                res = TypeDescriptor.Any;
            }
            else
            {
                // Containers of any other type draw a warning, not an error, and give Any.
                status.AddWarning(node, S._S("Invalid context for related object selector <code>{0}</code>.", sel.Selector));
                res = TypeDescriptor.Any;
            }

            return res;
        }
    }
}
