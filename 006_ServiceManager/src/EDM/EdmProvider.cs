using System;
using DataLayer;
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
            var entityType = new EdmEntityType(EdmNamespace, tableMetaData.Name ?? businessObjectName);
            var key = entityType.AddStructuralProperty(KeyPropertyName, EdmPrimitiveTypeKind.String, false);
            entityType.AddKeys(key);
            if (tableMetaData.Fields != null)
            {
                foreach (var field in tableMetaData.Fields)
                {
                    if (!string.Equals(field.Key, KeyPropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        entityType.AddStructuralProperty(field.Key, EdmPrimitiveTypeKind.String, true);
                    }
                }
            }

            model.AddElement(entityType);
            var container = new EdmEntityContainer(EdmNamespace, "Container");
            container.AddEntitySet(businessObjectName + "s", entityType);
            model.AddElement(container);
            return model;
        }
    }
}
