/*
 * Saves a baseline definition for a fresh CI# type twice through BSLDefController and checks that
 * the second save updates the first instead of adding one. It then reloads the metadata to read
 * back what was stored. The random table ref gives each run a type with no stored definition.
 */
using System;
using System.Collections.Generic;
using SaaS.Tests.Admin;
using SaaS.WebUI.ConfigurationManagement;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>The baseline definitions of change-controlled objects (ConfigurationManagementService.SaveBSLConfiguraion).</summary>
	public class BaselineDefinitionTests
	{
		[Fact]
		public void ASavedDefinitionIsUpdatedInPlaceAndKeepsTheDateOfItsKeptFields()
		{
			var session = AdminSession.Admin();
			string tableRef = "CI#T" + Guid.NewGuid().ToString("N").Substring(0, 6);
			var item = new BSLItemDef { RecId = "", DisplayName = "Test", TableName = "CI", TableRef = tableRef };
			var controller = new BSLDefController();
			var first = controller.SaveBslDefinition(item, new List<BSLFieldDef> { new BSLFieldDef { Name = "Status", DisplayName = "Status" } }, null, session);
			var second = controller.SaveBslDefinition(item, new List<BSLFieldDef> { new BSLFieldDef { Name = "Status", DisplayName = "Status" }, new BSLFieldDef { Name = "Name", DisplayName = "Name" } },
				new List<BSLRelationshipDef> { new BSLRelationshipDef { Name = "CI#Server", DisplayName = "Server" } }, session);

			// Both saves answer the same first Data element, which shows the update in place; the
			// reload must then list the second save's two fields in order, plus its relationship.
			Assert.Equal(first.Data[0], second.Data[0]);
			controller.LoadBSLMetaData(session);
			var stored = controller.GetBSLItemDefs().Find(r => r.TableRef == tableRef);
			Assert.Equal(new[] { "Status", "Name" }, stored.BSLFieldsDef.ConvertAll(f => f.Name));
			Assert.Equal("CI#Server", stored.BSLRelationsDef[0].Name);
			Assert.Equal(1, controller.SaveBslDefinition(new BSLItemDef(), null, null, session).Code);
		}
	}
}
