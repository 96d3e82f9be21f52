/*
 * Maps CLR metadata types to MetadataType values, and reads or writes the expression literal type
 * stored as an XML attribute. Three lookup arrays, for concrete classes, for bare class names and
 * for interfaces, are turned into dictionaries when the class initializes. ToMetadataType tries
 * them in a fixed order before walking up the base-type chain or into the interfaces a type
 * implements. The two ExpressionLiteralType overloads form a pair: the setter writes a type's full
 * name into the ExpressionType attribute and the getter turns that attribute back into a Type.
 */
namespace DataLayer
{
    using SaaS.StandardizedMetadata;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public static class MetadataTypeExtensions
    {
        public static readonly string ClrTypeAttribute = "CLR_Type";
        /// <summary>
        /// Attribute read and written by both ExpressionLiteralType overloads.
        /// </summary>
        public static readonly string ExpressionTypeAttribute = "ExpressionType";

        /// <summary>
        /// Pairs one CLR type with its MetadataType; TypeRelations and InterfaceTypeRelations are
        /// arrays of these and are turned into dictionaries below.
        /// </summary>
        private struct TypeRelation
        {
            public Type ClrType;
            public MetadataType MetadataType;
        }
        /// <summary>
        /// Pairs a bare type name, compared with Type.Name and so without namespace, with its
        /// MetadataType, for types matched by name rather than by Type.
        /// </summary>
        private struct NameTypeRelation
        {
            public string ClrTypeName;
            public MetadataType MetadataType;
        }

        /// <summary>
        /// Concrete classes matched by exact Type. This array also feeds MetadataTypeToClrType,
        /// which is keyed by MetadataType, so each MetadataType may appear here only once. A second
        /// entry with the same value makes ToDictionary throw while the class initializes, and
        /// every member of this class then fails with TypeInitializationException.
        /// </summary>
        private static readonly TypeRelation[] TypeRelations =
        {
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.TableMetaData),
                MetadataType = MetadataType.Object
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.RuleMetaData),
                MetadataType = MetadataType.Rule
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.RuleOverrideMetaData),
                MetadataType = MetadataType.RuleOverride
            },
            new TypeRelation {
                ClrType = typeof(global::SaaS.ComponentConfigDefinition.BusinessRuleDef),
                MetadataType = MetadataType.BusinessRule
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.FormMetaData),
                MetadataType = MetadataType.Form
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.GridMetaData),
                MetadataType = MetadataType.Grid
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.LayoutMetaData),
                MetadataType = MetadataType.Layout
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.QuickActionMetaData),
                MetadataType = MetadataType.QuickAction
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ValidationListDefinition),
                MetadataType = MetadataType.ValidationList
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.CounterMetaData),
                MetadataType = MetadataType.SequenceNumber
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.BrandingOptions),
                MetadataType = MetadataType.BrandingOptionsMetadata
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ViewPartMetaData),
                MetadataType = MetadataType.ViewPart
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.TreeMetaData),
                MetadataType = MetadataType.TreeView
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.GanttChartMetaData),
                MetadataType = MetadataType.GanttChart
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.CalendarMetaData),
                MetadataType = MetadataType.Calendar
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.PermissionMetaData),
                MetadataType = MetadataType.RolePolicy
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.StoredExpressionMetaData),
                MetadataType = MetadataType.StoredExpression
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.WebhookMetaData),
                MetadataType = MetadataType.Webhook
            }
        };

        /// <summary>
        /// Matched on Type.Name only, so any type with one of these simple names maps to the listed
        /// value whatever its namespace; for example, a class named Dashboard in any namespace
        /// gives MetadataType.Dashboard.
        /// </summary>
        private static readonly NameTypeRelation[] NameToTypeRelations =
        {
            new NameTypeRelation {
                ClrTypeName = "SearchDefinition",
                MetadataType = MetadataType.Search
            },
            new NameTypeRelation {
                ClrTypeName = "RoleData",
                MetadataType = MetadataType.RoleData
            },
            new NameTypeRelation {
                ClrTypeName = "PickListData",
                MetadataType = MetadataType.PickListData
            },
            new NameTypeRelation {
                ClrTypeName = "ChartpartMetadata",
                MetadataType = MetadataType.Chartpart
            },
            new NameTypeRelation {
                ClrTypeName = "GridpartMetadata",
                MetadataType = MetadataType.Gridpart
            },
            new NameTypeRelation {
                ClrTypeName = "MspGridpartMetadata",
                MetadataType = MetadataType.MspGridpart
            },
            new NameTypeRelation {
                ClrTypeName = "SpecialpartMetadata",
                MetadataType = MetadataType.Specialpart
            },
            new NameTypeRelation {
                ClrTypeName = "Dashboard",
                MetadataType = MetadataType.Dashboard
            }
        };

        /// <summary>
        /// Read-only interfaces, used both as exact keys for interface types and as the candidates
        /// ToMetadataType searches among a class's interfaces. Each interface may appear only once
        /// because ToDictionary rejects duplicate keys, but several interfaces may share a
        /// MetadataType.
        /// </summary>
        private static readonly TypeRelation[] InterfaceTypeRelations =
        {
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData),
                MetadataType = MetadataType.Object
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData),
                MetadataType = MetadataType.Rule
            },
            new TypeRelation {
                ClrType = typeof(global::SaaS.ComponentConfigDefinition.IBusinessRuleDef),
                MetadataType = MetadataType.BusinessRule
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData),
                MetadataType = MetadataType.RuleOverride
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IFormMetaData),
                MetadataType = MetadataType.Form
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData),
                MetadataType = MetadataType.Grid
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData),
                MetadataType = MetadataType.Layout
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData),
                MetadataType = MetadataType.QuickAction
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.ISearchMetaData),
                MetadataType = MetadataType.SearchMetadata
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition),
                MetadataType = MetadataType.ValidationList
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.ICounterMetaData),
                MetadataType = MetadataType.SequenceNumber
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IBrandingOptions),
                MetadataType = MetadataType.BrandingOptionsMetadata
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IRolePolicyMetaData),
                MetadataType = MetadataType.RoleData
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IStoredExpressionMetaData),
                MetadataType = MetadataType.StoredExpression
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IWebhookMetaData),
                MetadataType = MetadataType.Webhook
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IRoleWindowOptions),
                MetadataType = MetadataType.RoleWindowOptions
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IShelfObjectMetadata),
                MetadataType = MetadataType.ShelfObjectMetadata
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IViewPartMetaData),
                MetadataType = MetadataType.ViewPart
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.ITreeMetaData),
                MetadataType = MetadataType.TreeView
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.ICalendarMetaData),
                MetadataType = MetadataType.Calendar
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IGanttChartMetaData),
                MetadataType = MetadataType.GanttChart
            },
            new TypeRelation {
                ClrType = typeof(global::MetaDataDefinition.Revisions.R1.ReadOnly.IPermissionMetaData),
                MetadataType = MetadataType.RolePolicy
            }
        };

        /// <summary>
        /// Static initializers run in textual order, so these dictionaries must stay below the
        /// arrays they are built from; if moved above, they would see null arrays and ToDictionary
        /// would throw during type initialization.
        /// </summary>
        private static IDictionary<Type, MetadataType> ClrTypeToMetadataType { get; set; } = TypeRelations.ToDictionary(r => r.ClrType, r => r.MetadataType);
        private static IDictionary<string, MetadataType> NameToMetadataType { get; set; } = NameToTypeRelations.ToDictionary(r => r.ClrTypeName, r => r.MetadataType);
        private static IDictionary<Type, MetadataType> ClrInterfaceTypeToMetadataType { get; set; } = InterfaceTypeRelations.ToDictionary(r => r.ClrType, r => r.MetadataType);
        /// <summary>
        /// Reverse of ClrTypeToMetadataType, built from TypeRelations only, so interfaces and
        /// name-matched types have no entry here.
        /// </summary>
        private static IDictionary<MetadataType, Type> MetadataTypeToClrType { get; set; } = TypeRelations.ToDictionary(r => r.MetadataType, r => r.ClrType);

        public static Type ExpressionLiteralType(this XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException();
            }

            // When the attribute yields null, the type defaults to System.Object; because the
            // setter writes FullName, a round trip hands that form to
            // MetadataExtensions.TypeNameToType.
            return MetadataExtensions.TypeNameToType(element.AttributeValue(ExpressionTypeAttribute) ?? "System.Object");
        }

        /// <summary>
        /// Writes type.FullName into the ExpressionType attribute, replacing any earlier value, and
        /// returns the same element so calls can be chained.
        /// </summary>
        public static XElement ExpressionLiteralType(this XElement element, Type type)
        {
            if (element == null)
            {
                throw new ArgumentNullException();
            }

            element.SetAttributeValue(ExpressionTypeAttribute, type.FullName);
            return element;
        }

        /// <summary>
        /// Lookup order is the interface map for interfaces, then the class map, then the bare
        /// name, and only then the hierarchy. For a class whose base is not object it recurses into
        /// the base type; for example, a class deriving from TableMetaData with no entry of its own
        /// resolves to MetadataType.Object one level up. Recursion ends because each step either
        /// returns from a map or moves to a base type or to a listed interface.
        /// </summary>
        public static MetadataType ToMetadataType(this global::System.Type type)
        {
            MetadataType result;

            // The IsInterface test limits the interface map to interface types. A class
            // implementing ITableMetaData does not match here and reaches the interface search
            // further down only if no class or name along its base chain matches first.
            if (type.IsInterface && ClrInterfaceTypeToMetadataType.TryGetValue(type, out result))
            {
                return result;
            }

            if (ClrTypeToMetadataType.TryGetValue(type, out result))
            {
                return result;
            }
            var name = type.Name;
            if (NameToMetadataType.TryGetValue(name, out result))
            {
                return result;
            }

            // Reached for direct subclasses of object and for interfaces, whose BaseType is null.
            // GetInterfaces returns inherited interfaces too, so an interface extending
            // ITableMetaData finds ITableMetaData and resolves to MetadataType.Object.
            if (type.BaseType == typeof(object) || type.BaseType == null)
            {
                // SingleOrDefault throws InvalidOperationException when more than one of the
                // type's interfaces is listed, so a type must implement at most one mapped
                // interface to get past this point; if none is listed, the exception below is
                // thrown.
                var interfaceType = type.GetInterfaces().SingleOrDefault(t => InterfaceTypeRelations.Any(i => i.ClrType == t));
                if (interfaceType != null)
                {
                    return ToMetadataType(interfaceType);
                }

                throw new NotImplementedException(string.Format("Conversion not implemented for type {0}", type.FullName));
            }

            // Moves one level up and repeats the map checks on the base type before climbing
            // further.
            return ToMetadataType(type.BaseType);
        }
    }
}
