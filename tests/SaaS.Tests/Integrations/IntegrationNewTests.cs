/*
 * Tests of the file adapter over a temporary folder of CSV files, plus one connection of another
 * type that describes the tenant's database. Each test builds a connection definition, turns it
 * into an adapter factory and calls TestConnection, which answers an empty string on success and a
 * message otherwise. The CSV test then lists tables and fields through the factory's container. It
 * runs a JSON data mapping through GetAssetXML and compares the resulting Asset elements as
 * flattened strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BrideRa.Integration.Adapter.Configuration;
using Newtonsoft.Json;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class IntegrationNewTests
	{
		/// <summary>
		/// Full type name of the file adapter definition, handed to GetConnectionDef so it builds
		/// that kind of definition from the JSON settings.
		/// </summary>
		private const string FileType = "BrideRa.Integration.Adapter.Configuration.FileAdapterConnectionDef";

		/// <summary>
		/// Builds a fresh definition on each call, so a test can change one without affecting the
		/// others. The TenantID attribute set here is what the mapping's $(TenantID) placeholder
		/// turns into ("for localhost" in the expected rows).
		/// </summary>
		private static ConnectionDef Folder(string path)
		{
			var def = HelperBase.GetConnectionDef(FileType, JsonConvert.SerializeObject(new { FilePath = path, FileName = "*.csv", FileType = "csv" }));
			def.SetAttribute("TenantID", "localhost");
			return def;
		}

		[Fact]
		public void AFolderOfCsvFilesIsDescribedAndItsRowsReadThroughTheMapping()
		{
			// The GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder
			// under the temp path.
			var folder = Path.Combine(Path.GetTempPath(), "csv-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				// CRLF line ends, a quoted value that contains a comma, and a value padded with
				// spaces. The expected output keeps "Scanner jams, tray 1" as one field and loses
				// the padding through Trim. people.csv uses bare LF line ends.
				File.WriteAllText(Path.Combine(folder, "incidents.csv"), "Title,State,Opened\r\n\"Scanner jams, tray 1\",Logged,2026-12-01\r\n  VPN drops ,Active,2026-12-02\r\n");
				File.WriteAllText(Path.Combine(folder, "people.csv"), "Name,Email\nAnna,anna@example.com\n");
				var factory = HelperBase.CreateAdapterBaseFactory(Folder(folder));

				Assert.Equal(string.Empty, HelperBase.TestConnection(factory.CreateAdapter()));
				var container = factory.CreateContainer();
				// Each CSV file becomes one table named after the file, and the assertion fixes
				// their order.
				Assert.Equal(new[] { "incidents.csv", "people.csv" }, container.GetMetadataTableNames().ToArray());
				Assert.Equal(new[] { "Title", "State", "Opened" }, container.GetMetadataTable("incidents.csv").Fields.ToArray());

				// The first source value names its column with the table prefix, and the others
				// name it bare. DateFormat turns "2026-12-01" into "01.12.2026", and Concat
				// appends the tenant text to the State value.
				var mapping = JsonConvert.DeserializeObject<DataMappingDef>("{\"SourceObjects\":[\"incidents.csv\"],\"FieldMapDefs\":[" +
					"{\"TargetField\":\"Subject\",\"SourceValueDef\":{\"Value\":\"Upper(Trim(incidents.csv.Title))\"}}," +
					"{\"TargetField\":\"Symptom\",\"SourceValueDef\":{\"Value\":\"Concat(State, ' for $(TenantID)')\"}}," +
					"{\"TargetField\":\"Opened\",\"SourceValueDef\":{\"Value\":\"DateFormat(Opened, dd.MM.yyyy)\"}}]}");
				// With Batch set to 2, both data rows of incidents.csv come back as Asset
				// elements.
				var xml = XElement.Parse(HelperBase.GetAssetXML(new SyncInfo { Batch = 2 }, mapping, Folder(folder), null, false));
				// Flattens each Asset into "Name=value|Name=value" so a whole row compares as one
				// string.
				var assets = xml.Elements("Asset").Select(a => string.Join("|", a.Elements("Field").Select(f => (string)f.Attribute("Name") + "=" + f.Value))).ToArray();
				Assert.Equal(new[]
				{
					"Subject=SCANNER JAMS, TRAY 1|Symptom=Logged for localhost|Opened=01.12.2026",
					"Subject=VPN DROPS|Symptom=Active for localhost|Opened=02.12.2026"
				}, assets);
				// Without a batch size, the same mapping gives a single Asset.
				Assert.Single(XElement.Parse(HelperBase.GetAssetXML(new SyncInfo(), mapping, Folder(folder), null, false)).Elements("Asset"));

				// Points the Subject field at a column that no CSV header has, which makes
				// GetAssetXML throw instead of producing assets.
				mapping.FieldMapDefs[0].SourceValueDef.Value = "Priority";
				Assert.Equal("The source has no column Priority.", Assert.Throws<InvalidOperationException>(() => HelperBase.GetAssetXML(new SyncInfo(), mapping, Folder(folder), null, false)).Message);
			}
			finally
			{
				// Deletes recursively in finally, so the folder and both files go even when an
				// assertion fails.
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void AMissingFolderIsWhatTestConnectionAnswers()
		{
			// The folder is never created, so TestConnection reports that it is missing instead of
			// throwing.
			var folder = Path.Combine(Path.GetTempPath(), "none-" + Guid.NewGuid().ToString("N"));
			Assert.Equal("The folder '" + folder + "' does not exist.", HelperBase.TestConnection(HelperBase.CreateAdapterBaseFactory(Folder(folder)).CreateAdapter()));

			// an upload is read from the tenant's local copy, not from FilePath
			var upload = HelperBase.GetConnectionDef(FileType, JsonConvert.SerializeObject(new { Protocol = "upload", FilePath = Path.GetTempPath(), LocalFilePath = folder, TenantID = "localhost" }));
			// The expected path is LocalFilePath/Input/TenantID. Here the tenant comes from the
			// JSON settings rather than from SetAttribute.
			Assert.Equal("The folder '" + Path.Combine(folder, "Input", "localhost") + "' does not exist.", HelperBase.TestConnection(HelperBase.CreateAdapterBaseFactory(upload).CreateAdapter()));
		}

		[Fact]
		public void AnyOtherConnectionDescribesTheTenantsDatabase()
		{
			var session = SaaS.Tests.Records.RecordSession.Admin();
			// Any other definition type takes only the tenant's application ID, and the factory
			// then describes that tenant's tables.
			var def = HelperBase.GetConnectionDef("BRADALIN.Integration.Connection.BRADALINConnectionDef", "{\"TenantID\":\"" + session.ApplicationID() + "\"}");
			var factory = HelperBase.CreateAdapterBaseFactory(def);

			Assert.Equal(string.Empty, HelperBase.TestConnection(factory.CreateAdapter()));
			// The field name is matched case-insensitively, so "Subject" or "subject" both pass.
			Assert.Contains("subject", factory.CreateContainer().GetMetadataTable("Incident").Fields, StringComparer.OrdinalIgnoreCase);
		}
	}
}
