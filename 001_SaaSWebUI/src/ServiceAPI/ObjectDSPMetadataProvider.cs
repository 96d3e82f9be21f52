namespace SaaS.WebUI.ServiceAPI
{
    using System;
    using System.Data.Services;
    using System.Data.Services.Providers;
    using System.Collections.Generic;
    using System.Linq;

    using DataLayer.QuerySupport;
    using SaaS.Shared.Collections.Extensions;
    using ObjectDSPBradalinLinkProperty = ObjectDSPFrsLinkProperty;

	/// <summary>
	/// Provides the in memory metadata implementation of the dynamic oData service.
	/// </summary>
	public partial class ObjectDSPMetadataProvider : IDataServiceMetadataProvider
	{
		/// <summary>
		/// A dictionary mapping the name of a resource set to the actual provider defined resource set.
		/// </summary>
		private readonly Dictionary<string, ResourceSet> resourceSets;

		/// <summary>
		/// A dictionary mapping the name of a resource type to the actual provider defined resource type.
		/// </summary>
		private readonly Dictionary<string, ResourceType> resourceTypes;

        /// <summary>
        /// A dictionary mapping the name of a service operation to the actual provider defined service operation.
        /// </summary>
        private readonly Dictionary<string, ServiceOperation> serviceOperations;

		/// <summary>
		/// Any single instance of a ObjectDSPMetadataProvider is associated with a service instance.
		/// </summary>
		private readonly ObjectDSPDataService dataServiceInstance;

        /// <summary>
        /// List of ObjectDSPBradalinLinkProperty tracked by the metadata provider
        /// should be only named or parent provider - not both
        /// </summary>
        private readonly List<ObjectDSPBradalinLinkProperty> listOfLinkProperties = new List<ObjectDSPBradalinLinkProperty>();

		/// <summary>
		/// Constructor. Takes the service instance for which type information is maintained.
		/// </summary>
		/// <param name="dataServiceInstance">The service instance to which the type information applies.</param>
		public ObjectDSPMetadataProvider(ObjectDSPDataService dataServiceInstance)
		{
			this.dataServiceInstance = dataServiceInstance;
			this.resourceSets = new Dictionary<string, ResourceSet>();
			this.resourceTypes = new Dictionary<string, ResourceType>();
            this.serviceOperations = new Dictionary<string, ServiceOperation>();
		}

		/// <summary>
		/// Creates and adds the specified (entity) type.
		/// </summary>
		/// <param name="name">Name of the type to be added.</param>
		/// <returns>The added resource type.</returns>
		public ResourceType AddEntityType(string name)
		{
		    var entityType = new ResourceType(
		        typeof(IObjectDSPResource),
		        ResourceTypeKind.EntityType,
		        null,
		        ContainerNamespace,
		        name, false)
		                         {
		                             CanReflectOnInstanceType = false,
									 CustomState = new ResourceTypeAnnotation()
		                         };
			this.resourceTypes.Add(entityType.FullName, entityType);
			return entityType;
		}

		/// <summary>
		/// Creates and adds the specified complex type.
		/// </summary>
		/// <param name="name">Name of the type to be added.</param>
		/// <returns>The added resource type.</returns>
		public ResourceType AddComplexType(string name)
		{
		    var complexType = new ResourceType(
		        typeof(IObjectDSPResource),
		        ResourceTypeKind.ComplexType,
		        null,
		        ContainerNamespace,
		        name,
		        false)
		                           {
		                               CanReflectOnInstanceType = false,
                                   }; 
			this.resourceTypes.Add(complexType.FullName, complexType);
			return complexType;
		}

        /// <summary>
        /// Adds an already created resource type.
        /// </summary>
        /// <param name="resourceType">Resource type instance of the type to be added.</param>
        public void AddResourceType(ResourceType resourceType)
        {
            this.resourceTypes.Add(resourceType.FullName, resourceType);
        }

		/// <summary>
		/// Adds a key property to an existing resource type.
		/// </summary>
		/// <param name="resourceType">The resource type for which the key property is being added.</param>
		/// <param name="name">Name of the key property.</param>
		/// <param name="propertyType">Type of the key property.</param>
		public void AddKeyProperty(ResourceType resourceType, string name, Type propertyType)
		{
			this.AddPrimitiveProperty(resourceType, name, propertyType, true);
		}

		/// <summary>
		/// Adds a primitive property to an existing resource type.
		/// </summary>
		/// <param name="resourceType">The resource type for which the primitive property is being added.</param>
		/// <param name="name">Name of the primitive property.</param>
		/// <param name="propertyType">Type of the primitive property.</param>
		public void AddPrimitiveProperty(ResourceType resourceType, string name, Type propertyType)
		{
			this.AddPrimitiveProperty(resourceType, name, propertyType, false);
		}

		/// <summary>
		/// Creates and adds a primitive property to an existing resource type.
		/// </summary>
		/// <param name="resourceType">The resource type to which the property is being added.</param>
		/// <param name="name">Name of the primitive property.</param>
		/// <param name="propertyType">Type of the primitive property.</param>
		/// <param name="isKey">true if this is a key property; false otherwise.</param>
		private void AddPrimitiveProperty(ResourceType resourceType, string name, Type propertyType, bool isKey)
		{
			ResourceType primitiveType = ResourceType.GetPrimitiveResourceType(propertyType);
			ResourcePropertyKind propertyKind = ResourcePropertyKind.Primitive;
			if (isKey)
			{
				propertyKind |= ResourcePropertyKind.Key;
			}

            var resourceProperty = new ResourceProperty(name, propertyKind, primitiveType) { CanReflectOnInstanceTypeProperty = false };
			resourceType.AddProperty(resourceProperty);
		}

		/// <summary>
		/// Creates and adds a complex property to an existing resource type.
		/// </summary>
		/// <param name="resourceType">The resource type to which the property is being added.</param>
		/// <param name="name">Name of the primitive property.</param>
		/// <param name="complexType">The complex type.</param>
		public void AddComplexProperty(ResourceType resourceType, string name, ResourceType complexType)
		{
			if (complexType.ResourceTypeKind != ResourceTypeKind.ComplexType)
			{
				throw new ArgumentException("The specified type for the complex property is not a complex type.");
			}

		    var resourceProperty = new ResourceProperty(name, ResourcePropertyKind.ComplexType, complexType)
		                               {
		                                   CanReflectOnInstanceTypeProperty = false
		                               };

			resourceType.AddProperty(resourceProperty);
		}

		/// <summary>
		/// Creates and adds a resource reference property to an existing resource type.
		/// </summary>
		/// <param name="resourceType">The resource type to which the property is being added.</param>
		/// <param name="name">Name of the resource reference property.</param>
		/// <param name="targetResourceSet">The target resource set.</param>
		public void AddResourceReferenceProperty(ResourceType resourceType, string name, ResourceSet targetResourceSet)
		{
			this.AddReferenceProperty(resourceType, name, targetResourceSet, false);
		}

		/// <summary>
		/// Creates and adds a resource reference property to an existing resource set.
		/// </summary>
		/// <param name="resourceType">The resource type to which the property is being added.</param>
		/// <param name="name">Name of the resource reference property.</param>
		/// <param name="targetResourceSet">The target resource set.</param>
		public void AddResourceSetReferenceProperty(
			ResourceType resourceType,
			string name,
			ResourceSet targetResourceSet)
		{
			this.AddReferenceProperty(resourceType, name, targetResourceSet, true);
		}

		/// <summary>
		/// Creates and adds a resource reference (or resource set reference) property to an existing resource set.
		/// </summary>
		/// <param name="resourceType">The resource type to which the property is being added.</param>
		/// <param name="name">Name of the resource reference property.</param>
		/// <param name="targetResourceSet">The target resource set.</param>
		/// <param name="resourceSetReference">true if this is a resource set reference; false otherwise.</param>
		private void AddReferenceProperty(ResourceType resourceType, string name, ResourceSet targetResourceSet, bool resourceSetReference)
		{
            var resourcePropertyKind = resourceSetReference
                                           ? ResourcePropertyKind.ResourceSetReference
                                           : ResourcePropertyKind.ResourceReference;
            var resourceProperty = new ResourceProperty(name, resourcePropertyKind, targetResourceSet.ResourceType)
		                               {
		                                   CanReflectOnInstanceTypeProperty = false
		                               };
			resourceType.AddProperty(resourceProperty);

			// If the resource type cannot be reflected upon (its type is not defined), for each resource set reference property,
			// we need to create an ResourceAssociationSet and assign this to the annotation.
            var complexPropertyAnnotation = new ResourcePropertyAnnotation
		    {
		        ResourceAssociationSet = new ResourceAssociationSet(
		            string.Concat(resourceType.Name, "_", name, "_", targetResourceSet.Name),
		            new ResourceAssociationSetEnd(ResourceTypeExtensions.GetAnnotation(resourceType).ResourceSet, resourceType, resourceProperty),
		            new ResourceAssociationSetEnd(targetResourceSet, targetResourceSet.ResourceType, null))
		    };

		    resourceProperty.CustomState = complexPropertyAnnotation;
		}

		/// <summary>
		/// Creates and adds the specified resource set.
		/// </summary>
		/// <param name="name">Name of the resource set to be added.</param>
		/// <param name="entityType">The entity type.</param>
		/// <returns>The added resource set.</returns>
		public ResourceSet AddResourceSet(string name, ResourceType entityType)
		{
			if (entityType.ResourceTypeKind != ResourceTypeKind.EntityType)
			{
				throw new ArgumentException("The resource type specified as the base type of a resource set is not an entity type.");
			}

			var resourceSet = new ResourceSet(name, entityType);
			ResourceTypeExtensions.GetAnnotation(entityType).ResourceSet = resourceSet;
			this.resourceSets.Add(name, resourceSet);
			return resourceSet;
		}

		/// <summary>
		/// Adds an already created resource set.
		/// </summary>
		/// <param name="resourceSet">Resource set instance of the type to be added.</param>
		public void AddResourceSet(ResourceSet resourceSet)
		{
			this.resourceSets.Add(resourceSet.Name, resourceSet);
		}

        /// <summary>
        /// Adds an already created service operation.
        /// </summary>
        /// <param name="serviceOperation">Service operation instance of the type to be added.</param>
        public void AddServiceOperation(ServiceOperation serviceOperation)
        {
            this.serviceOperations.Add(serviceOperation.Name, serviceOperation);
        }

		/// <summary>
		/// Sets every known resource set, type and property to read only.
		/// </summary>
		internal void SetReadOnly()
		{
            this.resourceSets.Values.ForEach(resourceSet => resourceSet.SetReadOnly());
			this.resourceTypes.Values.ForEach(
				resourceType =>
					{
                        resourceType.Properties.ForEach(property => property.SetReadOnly());
						resourceType.SetReadOnly();
					});
            this.serviceOperations.Values.ForEach(serviceOperation =>
                                                      {
                                                          serviceOperation.Parameters.ForEach(parameter => parameter.SetReadOnly());
                                                          serviceOperation.SetReadOnly();
                                                      });
		}

		/// <summary>
		/// Name of the container type.
		/// </summary>
		public string ContainerName
		{
			get { return this.dataServiceInstance.ContainerName; }
		}

		/// <summary>
		/// The namespace where this container type lives.
		/// </summary>
		public string ContainerNamespace
		{
			get { return this.dataServiceInstance.ContainerNamespace; }
		}

		/// <summary>
		/// Gets all the derived types of a resource type.
		/// </summary>
		/// <param name="resourceType">Resource type whose derived types are required.</param>
		/// <returns>A list of derived resource types.</returns>
		public IEnumerable<ResourceType> GetDerivedTypes(ResourceType resourceType)
		{
			return new ResourceType[0];
		}

		/// <summary>
		/// Gets the resource association set for the given source association end.
		/// </summary>
		/// <param name="resourceSet">The resource set of the source association end.</param>
		/// <param name="resourceType">The resource type of the source association end.</param>
		/// <param name="resourceProperty">The resource property of the source association end.</param>
		/// <returns>
		/// A ResourceAssociationSet including the source association end and the target association
		/// end.
		/// </returns>
		public ResourceAssociationSet GetResourceAssociationSet(
			ResourceSet resourceSet,
			ResourceType resourceType,
			ResourceProperty resourceProperty)
		{ 
		    return ResourcePropertyExtensions.GetAnnotation(resourceProperty).ResourceAssociationSet;
		}

		/// <summary>
		/// Checks if a resource type has derived types.
		/// </summary>
		/// <param name="resourceType">Resource type that should be checked for having derived types.</param>
		/// <returns>True if the resource has derived types, otherwise false.</returns>
		public bool HasDerivedTypes(ResourceType resourceType)
		{
			return false;
		}

		/// <summary>
		/// Returns a collection of resource sets exposed by this provider.
		/// </summary>
		public IEnumerable<ResourceSet> ResourceSets
		{
			get
			{
				return this.resourceSets.Values;
			}
		}

		/// <summary>
		/// Returns a collection of service operations exposed by this provider.
		/// </summary>
		public IEnumerable<ServiceOperation> ServiceOperations
		{
			get
			{
				return this.serviceOperations.Values;
			}
		}

		/// <summary>
		/// Attempts to resolve the specified resource set name.
		/// </summary>
		/// <param name="name">The name to try to resolve.</param>
		/// <param name="resourceSet">When successful, the resource set corresponding to the specified name.</param>
		/// <returns>
		/// true if the resource set could be found; false otherwise.
		/// </returns>
		public bool TryResolveResourceSet(string name, out ResourceSet resourceSet)
		{
			return this.resourceSets.TryGetValue(name, out resourceSet);
		}

		/// <summary>
		/// Attempts to resolve the specified resource type name.
		/// </summary>
		/// <param name="name">The name of the resource type.</param>
		/// <param name="resourceType">
		/// When this method returns, the resource type that corresponds to the specified name;
		/// otherwise null.
		/// </param>
		/// <returns>
		/// true if the resource type could be resolved; false otherwise.
		/// </returns>
		public bool TryResolveResourceType(string name, out ResourceType resourceType)
		{
			return this.resourceTypes.TryGetValue(name, out resourceType);
		}

		/// <summary>
		/// Attempts to resolve the specified service operation name.
		/// </summary>
		/// <param name="name">The name to resolve.</param>
		/// <param name="serviceOperation">When this method returns, the service operation corresponding to the specified name; otherwise null.</param>
		/// <returns>true if the service operation could be resolved; false otherwise.</returns>
		public bool TryResolveServiceOperation(string name, out ServiceOperation serviceOperation)
		{
			return this.serviceOperations.TryGetValue(name, out serviceOperation);
		}

		/// <summary>
		/// Returns a collection of resource types exposed by this provider.
		/// </summary>
		public IEnumerable<ResourceType> Types
		{
			get
			{
				return this.resourceTypes.Values;
			}
		}



        public static void AddNewLinkToMetadataList(string fieldName, ObjectDSPMetadataProvider metadataForFormatting)
        {
            // Doesn't exist in the current list, let's add a new one
            if (!ObjectDSPMetadataProvider.LinkExists(fieldName, metadataForFormatting))
            {
                string currentFieldName = ObjectDSPMetadataProvider.GetLinkRootName(fieldName);

                var newLinkProperty = new ObjectDSPBradalinLinkProperty()
                {
                    Processed = false,
                    CategoryPropertyName = currentFieldName + "_Category",
                    RecIDPropertyName = currentFieldName + "_RecID"
                };

                if (fieldName.StartsWith("ParentLink_"))
                {
                    newLinkProperty.Type = "Parent";
                    newLinkProperty.ParentPropertyName = "ParentLink";
                }
                else
                {
                    newLinkProperty.Type = "Named";
                    newLinkProperty.ParentPropertyName = currentFieldName;
                }

                metadataForFormatting.listOfLinkProperties.Add(newLinkProperty);
            }
        }

        public static bool LinkExists(string fieldName, ObjectDSPMetadataProvider metadataForFormatting)
        {
            string currentFieldName = ObjectDSPMetadataProvider.GetLinkRootName(fieldName);
            var currentLinkProperty = metadataForFormatting.listOfLinkProperties.Where(x => x.ParentPropertyName == currentFieldName);
            if (currentLinkProperty.Count() < 1)
            {
                return false;
            }
            return true;
        }

        internal static ObjectDSPBradalinLinkProperty GetLinkProperty(string fieldName, ObjectDSPMetadataProvider objectDSPMetadata)
        {
            string currentFieldName = ObjectDSPMetadataProvider.GetLinkRootName(fieldName);
            var currentCollection = objectDSPMetadata.listOfLinkProperties.Where(x => x.ParentPropertyName == currentFieldName);
            if (currentCollection.Count() < 1)
            {
                return null;
            }
            return currentCollection.First();
        }

        private static string GetLinkRootName(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return string.Empty;

            return fieldName.Replace("_Category", "").Replace("_RecID", "");
        }

        internal static LinkFieldPropertyValues ResolveLinkValues(ObjectDSPBradalinLinkProperty objectDSPBradalinLinkProperty, string currentFieldName, Dictionary<string, object> propertiesAndValues)
        {
            var result = new LinkFieldPropertyValues(string.Empty, string.Empty, string.Empty, string.Empty);

            // No values to resolve, return the empty result
            if (objectDSPBradalinLinkProperty.Processed)
                return result;

            string currentRootName = ObjectDSPMetadataProvider.GetLinkRootName(currentFieldName);
            string category = (string)propertiesAndValues[currentRootName + "_Category"];
            string recId = (string)propertiesAndValues[currentRootName + "_RecID"];
            string categoryAndRecId = string.Empty;
            if (objectDSPBradalinLinkProperty.Type != "Parent")
                categoryAndRecId = (string)propertiesAndValues[currentRootName];

            if (string.IsNullOrEmpty(category) &&
                string.IsNullOrEmpty(recId) &&
                string.IsNullOrEmpty(categoryAndRecId))
            {
                objectDSPBradalinLinkProperty.Processed = true;
                return result;
            }

            if (objectDSPBradalinLinkProperty.Type == "Parent")
            {
                if (string.IsNullOrEmpty(recId))
                {
                    ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                    return result;
                }

                var emptyLinkField = ObjectDSPLinkData.ParseLinkFieldForContent(recId);
                
                // it is not xml, call it leagacy and be done with it
                if (!emptyLinkField.IsXml)
                {
                    if (string.IsNullOrEmpty(category))
                    {
                        ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                        return result;
                    }
                    result.Category = category;
                    result.RecId = emptyLinkField.RecIdField;
                    objectDSPBradalinLinkProperty.Processed = true;
                    return result;
                }

                // We have a valid xml, do we have reference to this record ID in sql - use it and be done
                if (!string.IsNullOrEmpty(emptyLinkField.XmlRecId))
                {
                    if (string.IsNullOrEmpty(category))
                    {
                        ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                        return result;
                    }

                    result.Category = category;
                    result.RecId = emptyLinkField.XmlRecId;
                    objectDSPBradalinLinkProperty.Processed = true;
                    return result;
                }

                // We have reference the record without a direct record ID, lets find the
                // record in sql using value, columns and length
                string linkRecId = ObjectDSPMetadataProvider.GetRecId(emptyLinkField);
                if (string.IsNullOrEmpty(linkRecId))
                {
                    ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                    return result;
                }
                result.Category = emptyLinkField.XmlTableName;
                result.RecId = linkRecId;
                objectDSPBradalinLinkProperty.Processed = true;
                return result;
            }

            // Not a parent type
            if (string.IsNullOrEmpty(recId) &&
                string.IsNullOrEmpty(categoryAndRecId))
            {
                ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                return result;
            }

            // We have the proper values in the category and record id, everything is fine
            if (!string.IsNullOrEmpty(recId))
            {
                result.Category = category;
                result.RecId = recId;
                objectDSPBradalinLinkProperty.Processed = true;
                return result;
            }

            // We will need to parse the link field for its content
            if (string.IsNullOrEmpty(categoryAndRecId))
            {
                ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                return result;
            }

            var linkField = ObjectDSPLinkData.ParseLinkFieldForContent(categoryAndRecId);
            
            // it is not xml, call it leagacy and be done with it
            if (!linkField.IsXml)
            {
                result.Category = category;
                result.RecId = linkField.RecIdField;
                objectDSPBradalinLinkProperty.Processed = true;
                return result;
            }

            // We have a valid xml, do we have reference to this record ID in sql - use it and be done
            if (!string.IsNullOrEmpty(linkField.XmlRecId))
            {
                result.Category = category;
                result.RecId = linkField.XmlRecId;
                objectDSPBradalinLinkProperty.Processed = true;
                return result;
            }

            // We have reference the record without a direct record ID, lets find the
            // record in sql using value, columns and length
            string recId2 = ObjectDSPMetadataProvider.GetRecId(linkField);

            if (string.IsNullOrEmpty(recId2))
            {
                ObjectDSPMetadataProvider.SetEmptyValues(currentRootName, propertiesAndValues, result, objectDSPBradalinLinkProperty);
                return result;
            }
            result.Category = linkField.XmlTableName;
            result.RecId = recId2;
            result.Parent = string.Empty;
            objectDSPBradalinLinkProperty.Processed = true;
            return result;
        }

        internal static string FixTableName(string tableName)
        {
            if (tableName.Contains("#"))
                return tableName;

            if (tableName.Contains("."))
                return tableName.Replace('.', '#');

            if (tableName.Contains("__"))
                return tableName.Replace("__", "#");

            return tableName + "#";
        }

        private static void SetEmptyValues(string rootPropertyName, Dictionary<string, object> propertiesAndValues, LinkFieldPropertyValues linkFieldPropertyValues, ObjectDSPBradalinLinkProperty objectDSPBradalinLinkProperty)
        {
            linkFieldPropertyValues.Category = string.Empty;
            linkFieldPropertyValues.RecId = string.Empty;
            objectDSPBradalinLinkProperty.Processed = true;
        }
    }
}
