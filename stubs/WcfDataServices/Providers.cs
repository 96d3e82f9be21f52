// Stands in for the provider model of WCF Data Services (System.Data.Services.Providers): resource types, properties and sets as plain holders.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Data.Services.Providers
{
	public enum ResourceTypeKind { EntityType = 0, ComplexType = 1, Primitive = 2 }

	[Flags]
	public enum ResourcePropertyKind { Primitive = 1, Key = 2, ComplexType = 4, ResourceReference = 8, ResourceSetReference = 16, ETag = 32 }

	public enum ServiceOperationResultKind { DirectValue = 0, Enumeration = 1, QueryWithMultipleResults = 2, QueryWithSingleResult = 3, Void = 4 }

	public class ResourceType
	{
		private static readonly Dictionary<Type, ResourceType> primitives = new Dictionary<Type, ResourceType>();
		private readonly List<ResourceProperty> properties = new List<ResourceProperty>();

		public ResourceType(Type instanceType, ResourceTypeKind resourceTypeKind, ResourceType baseType, string namespaceName, string name, bool isAbstract)
		{
			InstanceType = instanceType;
			ResourceTypeKind = resourceTypeKind;
			BaseType = baseType;
			Namespace = namespaceName;
			Name = name;
			IsAbstract = isAbstract;
			CanReflectOnInstanceType = true;
		}

		public Type InstanceType { get; }
		public ResourceTypeKind ResourceTypeKind { get; }
		public ResourceType BaseType { get; }
		public string Namespace { get; }
		public string Name { get; }
		public string FullName => string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;
		public bool IsAbstract { get; }
		/// <summary>
		/// Setters such as this one still change the value after SetReadOnly in this stub, while
		/// WCF Data Services throws once the type is read-only.
		/// </summary>
		public bool IsOpenType { get; set; }
		public bool IsMediaLinkEntry { get; set; }
		public bool CanReflectOnInstanceType { get; set; }
		public object CustomState { get; set; }
		public bool IsReadOnly { get; private set; }

		public ReadOnlyCollection<ResourceProperty> Properties => (BaseType == null ? properties : BaseType.Properties.Concat(properties).ToList()).AsReadOnly();
		public ReadOnlyCollection<ResourceProperty> PropertiesDeclaredOnThisType => properties.AsReadOnly();
		public ReadOnlyCollection<ResourceProperty> KeyProperties => Properties.Where(p => (p.Kind & ResourcePropertyKind.Key) != 0).ToList().AsReadOnly();
		public ReadOnlyCollection<ResourceProperty> ETagProperties => Properties.Where(p => (p.Kind & ResourcePropertyKind.ETag) != 0).ToList().AsReadOnly();

		/// <summary>
		/// This stub keeps a property whose name is already used on the type or its base types. WCF
		/// Data Services rejects such a duplicate with an InvalidOperationException.
		/// </summary>
		public void AddProperty(ResourceProperty property)
		{
			if (IsReadOnly)
				throw new InvalidOperationException("The resource type '" + FullName + "' is read-only.");
			properties.Add(property);
		}

		/// <summary>
		/// Only the flag is set here. WCF Data Services also seals the type's properties and checks
		/// the type, for example that an entity type has a key.
		/// </summary>
		public void SetReadOnly()
		{
			IsReadOnly = true;
		}

		/// <summary>
		/// This stub creates and caches a primitive entry under "Edm" for any type it is given. WCF
		/// Data Services returns null for a type it does not treat as primitive.
		/// </summary>
		public static ResourceType GetPrimitiveResourceType(Type type)
		{
			lock (primitives)
			{
				if (!primitives.TryGetValue(type, out ResourceType primitive))
				{
					Type plain = Nullable.GetUnderlyingType(type) ?? type;
					primitives[type] = primitive = new ResourceType(type, ResourceTypeKind.Primitive, null, "Edm", plain == typeof(byte[]) ? "Binary" : plain.Name, false);
				}
				return primitive;
			}
		}
	}

	public class ResourceProperty
	{
		public ResourceProperty(string name, ResourcePropertyKind kind, ResourceType propertyResourceType)
		{
			Name = name;
			Kind = kind;
			ResourceType = propertyResourceType;
			CanReflectOnInstanceTypeProperty = true;
		}

		public string Name { get; }
		public ResourcePropertyKind Kind { get; }
		public ResourceType ResourceType { get; }
		public bool CanReflectOnInstanceTypeProperty { get; set; }
		public string MimeType { get; set; }
		public object CustomState { get; set; }
		public bool IsReadOnly { get; private set; }

		public void SetReadOnly()
		{
			IsReadOnly = true;
		}
	}

	public class ResourceSet
	{
		/// <summary>
		/// The element type is taken as it is in this stub. WCF Data Services throws unless it is
		/// an entity type.
		/// </summary>
		public ResourceSet(string name, ResourceType elementType)
		{
			Name = name;
			ResourceType = elementType;
		}

		public string Name { get; }
		public ResourceType ResourceType { get; }
		public object CustomState { get; set; }
		public bool IsReadOnly { get; private set; }

		public void SetReadOnly()
		{
			IsReadOnly = true;
		}
	}

	public sealed class ResourceAssociationSetEnd
	{
		public ResourceAssociationSetEnd(ResourceSet resourceSet, ResourceType resourceType, ResourceProperty resourceProperty)
		{
			ResourceSet = resourceSet;
			ResourceType = resourceType;
			ResourceProperty = resourceProperty;
		}

		public ResourceSet ResourceSet { get; }
		public ResourceType ResourceType { get; }
		public ResourceProperty ResourceProperty { get; }
	}

	public sealed class ResourceAssociationSet
	{
		public ResourceAssociationSet(string name, ResourceAssociationSetEnd end1, ResourceAssociationSetEnd end2)
		{
			Name = name;
			End1 = end1;
			End2 = end2;
		}

		public string Name { get; }
		public ResourceAssociationSetEnd End1 { get; }
		public ResourceAssociationSetEnd End2 { get; }
	}

	public class ServiceOperationParameter
	{
		public ServiceOperationParameter(string name, ResourceType parameterType)
		{
			Name = name;
			ParameterType = parameterType;
		}

		public string Name { get; }
		public ResourceType ParameterType { get; }
		public object CustomState { get; set; }
		public bool IsReadOnly { get; private set; }

		public void SetReadOnly()
		{
			IsReadOnly = true;
		}
	}

	public class ServiceOperation
	{
		/// <summary>
		/// The method string is stored unchecked in this stub. WCF Data Services accepts only GET
		/// or POST and checks the result kind against the result type and set.
		/// </summary>
		public ServiceOperation(string name, ServiceOperationResultKind resultKind, ResourceType resultType, ResourceSet resultSet, string method, IEnumerable<ServiceOperationParameter> parameters)
		{
			Name = name;
			ResultKind = resultKind;
			ResultType = resultType;
			ResourceSet = resultSet;
			Method = method;
			Parameters = (parameters ?? new ServiceOperationParameter[0]).ToList().AsReadOnly();
		}

		public string Name { get; }
		public ServiceOperationResultKind ResultKind { get; }
		public ResourceType ResultType { get; }
		public ResourceSet ResourceSet { get; }
		public string Method { get; }
		public ReadOnlyCollection<ServiceOperationParameter> Parameters { get; }
		public string MimeType { get; set; }
		public object CustomState { get; set; }
		public bool IsReadOnly { get; private set; }

		public void SetReadOnly()
		{
			IsReadOnly = true;
		}
	}

	public interface IDataServiceMetadataProvider
	{
		string ContainerName { get; }
		string ContainerNamespace { get; }
		IEnumerable<ResourceSet> ResourceSets { get; }
		IEnumerable<ResourceType> Types { get; }
		IEnumerable<ServiceOperation> ServiceOperations { get; }
		bool TryResolveResourceSet(string name, out ResourceSet resourceSet);
		ResourceAssociationSet GetResourceAssociationSet(ResourceSet resourceSet, ResourceType resourceType, ResourceProperty resourceProperty);
		bool TryResolveResourceType(string name, out ResourceType resourceType);
		IEnumerable<ResourceType> GetDerivedTypes(ResourceType resourceType);
		bool HasDerivedTypes(ResourceType resourceType);
		bool TryResolveServiceOperation(string name, out ServiceOperation serviceOperation);
	}

	public interface IDataServiceQueryProvider
	{
		object CurrentDataSource { get; set; }
		bool IsNullPropagationRequired { get; }
		IQueryable GetQueryRootForResourceSet(ResourceSet resourceSet);
		ResourceType GetResourceType(object target);
		object GetPropertyValue(object target, ResourceProperty resourceProperty);
		object GetOpenPropertyValue(object target, string propertyName);
		IEnumerable<KeyValuePair<string, object>> GetOpenPropertyValues(object target);
		object InvokeServiceOperation(ServiceOperation serviceOperation, object[] parameters);
	}

	public interface IDataServiceUpdateProvider : IUpdatable
	{
		void SetConcurrencyValues(object resourceCookie, bool? checkForEquality, IEnumerable<KeyValuePair<string, object>> concurrencyValues);
	}

	/// <summary>Markers of the expressions the host builds over resources whose types can't be reflected on; the query provider translates them.</summary>
	public static class DataServiceProviderMethods
	{
		public static object GetValue(object value, ResourceProperty property)
		{
			throw new NotSupportedException("DataServiceProviderMethods.GetValue is translated by the query provider.");
		}

		public static IEnumerable<T> GetSequenceValue<T>(object value, ResourceProperty property)
		{
			throw new NotSupportedException("DataServiceProviderMethods.GetSequenceValue is translated by the query provider.");
		}

		public static object Convert(object value, ResourceType type)
		{
			throw new NotSupportedException("DataServiceProviderMethods.Convert is translated by the query provider.");
		}

		public static bool TypeIs(object value, ResourceType type)
		{
			throw new NotSupportedException("DataServiceProviderMethods.TypeIs is translated by the query provider.");
		}
	}
}

namespace System.Data.Services
{
	using System.Linq;

	public interface IUpdatable
	{
		object CreateResource(string containerName, string fullTypeName);
		object GetResource(IQueryable query, string fullTypeName);
		object ResetResource(object resource);
		void SetValue(object targetResource, string propertyName, object propertyValue);
		object GetValue(object targetResource, string propertyName);
		void SetReference(object targetResource, string propertyName, object propertyValue);
		void AddReferenceToCollection(object targetResource, string propertyName, object resourceToBeAdded);
		void RemoveReferenceFromCollection(object targetResource, string propertyName, object resourceToBeRemoved);
		void DeleteResource(object targetResource);
		void SaveChanges();
		object ResolveResource(object resource);
		void ClearChanges();
	}
}
