using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.RelationDesigner.src;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Admin
{
	/// <summary>What the designers' web methods hand their saves to, with the seeded Admin session.</summary>
	public class DesignerJobTests
	{
		private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

		private static string NewObject(ISessionContext session, string name)
		{
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(name, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			return name + "#";
		}

		[Fact]
		public void InsertCounterStoresItsDefinitionAndRefusesASecondOfTheSameName()
		{
			var session = AdminSession.Admin();
			string name = Unique("VendorCounter");

			CounterController.InsertCounterDefinition(session, new CounterMetaData { Name = name, InitialValue = "1000", Increment = 5 });

			Assert.Equal(5, Meta.Readonly.Get<ICounterMetaData>(name, session).Increment);
			Assert.ThrowsAny<Exception>(() => CounterController.InsertCounterDefinition(session, new CounterMetaData { Name = name, InitialValue = "1", Increment = 1 }));
		}

		[Fact]
		public void InsertedValidationListKeepsItsNameAndBusinessObjectInItsRow()
		{
			var session = AdminSession.Admin();
			string name = Unique("VendorNames");
			var list = new ValidationListDefinition { RecId = ODB.NewGuid(session.ApplicationID()), Name = name, TableRef = "OrganizationalUnit#", DisplayName = name, Permissions = Permissions.AllOps };

			Meta.Writable.Insert(list, session);

			Assert.Equal(name, Meta.Readonly.Get<IValidationListDefinition>(list.RecId, session).Name);
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				// the row's own columns, which the list pickers read without the definition
				query.AddTable("Frs_def_validation_lists");
				query.AddFields("Name", "TableRef");
				query.AddWhere(r => r.tf["RecId"] == list.RecId);
				var row = query.Select(r => new { Name = r.tf["Name"].GetString(), TableRef = r.tf["TableRef"].GetString() }).Single();
				Assert.Equal(name, row.Name);
				Assert.Equal("OrganizationalUnit#", row.TableRef);
			}
		}

		[Fact]
		public void ClonedRoleGetsItsOwnPolicyDesktopAndBranding()
		{
			var session = AdminSession.Admin();
			string name = Unique("Contractor");

			var roles = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.AppDesignRoleController");
			roles.GetMethod("CloneRole").Invoke(Activator.CreateInstance(roles, true), new object[] { "SelfService", name, session });

			Assert.NotNull(Meta.Readonly.Get<IRolePolicyMetaData>(name, session));
			var desktop = Meta.Readonly.Get<IRoleWindowOptions>(name, session);
			Assert.NotEqual("SelfService", desktop.BrandingID);
			Assert.NotNull(Meta.Readonly.Get<IBrandingOptions>(desktop.BrandingID, session));
		}

		[Fact]
		public void SavedRelationshipIsListedOnBothBusinessObjects()
		{
			var session = AdminSession.Admin();
			string vendor = NewObject(session, Unique("Vendor")), supplier = NewObject(session, Unique("Supplier"));
			var controller = new RelationDesignerController(session);
			var relation = new RelationshipMetaData
			{
				Tag = "Supplier", DesignerName = "Supplier", DisplayName = "Supplier", Binding = RelationshipBinding.ByReference,
				Direction = RelationshipDirection.Forward, Implementation = RelationshipImplementation.ForeignKey,
				ForeignKey = new ForeignKeyFields { FKField = "Name", PKField = "RecId" },
				HereCardinality = RelationshipCardinality.Many, ThereCardinality = RelationshipCardinality.One
			};

			var result = (UpdateDefResponse)typeof(RelationDesignerController).GetMethod("SaveRelation", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(controller, new object[] { vendor, supplier, "", relation, DateTime.MinValue, DateTime.MinValue });

			Assert.True(result.ok, result.message);
			Assert.Contains(controller.GetRelationships(vendor), r => r.Key == supplier + ".Supplier");
			Assert.Contains(controller.GetRelationships(supplier), r => r.Key == vendor + ".Supplier");
		}

		[Fact]
		public void ARuleChangeTouchesItsBusinessObject()
		{
			var session = AdminSession.Admin();
			string vendor = NewObject(session, Unique("Vendor"));
			var before = Meta.Writable.Get<TableMetaData>(vendor, session).LastModified;

			var touched = global::SaaS.BusinessRules.BusinessRule.UpdateBusinessObjectState(session, vendor);

			Assert.True(touched.LastModified > before);
			Assert.Equal(touched.LastModified, Meta.Writable.Get<TableMetaData>(vendor, session).LastModified);
		}
	}
}
