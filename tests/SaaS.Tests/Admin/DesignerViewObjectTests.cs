using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	// a seeded business object stored on a database view (ServiceReqDeliveryAvgView, an aggregate that no index can be put on)
	// saves a field label through the designer's path (BusinessObjectAPI.SaveBusinessObject) without the designer adding a primary key
	public class DesignerViewObjectTests
	{
		[Fact]
		public void AnObjectOnAViewSavesAFieldLabelWithoutGettingAnIndexAndAStaleCopyIsAConflict()
		{
			var session = AdminSession.Admin();
			string label = "Average " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var table = JsonReadWrite.JsonObject.JsonToObject<TableMetaData>(
				BusinessObjectCtrl.GetObjectDefinition(session, "ServiceReqDeliveryAvgView#", new DDLResult()).TableDef);
			table.Fields["Average"].DisplayName = label;
			string json = JsonReadWrite.JsonObject.ObjectToJson(table);

			var saved = BusinessObjectCtrl.SaveBusinessObject(session, json, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);
			var stale = BusinessObjectCtrl.SaveBusinessObject(session, json, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);

			Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			var read = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("ServiceReqDeliveryAvgView#", session);
			Assert.Equal(label, read.Fields["Average"].DisplayName);
			Assert.Empty(read.Indexes);
			Assert.Contains("Data conflict", stale.Errors.Single());
		}
	}
}
