using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.OData.Edm;
using ServiceManager.EDM.Helper;
using ServiceManager.EDM.Interfaces;

namespace ServiceManager.EDM
{
    public class EdmProvider : IEdmProvider
    {
        public const string EdmNamespace = "ServiceManager";
        public const string KeyPropertyName = "RecId";

        private readonly ITableMetaDataProvider _tableMetaDataProvider;

        public EdmProvider()
            : this(new TableMetaDataHelper())
        {
        }

        public EdmProvider(ITableMetaDataProvider tableMetaDataProvider)
        {
            _tableMetaDataProvider = tableMetaDataProvider ?? throw new ArgumentNullException("tableMetaDataProvider");
        }

        public IEdmModel GetEdmModelFromSessionContext(string businessObjectName, ISessionContext sessionContext)
        {
            ITableMetaData tableMetaData = _tableMetaDataProvider.GetTableMetaData(businessObjectName, sessionContext);
            if (tableMetaData == null)
            {
                return null;
            }

            var model = new EdmModel();
            var entityType = AddEntityType(model, tableMetaData, tableMetaData.Name ?? businessObjectName);
            var container = new EdmEntityContainer(EdmNamespace, "Container");
            var entitySet = container.AddEntitySet(businessObjectName + "s", entityType);

            // a navigation property per relationship of the table and of its base types (a member type has its group's, as
            // FindRelationshipByDesignerName finds them), named by its designer name (BusinessObjectRoutingConvention,
            // BusinessObjectController.GetNavigation and the *NavigationRef actions); its target is the related table, keyed "TableRef.Tag"
            if (tableMetaData.Relationships != null)
            {
                foreach (var relationship in tableMetaData.Relationships.Concat(tableMetaData.GetBaseTypes(sessionContext)?.SelectMany(b => b.Relationships) ?? Enumerable.Empty<KeyValuePair<string, IRelationshipMetaData>>()))
                {
                    string designerName = relationship.Value?.DesignerName;
                    int tagStart = relationship.Key.LastIndexOf('.');
                    string targetRef = tagStart < 0 ? relationship.Key : relationship.Key.Substring(0, tagStart);
                    ITableMetaData target = string.IsNullOrEmpty(designerName) || entityType.FindProperty(designerName) != null
                        ? null
                        : _tableMetaDataProvider.GetTableMetaData(targetRef, sessionContext);
                    if (target == null)
                    {
                        continue;
                    }

                    // the controller names a business object by its table ("Name" + "#"): a subtype is reached through its table
                    string targetName = target.TableName ?? target.TableRef.TrimEnd('#');
                    var targetType = model.FindDeclaredType(EdmNamespace + "." + targetName) as EdmEntityType
                        ?? AddEntityType(model, target, targetName);
                    // the target's entity set is named by the relationship too: an $expand finds the relationship by its navigation source (RetrieveDataHelper.GetExpandedValues)
                    var targetSet = container.AddEntitySet(designerName, targetType);
                    var navigation = entityType.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
                    {
                        Name = designerName,
                        Target = targetType,
                        TargetMultiplicity = relationship.Value.ThereCardinality == global::MetaDataDefinition.Revisions.R1.RelationshipCardinality.Many
                            || relationship.Value.ThereCardinality == global::MetaDataDefinition.Revisions.R1.RelationshipCardinality.ManyToMany
                            ? EdmMultiplicity.Many
                            : EdmMultiplicity.ZeroOrOne
                    });
                    entitySet.AddNavigationTarget(navigation, targetSet);
                }
            }

            model.AddElement(container);
            return model;
        }

        private static EdmEntityType AddEntityType(EdmModel model, ITableMetaData tableMetaData, string name)
        {
            var entityType = new EdmEntityType(EdmNamespace, name);
            var key = entityType.AddStructuralProperty(KeyPropertyName, EdmPrimitiveTypeKind.String, false);
            entityType.AddKeys(key);
            if (tableMetaData.Fields != null)
            {
                foreach (var field in tableMetaData.Fields)
                {
                    if (!string.Equals(field.Key, KeyPropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        entityType.AddStructuralProperty(field.Key, EdmTypeKind(field.Value.DataType), true);
                    }
                }
            }

            model.AddElement(entityType);
            return entityType;
        }

        // a field's Edm type from its data type, as the data layer reads its value (DBTypeToCLRType), so that EdmObjectMapper maps
        // the value and $filter compares it with a literal of that type; a binary field reads as its hash and a Guid as text: strings
        private static EdmPrimitiveTypeKind EdmTypeKind(DBDataType dataType)
        {
            switch (DBDataTypeConversion.GetBaseDataType(dataType))
            {
                case DBDataType.Decimal:
                    return EdmPrimitiveTypeKind.Decimal;
                case DBDataType.Integer:
                    return EdmPrimitiveTypeKind.Int32;
                case DBDataType.Boolean:
                    return EdmPrimitiveTypeKind.Boolean;
                case DBDataType.DateTime:
                    return EdmPrimitiveTypeKind.DateTimeOffset;
                case DBDataType.Date:
                    return EdmPrimitiveTypeKind.Date;
                default:
                    return EdmPrimitiveTypeKind.String;
            }
        }
    }
}
