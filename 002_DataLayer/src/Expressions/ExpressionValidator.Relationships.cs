/*
 * Validates one related-object specifier in an expression and works out which business-object type
 * it leads to. The specifier's context is resolved first: the preceding specifier is checked
 * recursively through CheckExpression2, or, when there is none, the current table from the status
 * is used. Only a business-object context goes on to the switch on RelationshipKind. That switch
 * finds the target table in one of several ways: by a relationship lookup from the context table,
 * by an absolute name, from the this, other or outer table refs held in the status, or through a
 * link field. Every problem is written to the shared status as an error, warning or info, and the
 * result becomes TypeDescriptor.Any, so specifiers and field selections that follow are not
 * checked against a wrong table. When a target table ref was found, an attached Where or Object
 * constraint is then checked in a child status, and its messages and transformation flag are
 * merged back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using Desktop.Layout;
using DataLayer.Expressions.Expression_Functions;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared.Collections.Extensions;
using ExpressionStatus = DataLayer.ExpressionStatus;
using ServiceManagerServiceCommon;
using ServiceManager.Logging;
using ServiceManager.Logging.Tracing;
using SaaS.Shared;

namespace DataLayer.Expressions
{
    public partial class ExpressionValidator
    {
        /// <summary>
        /// Casts the node to RelationshipNode without a check, so callers must pass only
        /// relationship nodes. The returned TypedValue carries the target table metadata on success
        /// and is TypeDescriptor.Any on failure.
        /// </summary>
        private TypedValue CheckRelationship(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status)
        {

            ExpressionMetaData.RelationshipNode rdnode = (ExpressionMetaData.RelationshipNode) node;
            // Only the cases that name a target table set this value. The constraint check after
            // the switch runs only when it is non-empty, so kinds that leave it null skip that
            // check.
            string current_business_object_table_ref = null;
            TypedValue relatedContextResult;
            if (rdnode.Context != null)
            {
                // A specifier chain is checked from left to right: the context is the specifier
                // before this one, and it must itself produce a business object.
                relatedContextResult = CheckExpression2(rdnode.Context, fieldRefs, TypeDescriptor.BusinessObject, status, false);
            }
            else
            {
                // With no explicit context, the specifier starts from the table that the status is
                // currently checking.
                relatedContextResult = GetDefaultContext(status);
            }

            TypedValue rdnodeResult;
            
            // Relationship resolution needs a business-object context. An Any context passes
            // through without a message; any other type gets a warning at the end.
            if (relatedContextResult.Type.ExpressionType == HEATExpressionType.BusinessObject)
            {
                ITableMetaData related_business_object_type_meta_data;
                switch (rdnode.RelationshipKind)
                {
                    case RelationshipKind.BusinessObject:

                        // The table ref joins type and subtype with '#'. For example, TypeName
                        // "Incident" and SubtypeName "Task" give "Incident#Task".
                        current_business_object_table_ref = rdnode.TypeName + '#' + rdnode.SubtypeName;
                        related_business_object_type_meta_data = status.Registry.Get<ITableMetaData>(current_business_object_table_ref, status.context, status.outerConnection);
                        if (related_business_object_type_meta_data == null)
                        {
                            // Suggestions come from the user table names, taking the first element
                            // of each entry and removing duplicates.
                            status.AddError(node, S._S("The object <code>{0}</code> specified in a related object specifier does not exist{1}", current_business_object_table_ref,
                                                        ExpressionSuggestions.DoYouMean(rdnode.TypeName, MetadataUtils.GetUserTableNames(status.context).Select(t => t[0]).Distinct(), status)));
                            rdnodeResult = TypeDescriptor.Any;
                            break;
                        }
                        // The context can be a business-object type that has no table metadata.
                        // The error is suppressed when the status says other fields should not be
                        // checked, but the result is Any either way.
                        if (relatedContextResult.Type.TableMetaData == null)
                        {
                            if (!status.doNotCheckOtherFields)
                                status.AddError(node, S._S("The relationship specifier <code>[{0}.{1}]</code> cannot be used in this context.", current_business_object_table_ref, rdnode.Tag));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else
                        {
                            // Materialized into a list because the count decides the branch and
                            // the first element is read afterwards.
                            List<TableExtension.RelationshipMatchResult> matches = relatedContextResult.Type.TableMetaData.FindRelationshipMatches(status.context, related_business_object_type_meta_data, rdnode.Tag, status.outerConnection).ToList();
                            if (matches.Count > 1)
                            {
                                //more than one relationship matches
                                string sourceTableRef = relatedContextResult.Type.TableMetaData.TableRef;
                                // A match whose source is the context table is listed as
                                // [Related.Tag]. A match from a different source table also names
                                // that source, so the user can see where each candidate comes
                                // from.
                                string matches2 = matches.JoinAsTextualList(match => match.SourceTableMeta.TableRef == sourceTableRef ? S._S(" <code>[{0}.{1}]</code>", match.RelatedTableMeta.TableRef, match.RelationshipMeta.Tag) : S._S(" <code>[{0}.{1}]</code> from <code>{2}</code>", match.RelatedTableMeta.TableRef, match.RelationshipMeta.Tag, match.SourceTableMeta.TableRef),
                                    ","
                                    , "and");
                                // When the user wrote a tag but the first match was found through
                                // an empty tag, the tag itself was not found, so this is reported
                                // as a missing tag rather than as an ambiguity.
                                if (matches[0].MatchedEmptyTag && !string.IsNullOrEmpty(rdnode.Tag))
                                {
                                    status.AddError(node, S._S("No relationship from <code>{0}</code> has the relationship tag <code>{1}</code>; possible references are {2}.", current_business_object_table_ref, rdnode.Tag, matches2));
                                }
                                else
                                {
                                    status.AddError(node, S._S("The relationship reference <code>[{0}.{1}]</code> is ambiguous; possible references are {2}.", current_business_object_table_ref, rdnode.Tag, matches2));
                                }
                                rdnodeResult = TypeDescriptor.Any;
                            }
                            else if (matches.Count < 1)
                            {
                                //no matches at all
                                if (string.IsNullOrEmpty(rdnode.Tag))
                                {
                                    // Relationship keys have the form "TableRef.Tag". Only keys
                                    // whose part before the first '.' equals the target ref are
                                    // offered, and their tag part is shown. For example,
                                    // "Incident#Task.Owner" offers "Owner".
                                    status.AddError(node, S._S("There is no relationship with an empty relationship tag from <code>{1}</code> to <code>{0}</code>{2}", current_business_object_table_ref, relatedContextResult.Type.TableMetaData.TableRef,
                                                                ExpressionSuggestions.Choices
                                                                (
                                                                    rdnode.Tag,
                                                                    relatedContextResult.Type.TableMetaData.GetAllRelationships(status.context)
                                                                        .Where(t => current_business_object_table_ref == t.Key.Substring(0, t.Key.IndexOf('.')))
                                                                        .Select(t => t.Key.Substring(t.Key.IndexOf('.') + 1)),
                                                                    status
                                                                )
                                                            )
                                                        );
                                }
                                else
                                {
                                    // For a non-empty tag, the same candidate tags are offered,
                                    // and ChoicesOrDoYouMean can also propose a near spelling of
                                    // the tag that was written.
                                    status.AddError(node, S._S("No relationship from <code>{2}</code> to <code>{0}</code> has the relationship tag <code>{1}</code>{3}", current_business_object_table_ref, rdnode.Tag, relatedContextResult.Type.TableMetaData.TableRef,
                                                                ExpressionSuggestions.ChoicesOrDoYouMean
                                                                (
                                                                    rdnode.Tag,
                                                                    relatedContextResult.Type.TableMetaData.GetAllRelationships(status.context)
                                                                        .Where(t => current_business_object_table_ref == t.Key.Substring(0, t.Key.IndexOf('.')))
                                                                        .Select(t => t.Key.Substring(t.Key.IndexOf('.') + 1)),
                                                                    status
                                                                )
                                                        )
                                                    );
                                }
                                rdnodeResult = TypeDescriptor.Any;
                            }
                            else
                            {
                                //found a match
                                TableExtension.RelationshipMatchResult match =
                                    matches[0];
                                // Exactly one match was found. Its relationship metadata decides
                                // the cardinality message below.
                                IRelationshipMetaData matchRelationshipMetaData = match.RelationshipMeta;
                                // An empty-tag reference that resolved to a tagged relationship is
                                // reported as an error. Even so, the match still produces the
                                // typed result below, so checking of later specifiers continues.
                                if (match.MatchedEmptyTag)
                                {
                                    status.AddError(node, S._S("The relationship reference <code>[{0}.]</code> has an empty tag but it refers to the relationship <code>[{0}.{1}]</code> which has an internal reference name.  This kind of reference has been deprecated and the reference must now include the internal reference name.", current_business_object_table_ref, match.RelationshipMeta.Tag));
                                }
                                // The match can connect other tables than the ones written, for
                                // example a relationship from a different source table. That is
                                // only an info, because the reference still resolves.
                                if (match.SourceTableMeta.TableRef != relatedContextResult.Type.TableMetaData.TableRef || match.RelatedTableMeta.TableRef != current_business_object_table_ref)
                                    status.AddInfo(node, S._S("The relationship reference <code>[{0}.{1}]</code> refers to the relationship <code>{2}</code> from <code>{3}</code> to <code>{4}</code>.  Make sure this is what you intend.", current_business_object_table_ref, rdnode.Tag, match.RelationshipMeta.DesignerName, match.SourceTableMeta.TableRef, match.RelatedTableMeta.TableRef));
                                // A many-valued far side is only flagged as an info, and only when
                                // the target is not the expression's other table as
                                // ExpressionLegacy judges it.
                                if (matchRelationshipMetaData.ThereCardinality == RelationshipCardinality.ManyValues && !ExpressionLegacy.IsOtherTable(current_business_object_table_ref, status))
                                {
                                    status.AddInfo(node, S._S("The relationship <code>[{0}.{1}]</code> is {2} .  Selection will fail with an ambiguous result set error if there is more than one related object.", current_business_object_table_ref, rdnode.Tag, matchRelationshipMetaData.Cardinality));
                                }
                                // The result carries the target's metadata, so the next specifier
                                // or field selection resolves against the related table.
                                rdnodeResult = new TypedValue
                                {
                                    Type = new TypeDescriptor
                                    {
                                        ExpressionType = HEATExpressionType.BusinessObject,
                                        TableMetaData = related_business_object_type_meta_data
                                    }

                                };
                            }
                        }
                        // All paths of the BusinessObject case fall through to here.
                        // current_business_object_table_ref stays set even when the table lookup
                        // failed.
                        break;
                    case RelationshipKind.AbsoluteReference:
                        // Absolute references are limited to the internal-service and server
                        // scopes. ValidateConstruct reports through the status if this expression
                        // is used outside them.
                        ExpressionFunction.ValidateConstruct(node, null, "absolute reference", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None,
                                                             ExpressionFunction.FunctionInfo.DeprecationStatus.NotDeprecated, null);
                        // The table ref is built with the same TypeName#SubtypeName form as a
                        // relationship target.
                        current_business_object_table_ref = rdnode.TypeName + '#' + rdnode.SubtypeName;
                        related_business_object_type_meta_data = status.Registry.Get<ITableMetaData>(current_business_object_table_ref, status.context, status.outerConnection);
                        // The existence check comes before the position check, so a missing table
                        // is reported even when it is also out of position.
                        if (related_business_object_type_meta_data == null)
                        {
                            status.AddError(node, S._S("The object <code>{0}</code> specified in an absolute object specifier does not exist.", current_business_object_table_ref));
                            rdnodeResult =  TypeDescriptor.Any;

                        }
                        else if (rdnode.Context != null)
                        {
                            // An absolute reference replaces the context rather than following it,
                            // so any preceding specifier is an error.
                            status.AddError(node, S._S("Absolute object references must appear first in a list of object specifiers."));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else
                        {
                            rdnodeResult = new TypedValue
                            {
                                Type = new TypeDescriptor
                                {
                                    ExpressionType = HEATExpressionType.BusinessObject,
                                    TableMetaData = related_business_object_type_meta_data
                                }

                            };
                        }
                        break;
                    // [this] must start the chain and needs a this-table ref in the status. The
                    // registry result is used as the target metadata directly.
                    case RelationshipKind.This:
                        if (rdnode.Context != null)
                        {
                            status.AddError(node, S._S("[<b>this</b>] must appear first in a list of related object specifiers."));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (status.thisTableRef == null)
                        {
                            status.AddError(node, S._S("[<b>this</b>] can only be used in the context of a business object."));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else
                        {
                            var btype = status.Registry.Get<ITableMetaData>(status.thisTableRef, status.context, status.outerConnection);
                            current_business_object_table_ref = status.thisTableRef;

                            rdnodeResult = new TypedValue
                            {
                                Type = new TypeDescriptor
                                {
                                    ExpressionType = HEATExpressionType.BusinessObject,
                                    TableMetaData = btype
                                }

                            };
                        }
                        break;
                        
                    case RelationshipKind.LinkedObject:
                    case RelationshipKind.OtherObject:
                    case RelationshipKind.ValidationList:
                        // The enum name, such as "OtherObject", is both the text in the messages
                        // and the value compared with the status designator.
                        string dname = rdnode.RelationshipKind.ToString();
                        if (rdnode.Context != null)
                        {
                            status.AddError(node, S._S("<code>[{0}]</code> must appear first in a list of related object specifiers.", dname));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (status.otherTableDesignator == null || (!dname.Equals(status.otherTableDesignator, StringComparison.InvariantCultureIgnoreCase) && (!dname.Equals("OtherObject") || !status.otherTableDesignator.Equals("LinkedObject"))))
                        {
                            status.AddError(node, S._S("<code>[{0}]</code> cannot be used in this kind of expression.", dname));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (status.otherTableRef == null)
                        {
                            // [ValidationList] with no known other table is only an info, since
                            // the table is known only at run time. The result is still Any, so
                            // nothing after it is checked.
                            if (rdnode.RelationshipKind == RelationshipKind.ValidationList)
                            {
                                status.AddInfo(node, S._S("The business object referred to by [ValidationList] cannot be determined until this pick list is used at execution time.  Therefore any following relationship specifiers and the field reference cannot be checked."));
                            }
                            else
                            {
                                status.AddError(node, S._S("<code>[{0}]</code> cannot be used in this kind of expression because no such object exists.", dname));
                            }
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else
                        {
                            // On success, the status's other table becomes both the target
                            // metadata and the ref used for a constraint.
                            var btype = status.Registry.Get<ITableMetaData>(status.otherTableRef, status.context, status.outerConnection);
                            current_business_object_table_ref = status.otherTableRef;

                            rdnodeResult = new TypedValue
                            {
                                Type = new TypeDescriptor
                                {
                                    ExpressionType = HEATExpressionType.BusinessObject,
                                    TableMetaData = btype
                                }

                            };
                        }
                        break;

                    // [Outer] follows the same rules as [this], but uses the outer table ref held
                    // in the status.
                    case RelationshipKind.Outer:
                        dname = rdnode.RelationshipKind.ToString();
                        if (rdnode.Context != null)
                        {
                            status.AddError(node, S._S("<code>[Outer]</code> must appear first in a list of related object specifiers."));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (status.outerTableRef == null)
                        {
                            status.AddError(node, S._S("<code>[Outer]</code> cannot be used in this kind of expression because no such object exists."));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else
                        {
                            var btype = status.Registry.Get<ITableMetaData>(status.outerTableRef, status.context, status.outerConnection);
                            current_business_object_table_ref = status.outerTableRef;

                            rdnodeResult = new TypedValue
                            {
                                Type = new TypeDescriptor
                                {
                                    ExpressionType = HEATExpressionType.BusinessObject,
                                    TableMetaData = btype
                                }

                            };
                        }
                        break;
                    // These kinds produce Any without any message, so later specifiers and the
                    // field reference after them are not type-checked.
                    case RelationshipKind.SelfTable:
                        rdnodeResult =  TypeDescriptor.Any;
                        break;
                    case RelationshipKind.Export:
                        rdnodeResult = TypeDescriptor.Any;
                        break;
                    case RelationshipKind.JoinTable:
                        // Only a warning, but the result is still Any.
                        status.AddWarning(node, S._S("[<b>join</b>:] is for internal use only and cannot be specified in this expression."));
                        rdnodeResult = TypeDescriptor.Any;
                        break;
                    case RelationshipKind.LinkId:
                        // The link field is looked up only when the context has table metadata.
                        // The branches below then check, in order: the field exists, it is a link
                        // field, it has a Link, the Link names a table, that table exists, and a
                        // relationship matches the link's key field.
                        ITableMetaData relContextMetatableMd = relatedContextResult.Type.TableMetaData;
                        IFieldMetaData relContextLinkField = relContextMetatableMd == null ? null : ExpressionParser2.GetObjectField(relatedContextResult.Type.TableMetaData, null, rdnode.Field, status.context);
                        if (relContextMetatableMd == null)
                        {
                            if (!status.doNotCheckOtherFields)
                                status.AddError(node, S._S("The related object specifier [<b>link</b>:<code>{0}</code>] cannot be used in this context.", rdnode.Field));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (relContextLinkField == null)
                        {
                            // Suggestions list only the link fields of the context table.
                            status.AddError(node, S._S("There is no link field <code>{0}</code> of <code>{1}</code>{2}", rdnode.Field, relContextMetatableMd.TableRef,
                                                        ExpressionSuggestions.DoYouMean(rdnode.Field, relContextMetatableMd.Fields.Where(f => f.Value.IsLinkField()).Select(k => k.Key), status)
                                                    )
                            );
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (!relContextLinkField.IsLinkField())
                        {
                            status.AddError(node, S._S("The field <code>{0}</code> of <code>{1}</code> is not a link field{2}", rdnode.Field, relContextMetatableMd.TableRef,
                                                        ExpressionSuggestions.DoYouMean(rdnode.Field, relContextMetatableMd.Fields.Where(f => f.Value.IsLinkField()).Select(k => k.Key), status)
                                                    )
                                );
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (relContextLinkField.Link == null)
                        {
                            status.AddError(node, S._S("No relationship is associated with the link field <code>{0}</code> of <code>{1}</code>.", rdnode.Field, relContextMetatableMd.TableRef));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else if (relContextLinkField.Link.LinkTableRef == null)
                        {
                            status.AddError(node, S._S("No link table is specified in the link field <code>{0}</code> of <code>{1}</code>.", rdnode.Field, relContextMetatableMd.TableRef));
                            rdnodeResult = TypeDescriptor.Any;
                        }
                        else
                        {
                            // The target ref is set before the table lookup, so an attached
                            // constraint is still checked against this ref even when the table
                            // does not exist.
                            current_business_object_table_ref = relContextLinkField.Link.LinkTableRef;
                            ITableMetaData current_business_object_table_meta_data = status.Registry.Get<ITableMetaData>(current_business_object_table_ref, status.context, status.outerConnection);
                            if (current_business_object_table_meta_data == null)
                            {
                                status.AddError(node, S._S("The object <code>{0}</code> identified by the [<b>link</b>:<code>{1}</code>] related object specifier does not exist.", current_business_object_table_ref, rdnode.Field));
                                rdnodeResult = TypeDescriptor.Any;
                            }
                            else
                            {
                                // The relationship is found by the link's id field, acting as the
                                // foreign key from the context table to the link table.
                                IRelationshipMetaData relationship = relContextMetatableMd.FindRelationshipByForeignKey(status.context, current_business_object_table_meta_data, relContextLinkField.Link.LinkIdFieldRef, status.outerConnection);
                                if (relationship == null)
                                {
                                    status.AddError(node, S._S("The relationship identified by the [<b>link</b>:<code>{0}</code>] related object specifier, [<code>{1}.{2}</code>] from object <code>{3}</code>, does not exist.", rdnode.Field, current_business_object_table_ref, rdnode.Tag, relContextMetatableMd.TableRef));
                                    rdnodeResult = TypeDescriptor.Any;
                                }
                                else
                                {
                                    // Unlike the tag-based case, a many-valued link relationship
                                    // gets a warning, because the selector will pick one object.
                                    if (relationship.ThereCardinality == RelationshipCardinality.ManyValues && !ExpressionLegacy.IsOtherTable(current_business_object_table_ref, status))
                                    {
                                        status.AddWarning(node, S._S("The link reference [<b>link</b>:<code>{3}</code>] identifies the relationship [<code>{0}.{1}</code>] (<code>{2}</code>) which is {4}.  This selector will choose a single object from among the ones available.", current_business_object_table_ref, rdnode.Tag, relationship.DesignerName, rdnode.Field, relationship.Cardinality));
                                    }
                                    rdnodeResult = new TypedValue
                                    {
                                        Type = new TypeDescriptor
                                        {
                                            ExpressionType = HEATExpressionType.BusinessObject,
                                            TableMetaData = current_business_object_table_meta_data
                                        }

                                    };
                                }
                            }
                        }

                        break;
                    case RelationshipKind.Custom:
                        rdnodeResult = TypeDescriptor.Any;
                        break;
                    case RelationshipKind.FromRelatedObjects:
                        rdnodeResult = TypeDescriptor.Any;
                        break;
                    case RelationshipKind.ToRelatedObjects:
                        rdnodeResult = TypeDescriptor.Any;
                        break;
                    // Any kind not handled above produces Any with no message.
                    default:
                        rdnodeResult = TypeDescriptor.Any;
                        break;
                }

                // check constraint
                if (rdnode.Constraint != null && !string.IsNullOrEmpty(current_business_object_table_ref))
                {
                    // Where constraints must be Boolean and Object constraints must be Text. An
                    // unknown constraint type is an error, but its expression is still checked
                    // against Any.
                    TypeDescriptor requiredConstraintType;
                    switch (rdnode.ConstraintType)
                    {
                        case ExpressionMetaData.ConstraintType.Where:
                            requiredConstraintType = TypeDescriptor.Boolean;
                            ExpressionFunction.ValidateConstruct(rdnode.Constraint, "where", "constraint", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None,
                                                                 ExpressionFunction.FunctionInfo.DeprecationStatus.NotDeprecated, null);
                            break;
                        case ExpressionMetaData.ConstraintType.Object:
                            requiredConstraintType = TypeDescriptor.Text;
                            ExpressionFunction.ValidateConstruct(rdnode.Constraint, "object", "constraint", status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server, ExpressionFunction.ImplementationRestrictions.None,
                                                                 ExpressionFunction.FunctionInfo.DeprecationStatus.NotDeprecated, null);
                            break;
                        default:
                            status.AddError(rdnode.Constraint, S._S("Invalid constraint type {0}.", rdnode.ConstraintType.ToString()));
                            requiredConstraintType = TypeDescriptor.Any;
                            break;
                    }
                    // The child status is given the target table ref, so the constraint is checked
                    // against the related table instead of the outer one. Its messages are kept
                    // apart until they are copied back.
                    ExpressionStatus.Status constraintStatus = new ExpressionStatus.Status(status, current_business_object_table_ref, status.otherTableRef);
                    var ret = CheckExpression2(rdnode.Constraint, fieldRefs, requiredConstraintType, constraintStatus, false);
                    // A replacement node is written into the parse tree only when transformations
                    // are enabled. The original status flag is raised so that the caller sees the
                    // change.
                    if (ret.ReplacementNode != null && status.doTransformations)
                    {
                        status.transformationsApplied = true;
                        rdnode.Constraint = ret.ReplacementNode;
                    }
                    
                    // Copying the messages back makes the constraint's problems part of this
                    // expression's result. OR-ing keeps any flag already set on the outer status.
                    status.CopyMessagesFrom(constraintStatus);
                    status.transformationsApplied |= constraintStatus.transformationsApplied;
                }
            }
            else if (relatedContextResult.Type == TypeDescriptor.Any)
            {
                rdnodeResult = TypeDescriptor.Any;
            }
            else
            {
                // A context of a different type is a warning, not an error.
                status.AddWarning(node, S._S("Invalid context for related object selector."));
                rdnodeResult = TypeDescriptor.Any;
            }
            return rdnodeResult;
        }

        /// <summary>
        /// Wraps the status's current table metadata as a business-object type. It serves both
        /// relationship specifiers without a context and selections without a container. If the
        /// metadata is null, the relationship check reports the specifier as unusable in this
        /// context.
        /// </summary>
        private TypedValue GetDefaultContext(ExpressionStatus.Status status)
        {
            return new TypedValue()
            {
                Type = new TypeDescriptor()
                {
                    ExpressionType = HEATExpressionType.BusinessObject,
                    TableMetaData = status.GetTableMetaData()
                }
            };
        }

        
    }
}
