/*
 * Describes the type of an expression value and pairs that type with a value. A TypeDescriptor
 * holds an expression type, whose bits ToString splits into separate names, along with a
 * sub-expression flag, a list element type, table metadata, nullability and validation data.
 * Shared static descriptors cover the common types. ListOf, ValueOnlyTypeDescriptor and
 * SupplyValidationInfo build new descriptors and do not change the one they are called on.
 * Equality and AreCompatible look at only part of a descriptor's fields and recurse into list
 * element types. TypedValue adds a value, CTE and error flags and a replacement node, and a
 * descriptor converts to it implicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Shared.Collections.Extensions;
using ServiceManager.MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions
{
    public sealed class TypeDescriptor
    {
        /// <summary>
        /// ToString treats this as a set of bits, so one descriptor can stand for several types at
        /// once, for example Number together with Text.
        /// </summary>
        public HEATExpressionType ExpressionType;
        public bool IsSubExpression;
        public bool IsCTERequired;
        public TypeDescriptor ElementType;
        public ITableMetaData TableMetaData;
        public bool IsNullable;
        public IValidatedFieldMetaData ValidatedFieldMetaData;
        public ValidationListClientDataContainer ValidationListClientDataContainer;
        public string ValidationListCulture;

        /// <summary>
        /// Any must be declared before List, because the List constructor reads Any as its default
        /// element type; if the order were swapped, List.ElementType would be null.
        /// </summary>
        public static readonly TypeDescriptor Boolean = new TypeDescriptor(HEATExpressionType.Boolean);
        public static readonly TypeDescriptor Any = new TypeDescriptor(HEATExpressionType.Any);
        public static readonly TypeDescriptor Default = new TypeDescriptor(HEATExpressionType.Default);
        public static readonly TypeDescriptor Null = new TypeDescriptor(HEATExpressionType.Null);
        public static readonly TypeDescriptor Number = new TypeDescriptor(HEATExpressionType.Number);
        public static readonly TypeDescriptor Text = new TypeDescriptor(HEATExpressionType.Text);
        public static readonly TypeDescriptor DateTime = new TypeDescriptor(HEATExpressionType.DateTime);
        public static readonly TypeDescriptor DateTimeInterval = new TypeDescriptor(HEATExpressionType.DateTimeInterval);
        public static readonly TypeDescriptor Currency = new TypeDescriptor(HEATExpressionType.Currency);
        public static readonly TypeDescriptor List = new TypeDescriptor(HEATExpressionType.List);
        public static readonly TypeDescriptor RegularExpression = new TypeDescriptor(HEATExpressionType.RegularExpression);
        public static readonly TypeDescriptor BusinessObject = new TypeDescriptor(HEATExpressionType.BusinessObject);
        public static readonly TypeDescriptor Guid = new TypeDescriptor(HEATExpressionType.Guid);
        /// <summary>
        /// String, Numeric and Object are separate instances from Text, Number and Any, but ==
        /// compares fields, so each pair still compares equal.
        /// </summary>
        public static readonly TypeDescriptor String = new TypeDescriptor(HEATExpressionType.Text);
        public static readonly TypeDescriptor Numeric = new TypeDescriptor(HEATExpressionType.Number);
        public static readonly TypeDescriptor Object = new TypeDescriptor(HEATExpressionType.Any);

        public TypeDescriptor()
        { }

        public TypeDescriptor(HEATExpressionType expressionType, bool isSubExpression = false, bool isNullable = true, bool cteRequired = false)
        {
            ExpressionType = expressionType;
            IsSubExpression = isSubExpression;
            IsCTERequired = cteRequired;
            TableMetaData = null;
            IsNullable = isNullable;
            ValidatedFieldMetaData = null;
            ValidationListClientDataContainer = null;
            ValidationListCulture = null;
            // A list built without a stated element type gets the shared Any descriptor as its
            // element type, which AreCompatible then matches against any other element type.
            ElementType = expressionType == HEATExpressionType.List ? Any : null;
        }

        /// <summary>
        /// Copies the reference in every field, so the copy and the source share one ElementType
        /// and one TableMetaData object.
        /// </summary>
        public TypeDescriptor(TypeDescriptor td)
        {
            ExpressionType = td.ExpressionType;
            ElementType = td.ElementType;
            IsSubExpression = td.IsSubExpression;
            IsCTERequired = td.IsCTERequired;
            TableMetaData = td.TableMetaData;
            IsNullable = td.IsNullable;
            ValidatedFieldMetaData = td.ValidatedFieldMetaData;
            ValidationListClientDataContainer = td.ValidationListClientDataContainer;
            ValidationListCulture = td.ValidationListCulture;
        }

        /// <summary>
        /// Returns a non-nullable list whose element type is this instance itself, not a copy of
        /// it.
        /// </summary>
        public TypeDescriptor ListOf()
        {
            return new TypeDescriptor(HEATExpressionType.List, isNullable: false)
            {
                ElementType = this
            };
        }

        /// <summary>
        /// The CTE flag and the three validation fields are left out, so they take false and null.
        /// </summary>
        public static TypeDescriptor ValueOnlyTypeDescriptor(TypeDescriptor td)
        {
            return new TypeDescriptor
            {
                ExpressionType = td.ExpressionType,
                ElementType = td.ElementType,
                IsSubExpression = td.IsSubExpression,
                TableMetaData = td.TableMetaData,
                IsNullable = td.IsNullable
            };
        }

        /// <summary>
        /// Returns this same instance when tdValid has no validated field metadata; otherwise
        /// returns a copy of this that carries all three validation fields from tdValid.
        /// </summary>
        public TypeDescriptor SupplyValidationInfo(TypeDescriptor tdValid)
        {
            return tdValid.ValidatedFieldMetaData is null
                ? this
                : new TypeDescriptor(this)
                {
                    ValidatedFieldMetaData = tdValid.ValidatedFieldMetaData,
                    ValidationListClientDataContainer = tdValid.ValidationListClientDataContainer,
                    ValidationListCulture = tdValid.ValidationListCulture
                };
        }

        /// <summary>
        /// Nullability, table metadata, the CTE flag and validation data are ignored here. Element
        /// types are compared with ==, which calls this method again, so Number.ListOf() ==
        /// Numeric.ListOf() is true.
        /// </summary>
        public bool Equals(TypeDescriptor other)
        {
            return other != null && ExpressionType == other.ExpressionType
                && IsSubExpression == other.IsSubExpression
                && (ExpressionType != HEATExpressionType.List || ElementType == other.ElementType);
        }

        public static bool operator ==(TypeDescriptor left, TypeDescriptor right)
        {
            // Two nulls are equal, and null never equals a non-null descriptor.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(TypeDescriptor left, TypeDescriptor right)
        {
            return ReferenceEquals(left, null) ? !ReferenceEquals(right, null) : !left.Equals(right);
        }

        /// <summary>
        /// The match is case-sensitive and covers only these four names. Any other string, such as
        /// "Currency" or "text", gives null.
        /// </summary>
        public static TypeDescriptor FromString(string type)
        {
            return type switch
            {
                "Boolean" => Boolean,
                "DateTime" => DateTime,
                "Number" => Number,
                "Text" => Text,
                _ => null,
            };
        }

        /// <summary>
        /// Lists match only lists whose element types are compatible, checked recursively; the
        /// list's own sub-expression flags are not compared. So a List base rejects an Any
        /// proposal, while an Any base accepts a List.
        /// </summary>
        public bool AreCompatible(TypeDescriptor t2)
        {
            var baseType = ExpressionType;
            var proposedType = t2.ExpressionType;

            if (baseType == HEATExpressionType.List)
            {
                return
                    proposedType == HEATExpressionType.List &&
                    ElementType != null &&
                    t2.ElementType != null &&
                    ElementType.AreCompatible(t2.ElementType);
            }

            // Types match when they are equal or when either side is Null or Any. A combined bit
            // value matches only the same combination, and the sub-expression flags must also be
            // equal.
            return (baseType == proposedType || baseType == HEATExpressionType.Null || proposedType == HEATExpressionType.Null || baseType == HEATExpressionType.Any || proposedType == HEATExpressionType.Any)
                && IsSubExpression == t2.IsSubExpression;
        }

        /// <summary>
        /// Checks in order of priority: business-object metadata, then sub-expression, then Any,
        /// then the individual type bits.
        /// </summary>
        public override string ToString()
        {
            if (!(TableMetaData is null))
            {
                return $"{TableMetaData.DesignerName} business object";
            }

            if (IsSubExpression)
            {
                return $"{ExpressionType}-valued expression";
            }

            if (ExpressionType == HEATExpressionType.Any)
            {
                return "Any";
            }

            // Keeps each nonzero enum value whose bits are all set in ExpressionType, then joins
            // them with "," and "or" using JoinAsTextualList.
            var allTypes = ((HEATExpressionType[])Enum.GetValues(typeof(HEATExpressionType)))
                .Where(s => s != 0 && (ExpressionType & s) == s);
            return allTypes.JoinAsTextualList(x => PrimitiveType(x), ",", "or");
        }

        /// <summary>
        /// Uses the element type's ToString, so nested lists read as "List of List of Number".
        /// </summary>
        private string PrimitiveType(HEATExpressionType type)
        {
            if (type == HEATExpressionType.List && !(ElementType == null))
            {
                return "List of " + ElementType;
            }

            return type.ToString();
        }

        public string TypeName()
        {
            return ToString();
        }
    }

    public class TypedValue
    {
        public TypeDescriptor Type;
        public bool IsCTE;
        public bool HasErrors;
        public object Value;
        public ExpressionNode ReplacementNode;

        public TypedValue() { }
        /// <summary>
        /// Requires tv.Type to be non-null. The descriptor is copied, but Value and ReplacementNode
        /// stay shared with tv.
        /// </summary>
        public TypedValue(TypedValue tv)
        {
            Type = new TypeDescriptor(tv.Type);
            IsCTE = tv.IsCTE;
            HasErrors = tv.HasErrors;
            Value = tv.Value;
            ReplacementNode = tv.ReplacementNode;
        }

        /// <summary>
        /// Wraps the same descriptor instance with a null Value and both flags false.
        /// </summary>
        public static implicit operator TypedValue(TypeDescriptor td)
        {
            return new TypedValue
            {
                Type = td
            };
        }

        /// <summary>
        /// Requires Type to be set.
        /// </summary>
        public string TypeName()
        {
            return Type.ToString();
        }
    }

}
