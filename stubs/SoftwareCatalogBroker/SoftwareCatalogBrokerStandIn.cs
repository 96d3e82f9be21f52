// Stands in for the Global Software Catalog broker, the outside server that holds the shared catalog of software
// manufacturers, product families, products, SKUs, licence models, recognition rules and languages and answers the
// tenant's look-ups by catalog id (GscId). It holds a small catalog of its own and looks the requested ids up in it.
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Catalog;

namespace SoftwareCatalogBroker
{
	public static class SoftwareCatalogBrokerStandIn
	{
		private static readonly DateTime Published = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static readonly List<IGscCatalogObject> Catalog = new List<IGscCatalogObject>
		{
			new Publisher { GscId = "GSC-MFR-0001", Manufacturer = "Contoso Software", GscLastModDateTime = Published, IsGscRecord = true },
			new Publisher { GscId = "GSC-MFR-0002", Manufacturer = "Fabrikam Labs", GscLastModDateTime = Published, IsGscRecord = true },
			new ProductFamily { GscId = "GSC-FAM-0001", Name = "Contoso Office", ManufacturerLink = "GSC-MFR-0001", GscLastModDateTime = Published, IsGscRecord = true },
			new SoftwareProduct { GscId = "GSC-PRD-0001", Name = "Contoso Writer", Version = "12.0", ManufacturerLink = "GSC-MFR-0001", FRS_LM_SoftwareFamilyLink = "GSC-FAM-0001", GscLastModDateTime = Published, IsGscRecord = true },
			new SoftwareProduct { GscId = "GSC-PRD-0002", Name = "Contoso Sheets", Version = "12.0", ManufacturerLink = "GSC-MFR-0001", FRS_LM_SoftwareFamilyLink = "GSC-FAM-0001", GscLastModDateTime = Published, IsGscRecord = true },
			new SoftwareProduct { GscId = "GSC-PRD-0003", Name = "Fabrikam Draw", Version = "3.1", ManufacturerLink = "GSC-MFR-0002", GscLastModDateTime = Published, IsGscRecord = true },
			new Sku { GscId = "GSC-SKU-0001", PartNumber = "CW-12-STD", Description = "Contoso Writer 12 Standard", ManufacturerLink = "GSC-MFR-0001", EntitlementCount = 1, GscLastModDateTime = Published, IsGscRecord = true },
			new LicenseModel { GscId = "GSC-LIC-0001", Name = "Per device", BasicType = "Device", Description = "One installation on one device", GscLastModDateTime = Published, IsGscRecord = true },
			new SoftwareRecognitionRule { GscId = "GSC-RUL-0001", Name = "Contoso Writer 12.x", Version = "12.*", ManufacturerLink = "GSC-MFR-0001", GscLastModDateTime = Published, IsGscRecord = true },
			new SoftwareLanguage { GscId = "GSC-LNG-0001", Language = "English", GscLastModDateTime = Published, IsGscRecord = true },
			new SoftwareLanguage { GscId = "GSC-LNG-0002", Language = "German", GscLastModDateTime = Published, IsGscRecord = true }
		};

		/// <summary>The catalog objects of one kind with the given ids; with includeRelated = Manufacturer also their manufacturers.</summary>
		public static CatalogSearchResult GetById<T>(CatalogObject.Type type, string[] gscIds, CatalogObject.Type includeRelated) where T : class, IGscCatalogObject
		{
			var ids = (gscIds ?? new string[0]).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
			var found = Catalog.OfType<T>().Where(o => ids.Contains(o.GscId, StringComparer.OrdinalIgnoreCase)).ToList();
			var result = new CatalogSearchResult { Type = type, IsSuccess = ids.Length > 0 && found.Count == ids.Length };
			if (!result.IsSuccess)
			{
				var missing = ids.Where(id => !found.Any(o => string.Equals(o.GscId, id, StringComparison.OrdinalIgnoreCase)));
				result.Error = ids.Length == 0 ? "No catalog id given" : "Not in the catalog: " + string.Join(", ", missing);
				return result;
			}

			Set(result, found.Cast<IGscCatalogObject>());
			if (includeRelated == CatalogObject.Type.Manufacturer && type != CatalogObject.Type.Manufacturer)
			{
				var links = found.Select(o => Publisher.LinkedTo(o)).Where(l => l != null).ToList();
				result.Manufacturers = Catalog.OfType<Publisher>().Where(p => links.Contains(p.GscId)).ToList();
			}
			return result;
		}

		/// <summary>Opens the catalog for a tenant's session; fails when the catalog holds no manufacturers to answer from. Returns the objects it holds.</summary>
		public static int Connect()
		{
			if (!Catalog.OfType<Publisher>().Any())
			{
				throw new InvalidOperationException("The software catalog holds no manufacturers");
			}
			return Catalog.Count;
		}

		/// <summary>All the catalog's objects of one kind.</summary>
		public static IEnumerable<IGscCatalogObject> All(CatalogObject.Type type)
		{
			return Catalog.Where(o => TypeOf(o) == type).ToList();
		}

		/// <summary>The catalog's current copy of an object of the given kind, or null.</summary>
		public static IGscCatalogObject Find(CatalogObject.Type type, string gscId)
		{
			return Catalog.FirstOrDefault(o => TypeOf(o) == type && string.Equals(o.GscId, gscId, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The catalog object of the given kind whose values equal all the conditions' values (Condition "="), or null.</summary>
		public static IGscCatalogObject Match(CatalogObject.Type type, GscSearchCondition[] conditions)
		{
			if (conditions == null || conditions.Length == 0)
			{
				return null;
			}
			return Catalog.Where(o => TypeOf(o) == type).FirstOrDefault(o => conditions.All(c =>
			{
				var value = o.CmdbValues.FirstOrDefault(v => string.Equals(v.Key, c.FieldName, StringComparison.OrdinalIgnoreCase)).Value;
				return c.Condition == "=" && value != null && string.Equals(value.ToString(), Convert.ToString(c.FieldValue), StringComparison.OrdinalIgnoreCase);
			}));
		}

		public static CatalogObject.Type TypeOf(IGscCatalogObject o)
		{
			if (o is Sku) return CatalogObject.Type.Sku;
			if (o is Publisher) return CatalogObject.Type.Manufacturer;
			if (o is ProductFamily) return CatalogObject.Type.ProductFamily;
			if (o is SoftwareProduct) return CatalogObject.Type.SoftwareProduct;
			if (o is SoftwareRecognitionRule) return CatalogObject.Type.InstRule;
			if (o is LicenseModel) return CatalogObject.Type.LicenseModel;
			if (o is SoftwareLanguage) return CatalogObject.Type.SoftwareLanguage;
			return CatalogObject.Type.None;
		}

		private static void Set(CatalogSearchResult result, IEnumerable<IGscCatalogObject> objects)
		{
			result.Skus = objects.OfType<Sku>().ToList();
			result.Manufacturers = objects.OfType<Publisher>().ToList();
			result.Families = objects.OfType<ProductFamily>().ToList();
			result.Products = objects.OfType<SoftwareProduct>().ToList();
			result.Rules = objects.OfType<SoftwareRecognitionRule>().ToList();
			result.LicenseModels = objects.OfType<LicenseModel>().ToList();
			result.SoftwareLanguages = objects.OfType<SoftwareLanguage>().ToList();
		}
	}
}
