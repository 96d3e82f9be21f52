/*
 * Maps each metadata kind to the CLR class of its native definition, so generic update code can be
 * closed over the right type. The pairs are written once in a static array, the static constructor
 * turns them into a dictionary keyed by metadata kind, and ToClrType looks a kind up in that
 * dictionary, throwing when the kind has no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.Controllers;
using HEAT.ObjectMatching.Models;
using ServiceManager.ServiceHelpers;

namespace SaaS.WebUI.MetadataServices
{
    public static class MetadataTypeExtensions
    {
        /// <summary>
        /// One row of the mapping table: a CLR definition class and the metadata kind it stands
        /// for.
        /// </summary>
        struct TypeRelation
        {
            public Type ClrType;
            public MetadataType MetadataType;
        }

        /// <summary>
        /// Each metadata kind may appear at most once, because ToDictionary in the static
        /// constructor throws ArgumentException on a duplicate key; that makes the type initializer
        /// fail and every later use of this class throw TypeInitializationException. A CLR type may
        /// appear in more than one row without error.
        /// </summary>
        private static readonly TypeRelation[] TypeRelations = new[]
        {
            new TypeRelation { ClrType = typeof(TableMetaData),                 MetadataType = MetadataType.BusinessObject },
            new TypeRelation { ClrType = typeof(RuleMetaData),                  MetadataType = MetadataType.Rule },
            new TypeRelation { ClrType = typeof(RuleOverrideMetaData),          MetadataType = MetadataType.RuleOverride },
            new TypeRelation { ClrType = typeof(BusinessRuleDef),               MetadataType = MetadataType.BusinessRule },
            new TypeRelation { ClrType = typeof(FormMetaData),                  MetadataType = MetadataType.TaskForm },
            new TypeRelation { ClrType = typeof(GridMetaData),                  MetadataType = MetadataType.Grid },
            new TypeRelation { ClrType = typeof(LayoutMetaData),                MetadataType = MetadataType.Layout },
            new TypeRelation { ClrType = typeof(QuickActionMetaData),           MetadataType = MetadataType.QuickAction },
            new TypeRelation { ClrType = typeof(SearchDefinition),              MetadataType = MetadataType.ObjectSearch },
            new TypeRelation { ClrType = typeof(ValidationListDefinition),      MetadataType = MetadataType.TaskPickList },
            new TypeRelation { ClrType = typeof(CounterMetaData),               MetadataType = MetadataType.Counter },
            new TypeRelation { ClrType = typeof(BrandingOptions),               MetadataType = MetadataType.BrandingOptions },
            new TypeRelation { ClrType = typeof(RoleData),                      MetadataType = MetadataType.Role },
            new TypeRelation { ClrType = typeof(PickListData),                  MetadataType = MetadataType.PickList },
            new TypeRelation { ClrType = typeof(ChartpartMetadata),             MetadataType = MetadataType.Chartpart },
            new TypeRelation { ClrType = typeof(GridpartMetadata),              MetadataType = MetadataType.Gridpart },
            new TypeRelation { ClrType = typeof(MspGridpartMetadata),           MetadataType = MetadataType.MspGridpart },
            new TypeRelation { ClrType = typeof(SpecialpartMetadata),           MetadataType = MetadataType.Specialpart },
            new TypeRelation { ClrType = typeof(Dashboard),                     MetadataType = MetadataType.Dashboard },
            new TypeRelation { ClrType = typeof(ViewPartMetaData),              MetadataType = MetadataType.ViewPart },
            new TypeRelation { ClrType = typeof(CalendarMetaData),              MetadataType = MetadataType.Calendar },
            new TypeRelation { ClrType = typeof(GanttChartMetaData),            MetadataType = MetadataType.GanttChart },
            new TypeRelation { ClrType = typeof(PermissionMetaData),            MetadataType = MetadataType.Permission },
            new TypeRelation { ClrType = typeof(WebhookMetaData),               MetadataType = MetadataType.Webhook }
        };

        private static IDictionary<Type, MetadataType> ClrTypeToMetadataType { get; set; }
        private static IDictionary<Type, MetadataType> ClrInterfaceTypeToMetadataType { get; set; }
        private static IDictionary<MetadataType, Type> MetadataTypeToClrType { get; set; }

        /// <summary>
        /// Runs once, before the first extension method call, and fills only the kind-to-type
        /// direction from TypeRelations.
        /// </summary>
        static MetadataTypeExtensions()
        {
            MetadataTypeToClrType =
                TypeRelations.ToDictionary(r => r.MetadataType, r => r.ClrType);
        }

        /// <summary>
        /// Example: MetadataType.Grid returns typeof(GridMetaData). A kind with no row in
        /// TypeRelations never returns null; it raises NotImplementedException with a message
        /// naming the kind through its Name() extension.
        /// </summary>
        public static Type ToClrType(this MetadataType metadataType)
        {
            Type type;
            if (!MetadataTypeToClrType.TryGetValue(metadataType, out type))
                throw new NotImplementedException(string.Format("Conversion not implemented for type {0}", metadataType.Name()));

            return type;
        }
    }
}
