/*
 * Translates parsed OData query options into an ObjectQueryDefinition: $select becomes a field
 * list, $filter a tree of rules, $orderby sort entries and $top a row limit. MapODataQuery drives
 * the translation, and MapNode walks the filter tree recursively. MapComparison and
 * MapFunctionCall build the leaf rules, using Unwrap to strip conversions and ToText to render
 * constants without regard to culture. Unsupported filter shapes throw NotSupportedException
 * rather than being dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.UriParser;
using SaaS.WebUI.MetaObject;
using ServiceManager.ODataQueryMapper.Interfaces;

namespace ServiceManager.ODataQueryMapper
{
    public class ODataQueryMapper : IODataQueryMapper
    {
        public ObjectQueryDefinition MapODataQuery(ODataQueryOptions queryOptions)
        {
            if (queryOptions == null)
            {
                throw new ArgumentNullException("queryOptions");
            }

            // Starts as select-all with an empty rule list, and an absent $select, $filter or
            // $orderby leaves these defaults in place.
            var definition = new ObjectQueryDefinition
            {
                Select = new ObjectQueryDefinition.SelectClass { All = true },
                Where = new List<ObjectQueryDefinition.RuleClass>()
            };

            var selectExpand = queryOptions.SelectExpand == null ? null : queryOptions.SelectExpand.SelectExpandClause;
            // AllSelected false means an explicit $select. Only items whose path ends in a plain
            // property are kept, so a selected item ending in a navigation segment adds no field.
            if (selectExpand != null && !selectExpand.AllSelected)
            {
                definition.Select.All = false;
                foreach (var item in selectExpand.SelectedItems.OfType<PathSelectItem>())
                {
                    var property = item.SelectedPath.LastSegment as PropertySegment;
                    if (property != null)
                    {
                        definition.Select.Fields.Add(new ObjectQueryDefinition.FieldClass { Name = property.Property.Name });
                    }
                }
            }

            if (queryOptions.Filter != null && queryOptions.Filter.FilterClause != null)
            {
                // The whole filter becomes one root rule joined with AND, with any nested groups
                // hanging beneath it.
                definition.Where.Add(MapNode(queryOptions.Filter.FilterClause.Expression, "AND"));
            }

            if (queryOptions.OrderBy != null)
            {
                // Only property-based sort keys are mapped, and other order-by node kinds are
                // skipped without error.
                foreach (var node in queryOptions.OrderBy.OrderByNodes.OfType<OrderByPropertyNode>())
                {
                    definition.OrderBy.Add(new ObjectQueryDefinition.OrderByClass
                    {
                        Name = node.Property.Name,
                        Direction = node.Direction == OrderByDirection.Descending ? "DESC" : "ASC"
                    });
                }
            }

            // Top is copied only when $top is given; otherwise the definition keeps its default.
            if (queryOptions.Top != null)
            {
                definition.Top = queryOptions.Top.Value;
            }

            return definition;
        }

        /// <summary>
        /// Each rule's Join holds the operator linking it to its siblings. For "a eq 1 and (b eq 2
        /// or c eq 3)", the root group joins AND, with children a (AND) and a group (AND) whose
        /// children b and c carry OR.
        /// </summary>
        private static ObjectQueryDefinition.RuleClass MapNode(SingleValueNode node, string join)
        {
            node = Unwrap(node);
            var binary = node as BinaryOperatorNode;
            if (binary != null)
            {
                if (binary.OperatorKind == BinaryOperatorKind.And || binary.OperatorKind == BinaryOperatorKind.Or)
                {
                    string innerJoin = binary.OperatorKind == BinaryOperatorKind.And ? "AND" : "OR";
                    return new ObjectQueryDefinition.RuleClass
                    {
                        Join = join,
                        Rules = new List<ObjectQueryDefinition.RuleClass> { MapNode(binary.Left, innerJoin), MapNode(binary.Right, innerJoin) }
                    };
                }

                return MapComparison(binary, join);
            }

            var call = node as SingleValueFunctionCallNode;
            // Only startswith and contains are handled here; any other function, such as endswith,
            // reaches the NotSupportedException below.
            if (call != null && (call.Name == "startswith" || call.Name == "contains"))
            {
                return MapFunctionCall(call, join);
            }

            // node.Kind names the unsupported shape, for example a bare boolean property used as
            // the whole filter.
            throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "The OData filter node '{0}' is not supported.", node.Kind));
        }

        // the query's "->" condition is LIKE '%value%' (contains); it has no begins-with, so startswith is the range from the value
        // (in lower case: text compares without case) up to the value with its last letter raised by one
        private static ObjectQueryDefinition.RuleClass MapFunctionCall(SingleValueFunctionCallNode call, string join)
        {
            // Conversions are stripped from the arguments so that a cast property or constant
            // still matches the expected node types.
            var arguments = call.Parameters.OfType<SingleValueNode>().Select(Unwrap).ToList();
            var property = arguments[0] as SingleValuePropertyAccessNode;
            var constant = arguments[1] as ConstantNode;
            if (property == null || constant == null || constant.Value == null)
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Only {0}(property, constant) is supported in $filter.", call.Name));
            }

            string text = ToText(constant.Value);
            // An empty prefix skips the range and falls through to a contains rule on the empty
            // text.
            if (call.Name == "startswith" && text.Length > 0)
            {
                text = text.ToLowerInvariant();
                return new ObjectQueryDefinition.RuleClass
                {
                    Join = join,
                    Rules = new List<ObjectQueryDefinition.RuleClass>
                    {
                        new ObjectQueryDefinition.RuleClass { Join = "AND", Field = property.Property.Name, Condition = ">=", Value = text },
                        new ObjectQueryDefinition.RuleClass { Join = "AND", Field = property.Property.Name, Condition = "<", Value = text.Substring(0, text.Length - 1) + (char)(text[text.Length - 1] + 1) }
                    }
                };
            }

            return new ObjectQueryDefinition.RuleClass
            {
                Join = join,
                Field = property.Property.Name,
                Condition = "->",
                Value = text
            };
        }

        /// <summary>
        /// The property may stand on either side, and swapped records that it was on the right so
        /// the operator can be mirrored.
        /// </summary>
        private static ObjectQueryDefinition.RuleClass MapComparison(BinaryOperatorNode binary, string join)
        {
            var left = Unwrap(binary.Left);
            var right = Unwrap(binary.Right);
            var property = left as SingleValuePropertyAccessNode;
            var constant = right as ConstantNode;
            bool swapped = false;
            if (property == null)
            {
                property = right as SingleValuePropertyAccessNode;
                constant = left as ConstantNode;
                swapped = true;
            }

            // Property-to-property comparisons and computed operands, such as "Price add 1 gt 5",
            // end here.
            if (property == null || constant == null)
            {
                throw new NotSupportedException("Only comparisons between a property and a constant are supported in $filter.");
            }

            string condition;
            // A null constant maps eq to condition "0" and ne to "!0", and any ordering comparison
            // with null is rejected.
            if (constant.Value == null)
            {
                if (binary.OperatorKind == BinaryOperatorKind.Equal)
                {
                    condition = "0";
                }
                else if (binary.OperatorKind == BinaryOperatorKind.NotEqual)
                {
                    condition = "!0";
                }
                else
                {
                    throw new NotSupportedException("Only eq and ne can be used with null in $filter.");
                }
            }
            else
            {
                condition = Operator(binary.OperatorKind, swapped);
            }

            return new ObjectQueryDefinition.RuleClass
            {
                Join = join,
                Field = property.Property.Name,
                Condition = condition,
                Value = ToText(constant.Value)
            };
        }

        /// <summary>
        /// Mirroring keeps the meaning when the constant came first: "5 lt Age" means Age &gt; 5,
        /// so LessThan with swapped returns "&gt;". Eq and ne are symmetric and never change.
        /// </summary>
        private static string Operator(BinaryOperatorKind kind, bool swapped)
        {
            switch (kind)
            {
                case BinaryOperatorKind.Equal:
                    return "=";
                case BinaryOperatorKind.NotEqual:
                    return "!=";
                case BinaryOperatorKind.GreaterThan:
                    return swapped ? "<" : ">";
                case BinaryOperatorKind.GreaterThanOrEqual:
                    return swapped ? "<=" : ">=";
                case BinaryOperatorKind.LessThan:
                    return swapped ? ">" : "<";
                case BinaryOperatorKind.LessThanOrEqual:
                    return swapped ? ">=" : "<=";
                default:
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "The OData operator '{0}' is not supported.", kind));
            }
        }

        /// <summary>
        /// Strips ConvertNode wrappers to any depth and returns the first node that is not a
        /// conversion, so a node without a wrapper comes back unchanged.
        /// </summary>
        private static SingleValueNode Unwrap(SingleValueNode node)
        {
            var convert = node as ConvertNode;
            while (convert != null)
            {
                node = convert.Source;
                convert = node as ConvertNode;
            }

            return node;
        }

        /// <summary>
        /// Renders constants the same under any culture, so 1.5 stays "1.5". A DateTimeOffset is
        /// shifted to UTC before round-trip formatting, a DateTime is formatted with its own Kind,
        /// and bools come out in lower case.
        /// </summary>
        private static string ToText(object value)
        {
            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
