/*
 * Exercises the business-object designer's server calls against the tenant database with an Admin
 * session: creating an object, opening it in the field tree, filtering its field list, and
 * refusing a stale save. Each test builds a uniquely named object with NewObjectDefinition, which
 * serialises a TableMetaData to the JSON that CreateBusinessObject takes. It then checks the
 * outcome in the database's own catalogue through ColumnExists, or through the designer's read
 * methods. Names end in six hex characters of a fresh GUID, so repeated runs against the same
 * database don't collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	/// <summary>
	/// The tests share no state: each makes its own objects and leaves them in the database.
	/// </summary>
	public class AdminJobTests
	{
		/// <summary>The designer's new business object: the program's system fields and the given fields.</summary>
		internal static string NewObjectDefinition(string name, ISessionContext session, params string[] fields)
		{
			// Every dictionary and list is set to an empty instance rather than left null. The
			// display field is the first given field, so at least one field must be passed or
			// fields[0] throws IndexOutOfRangeException. TableRef is the name plus '#', the form
			// the other calls use to look the object up.
			var table = new TableMetaData
			{
				TableRef = name + "#", TableName = name, DesignerName = name, DisplayName = name, PrimaryKeyFieldRef = "RecId",
				DisplayFieldRef = fields[0], Fields = new Dictionary<string, FieldMetaData>(), FieldsEncryption = new Dictionary<string, FieldEncryptionMetaData>(),
				FieldsPublicEncryption = new Dictionary<string, FieldPublicEncryptionMetaData>(), ValidatedFields = new Dictionary<string, ValidatedFieldMetaData>(),
				Relationships = new Dictionary<string, RelationshipMetaData>(), Rel2 = new Dictionary<string, Rel2MetaData>(),
				Indexes = new Dictionary<string, IndexMetaData>(), CalculatedRules = new Dictionary<string, FieldCalculateRule>(),
				CompositeContracts = new List<string>(), AuditedFieldsAndRelationships = new List<string>(), Annotations = new Dictionary<string, object>(),
				SearchDefaultFields = new List<DisplayField>(), SearchPreviewFields = new List<DisplayField>()
			};
			// System fields go in first. Dictionary.Add throws ArgumentException if a given field
			// repeats a system field name or another given field.
			foreach (var field in CompositeTable.GetDefaultSystemFields(session))
				table.Fields.Add(field.Key, (FieldMetaData)field.Value);
			// Each given field becomes a stored, nullable Text column of length 100.
			foreach (var field in fields)
			{
				table.Fields.Add(field, new FieldMetaData
				{
					FieldName = field, DisplayName = field, DesignerName = field, DataType = MetaDataDefinition.DBDataType.Text, Length = 100,
					Stored = true, Nullable = true
				});
			}
			// This JSON string is the definition argument CreateBusinessObject takes.
			return JsonReadWrite.JsonObject.ObjectToJson(table);
		}

		/// <summary>
		/// Asks the database's catalogue rather than the metadata, so it shows whether a save
		/// really altered the physical table.
		/// </summary>
		private static bool ColumnExists(ISessionContext session, string table, string column)
		{
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("INFORMATION_SCHEMA.COLUMNS");
				// The table name here is the bare object name, without the '#' that table refs
				// carry.
				query.AddWhere(r => r.tf["TABLE_NAME"] == table && r.tf["COLUMN_NAME"] == column);
				return query.Any();
			}
		}

		/// <summary>
		/// Creation must report Ok, add the physical column for a given field, list the object
		/// under its table ref, and give a new record a RecId default of 32 upper-case hex digits.
		/// </summary>
		[Fact]
		public void CreateBusinessObjectMakesItsTableAndListsIt()
		{
			var session = AdminSession.Admin();
			string name = "Vendor" + Guid.NewGuid().ToString("N").Substring(0, 6);

			var result = BusinessObjectCtrl.CreateBusinessObject(session, NewObjectDefinition(name, session, "Name", "Phone"), new Dictionary<string, string>(), DateTime.UtcNow);

			// The error list is joined into the failure message, so a failed create shows why.
			Assert.True(result.Ok, string.Join("; ", result.Errors));
			Assert.True(ColumnExists(session, name, "Phone"));
			// row[0] is compared with the table ref, the name plus '#'.
			Assert.Contains(AppDesignCtrl.GetAllBusinessObjects(session, name), row => row[0] == name + "#");
			// its new-record form's defaults: the designer's RecId rule $(NewGuid())
			Assert.Matches("^[0-9A-F]{32}$", (string)ObjectSave.GetDefaultValues(session, name + "#", "(new1)", new string[0]).Objects["(new1)"].Values["RecId"]);
		}

		[Fact]
		public void ADesignerMadeObjectOpensInTheFieldTreeAndKeepsItsNamedRelationship()
		{
			var session = AdminSession.Admin();
			// One suffix names both objects, tying them to the same run.
			string suffix = Guid.NewGuid().ToString("N").Substring(0, 6), depot = "Depot" + suffix, carrier = "Carrier" + suffix;
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, NewObjectDefinition(depot, session, "Name"), new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			// Both objects exist before the relationship below points from the depot to the
			// carrier.
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, NewObjectDefinition(carrier, session, "Name"), new Dictionary<string, string>(), DateTime.UtcNow).Ok);

			// the designer's system fields RecId (UniqueIdentifier) and ReadOnly (Flag) are the field tree's record id and flag
			var tree = new TableOrRef();
			FillFieldTreeData.FillFieldTree(depot + "#", tree, session);
			Assert.Equal("UniqueIdentifier", tree.Fields.Single(f => f.MetaData.FieldName == "RecId").DataType);
			Assert.Equal("Boolean", tree.Fields.Single(f => f.MetaData.FieldName == "ReadOnly").DataType);

			// a named relationship saved with the object is read back on both sides
			var read = Meta.Writable.Get<TableMetaData>(depot + "#", session);
			// The relationship is keyed by its HereName. The depot side is the master, and the
			// link table name is empty.
			read.Rel2["ShipsWith"] = new Rel2MetaData { HereName = "ShipsWith", ThereName = "ShipsFor", DesignerName = "DepotCarrier", TableRefThere = carrier + "#",
				MasterHere = true, LinkTable = new Rel2LinkTable { LinkTableName = "" } };
			// read.LastModified is passed as both timestamps, so the save isn't taken as a
			// conflict. The stale-save test moves the first of them back and is refused.
			var saved = BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(read), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string>(), read.LastModified, read.LastModified);
			Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			// Read back through the read-only metadata view: the depot side still names the
			// carrier as its other table.
			Assert.Equal(carrier + "#", Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(depot + "#", session).Rel2["ShipsWith"].TableRefThere);
			// On the carrier side the relationship is keyed by its ThereName and isn't the master,
			// the reverse of MasterHere on the depot side.
			Assert.False(Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(carrier + "#", session).Rel2["ShipsFor"].MasterHere);
		}

		[Fact]
		public void TheDesignersFieldListKeepsTheFieldsStartingWithTheTypedName()
		{
			var session = AdminSession.Admin();
			string name = "Courier" + Guid.NewGuid().ToString("N").Substring(0, 6);
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, NewObjectDefinition(name, session, "Name"), new Dictionary<string, string>(), DateTime.UtcNow).Ok);

			// AdminAPI.asmx GetObjectsFields: the date fields whose name starts with the typed "Created"
			var fields = AppDesignCtrl.GetBusinessObjectFields(session, "Created", name + "#", "dateall").Select(f => f[0]);

			// Comparing the whole sequence also checks that no other date field starts with
			// 'Created'.
			Assert.Equal(new[] { "CreatedDateTime" }, fields);
		}

		[Fact]
		public void SavingABusinessObjectChangedSinceItWasReadIsRefused()
		{
			var session = AdminSession.Admin();
			string name = "Supplier" + Guid.NewGuid().ToString("N").Substring(0, 6);
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, NewObjectDefinition(name, session, "Name"), new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			var read = Meta.Writable.Get<TableMetaData>(name + "#", session);
			// A new field as JSON, passed in the list argument of the save. The last assertion
			// checks that its column never appears.
			var field = "{\"FieldName\":\"City\",\"DisplayName\":\"City\",\"DataType\":\"Text\",\"Length\":60,\"Stored\":true,\"Nullable\":true}";

			// The first timestamp is five seconds before the definition's LastModified, as if it
			// had been read before someone else's save. That mismatch makes the save answer a
			// 'Data conflict' error.
			var stale = BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(read), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string> { field }, read.LastModified.AddSeconds(-5), read.LastModified);

			Assert.False(stale.Ok);
			Assert.Contains(stale.Errors, e => e.Contains("Data conflict"));
			// The refusal leaves the schema untouched: no City column is added.
			Assert.False(ColumnExists(session, name, "City"));
		}
	}
}
