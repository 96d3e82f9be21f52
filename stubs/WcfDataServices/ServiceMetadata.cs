// Stands in for WCF Data Services' $metadata writer: the metadata provider's types, sets and service operations as a CSDL (EDMX 1.0) document.
using System.Data.Services.Providers;
using System.Linq;
using System.Xml.Linq;

namespace System.Data.Services
{
	internal static class ServiceMetadata
	{
		private static readonly XNamespace edmx = "http://schemas.microsoft.com/ado/2007/06/edmx";
		private static readonly XNamespace m = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
		private static readonly XNamespace edm = "http://schemas.microsoft.com/ado/2008/09/edm";

		internal static XDocument Of(IDataServiceMetadataProvider metadata)
		{
			// Unlike WCF Data Services, this writer emits no navigation properties, associations,
			// association sets or BaseType, Abstract and OpenType attributes. It also gives every
			// entity type, derived ones too, a Key that lists inherited keys.
			var types = metadata.Types.Where(t => t.ResourceTypeKind != ResourceTypeKind.Primitive).Select(type =>
				new XElement(edm + (type.ResourceTypeKind == ResourceTypeKind.EntityType ? "EntityType" : "ComplexType"), new XAttribute("Name", type.Name),
					type.ResourceTypeKind == ResourceTypeKind.EntityType ? new XElement(edm + "Key", type.KeyProperties.Select(k => new XElement(edm + "PropertyRef", new XAttribute("Name", k.Name)))) : null,
					type.PropertiesDeclaredOnThisType.Where(p => (p.Kind & (ResourcePropertyKind.Primitive | ResourcePropertyKind.ComplexType)) != 0).Select(p =>
						new XElement(edm + "Property", new XAttribute("Name", p.Name), new XAttribute("Type", p.ResourceType.FullName),
							new XAttribute("Nullable", (p.Kind & ResourcePropertyKind.Key) == 0 && (!p.ResourceType.InstanceType.IsValueType || Nullable.GetUnderlyingType(p.ResourceType.InstanceType) != null) ? "true" : "false")))));
			var container = new XElement(edm + "EntityContainer", new XAttribute("Name", metadata.ContainerName), new XAttribute(m + "IsDefaultEntityContainer", "true"),
				metadata.ResourceSets.Select(s => new XElement(edm + "EntitySet", new XAttribute("Name", s.Name), new XAttribute("EntityType", s.ResourceType.FullName))),
				metadata.ServiceOperations.Select(o => new XElement(edm + "FunctionImport", new XAttribute("Name", o.Name),
					o.ResultType == null ? null : new XAttribute("ReturnType", o.ResultKind == ServiceOperationResultKind.DirectValue || o.ResultKind == ServiceOperationResultKind.QueryWithSingleResult ? o.ResultType.FullName : "Collection(" + o.ResultType.FullName + ")"),
					o.ResourceSet == null ? null : new XAttribute("EntitySet", o.ResourceSet.Name), new XAttribute(m + "HttpMethod", o.Method),
					o.Parameters.Select(p => new XElement(edm + "Parameter", new XAttribute("Name", p.Name), new XAttribute("Type", p.ParameterType.FullName), new XAttribute("Mode", "In"))))));
			return new XDocument(new XElement(edmx + "Edmx", new XAttribute("Version", "1.0"), new XAttribute(XNamespace.Xmlns + "edmx", edmx),
				new XElement(edmx + "DataServices", new XAttribute(XNamespace.Xmlns + "m", m), new XAttribute(m + "DataServiceVersion", "2.0"),
					new XElement(edm + "Schema", new XAttribute("Namespace", metadata.ContainerNamespace), types, container))));
		}
	}
}
