/*
 * Plain data carriers for validation lists, role choices and field validation settings, made up
 * mostly of public fields with no logic. NameDisplayPair and its role subclass hold a name
 * alongside its display text. The validation definitions name the table, the display, sort and
 * store fields, the sort direction and an optional condition. FieldValidationTable adds JSON hooks
 * so that its interface-typed Condition is read back as the concrete ExpressionMetaData class.
 */
using JsonReadWrite;
using Newtonsoft.Json;

namespace DataLayer
{
    public class NameDisplayPair
    {
        public string Name;
        public string DisplayName;

        /// <summary>
        /// The order is fixed: name first, then display name.
        /// </summary>
        public string[] toStringArray() => new[] {Name, DisplayName};
    }

    public class ValidationListRuntimeDefinition
    {
        public string ValidationDefId;
        public string Name;
        public string DisplayName;
        public string TableRef;
        public string DisplayField;
        public string SortField;
        public string StoreField;
        public MetaDataDefinition.OrderByDirection SortDirection;
        public MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData Condition;
        public MetaDataDefinition.Revisions.R1.ValidationListSource Source;
        public bool Translated;
        public bool SkipConstraintCondition;
        public bool AutoSelectSingleValue;
    }

    
    public class RoleDataNameDisplayPair : NameDisplayPair
    {
        public string RecId;
        public bool EnableNewUI;
        public bool SelfServiceRole;
        public bool EnableNewSSLandingPage;
        public bool SSExtendedRole;
        public bool EnableMobileAnalystUI;
    }

    //For performance reasons this class is realized as a reference type - a class. It should not be copied - passed by value.
    public class FieldValidationTable
    {
        public string ValidationDefId;
        public string ValidationTableRef;
        public string ValidatedIdFieldRef;
        public string StoreFieldRef;
        public string DisplayFieldRef;
        public string SortFieldRef;
        public MetaDataDefinition.OrderByDirection SortDirection;
        public bool Enforced;
        /// <summary>
        /// Both attributes exist because an interface type cannot be created during
        /// deserialization. The converter and the resolver both name ExpressionMetaData as the
        /// concrete type.
        /// </summary>
        [TypeResolver(Type = typeof(FieldValidationTable), Method = nameof(ResolveConditionType))]
        [JsonConverter(typeof(JsonReadWrite.Converters.InterfacePropertyResolver<MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData, MetaDataDefinition.Revisions.R1.ExpressionMetaData>))]
        public MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData Condition;
        public bool SkipConstraintCondition;
        public bool AutoSelectSingleValue { get; set; }

        /// <summary>
        /// Resolver named by the TypeResolver attribute. It swaps the member type only when the
        /// requested type is exactly the expression interface, and leaves every other member as it
        /// is.
        /// </summary>
        public static void ResolveConditionType(object eventSource, JsonReadWrite.TypedObjectJsonSink.ResolveTypeArgs args)
        {
            if (args.ActualMemberType == typeof(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData))
            {
                args.ActualMemberType = typeof(MetaDataDefinition.Revisions.R1.ExpressionMetaData);
            }
        }
    }
}
