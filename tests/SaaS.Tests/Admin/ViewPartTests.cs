/*
 * Tests view parts of the IncidentView# materialised view, translation saving, metadata
 * validation, validator runs and auto-fixes against the seeded tenant. Most tests write their own
 * rows through the Scalar helper, using random GUID-based names or ids. They then remove those
 * rows in finally blocks, so later tests see the seeded data unchanged. Some private controller
 * methods are reached through reflection with NonPublic and Static binding flags. One test also
 * sets System.Web.HttpContext.Current and the AppDomain path data, and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.StandardizedMetadata;
using SaaS.WebUI;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.MetadataServices;
using Xunit;

namespace SaaS.Tests.Admin
{
	// view parts of the materialised view IncidentView# (41-views.sql), translations, metadata validation
	public class ViewPartTests
	{
		/// <summary>
		/// Runs raw SQL on an admin connection. Text that starts with "SELECT" (case-sensitive)
		/// returns its single value converted to int. Anything else returns the affected row count,
		/// so "DELETE ... WHERE recid = 'X'" returns 1 if that row existed and 0 if not.
		/// </summary>
		private static int Scalar(SessionContext session, string sql)
		{
			using (var connection = AdminSession.Open(session))
			{
				var command = connection.CreateCommand();
				command.CommandText = sql;
				return sql.StartsWith("SELECT") ? Convert.ToInt32(command.ExecuteScalar()) : command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void ViewPartIsBuiltFromTheIncidentsAndSynchronisedWithANewOne()
		{
			var session = AdminSession.Admin();
			// The part name is "Part" plus eight hex digits. The incident id is a 32-digit
			// upper-case hex string, in the same form as the recid values used elsewhere in these
			// tests.
			string name = "Part" + Guid.NewGuid().ToString("N").Substring(0, 8), recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			// The mappings copy the incident's Subject and Status into view columns of the same
			// names.
			MaterializedViewDesignController.SaveViewPart(session, "IncidentView#", null, new ViewPartMetaData
			{
				Name = name, ViewRef = "IncidentView#", TableRef = "Incident#", TenantUrl = "",
				Mappings = new Dictionary<string, ViewMapping>
				{
					{ "Subject", new ViewMapping { ViewMappingType = ViewMappingType.FieldMapping, Value = "Subject" } },
					{ "Status", new ViewMapping { ViewMappingType = ViewMappingType.FieldMapping, Value = "Status" } }
				}
			});
			// The finally block deletes the incident and the view part even if an assertion fails.
			// Deleting an incident that was never inserted just affects no rows.
			try
			{
				MaterializedViewDesignController.BuildViewPart(session, "IncidentView#", name);
				// the rows of the incidents created or changed so far (a row without those dates is not taken)
				int incidents = Scalar(session, "SELECT count(*) FROM incident WHERE createddatetime IS NOT NULL OR lastmoddatetime IS NOT NULL");
				// The join requires both the source recid and the subject to match. An equal count
				// therefore means one correctly mapped row per counted incident, with none missing
				// and none extra.
				Assert.Equal(incidents, Scalar(session, $"SELECT count(*) FROM incidentview v JOIN incident i ON i.recid = v.sourcerecid AND i.subject = v.subject WHERE v.viewpart = '{name}'"));
				// Building a part that is already built must fail. Assert.Throws demands the exact
				// type Exception, not a subclass.
				Assert.Throws<Exception>(() => MaterializedViewDesignController.BuildViewPart(session, "IncidentView#", name));

				// The incident is inserted after the build, so only synchronisation can bring it
				// into the view part.
				Scalar(session, $"INSERT INTO incident (recid, incidentnumber, subject, status, createddatetime, lastmoddatetime) VALUES ('{recId}', 19999, 'Part test fan', 'Logged', now() AT TIME ZONE 'utc', now() AT TIME ZONE 'utc')");
				// An empty string is the success result of synchronisation.
				Assert.Equal(string.Empty, MaterializedViewDesignController.SynchronizeViewPart(session, "IncidentView#", name));
				Assert.Equal(1, Scalar(session, $"SELECT count(*) FROM incidentview WHERE viewpart = '{name}' AND sourcerecid = '{recId}' AND subject = 'Part test fan'"));
				// An unknown part name gives back a message instead of throwing.
				Assert.Equal("View Part named NoSuchPart is absent", MaterializedViewDesignController.SynchronizeViewPart(session, "IncidentView#", "NoSuchPart"));
			}
			finally
			{
				Scalar(session, $"DELETE FROM incident WHERE recid = '{recId}'");
				MaterializedViewDesignController.DeleteViewPart(session, "IncidentView#", name);
			}
		}

		[Fact]
		public void ViewPartIsBuiltOverAnIncidentWithoutNumberAndStatus()
		{
			var session = AdminSession.Admin();
			string name = "Part" + Guid.NewGuid().ToString("N").Substring(0, 8), recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			// The incident has only a recid, a subject and a creation date. Its number and status
			// stay NULL.
			Scalar(session, $"INSERT INTO incident (recid, subject, createddatetime) VALUES ('{recId}', 'Part test kiosk', now() AT TIME ZONE 'utc')");
			MaterializedViewDesignController.SaveViewPart(session, "IncidentView#", null, new ViewPartMetaData
			{
				Name = name, ViewRef = "IncidentView#", TableRef = "Incident#", TenantUrl = "",
				Mappings = new[] { "IncidentNumber", "Subject", "Status" }.ToDictionary(f => f, f => new ViewMapping { ViewMappingType = ViewMappingType.FieldMapping, Value = f })
			});
			try
			{
				// the empty number (int) and status (citext) go into the part's insert as one NULL parameter
				MaterializedViewDesignController.BuildViewPart(session, "IncidentView#", name);
				// The row must exist with both mapped columns NULL, proving the build did not fail
				// on the missing values.
				Assert.Equal(1, Scalar(session, $"SELECT count(*) FROM incidentview WHERE viewpart = '{name}' AND sourcerecid = '{recId}' AND incidentnumber IS NULL AND status IS NULL"));
			}
			finally
			{
				Scalar(session, $"DELETE FROM incident WHERE recid = '{recId}'");
				MaterializedViewDesignController.DeleteViewPart(session, "IncidentView#", name);
			}
		}

		[Fact]
		public void SavedTranslationsOfTwoStringsAreReadBackAndUpdated()
		{
			var session = AdminSession.Admin();
			// Earlier fr-FR translations of these two objects are removed first, so the inserts
			// below marked isNew do not meet existing rows.
			Scalar(session, "DELETE FROM frs_def_translations WHERE culture = 'fr-FR' AND objectname IN ('3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f', 'FADC8D01-AA25-C8F1-1250-AC00B203EA33')");
			// Two new rows for different object types are saved in one call, with the English
			// source text and the French text.
			LocalizationController.SaveLocalizationStrings(new List<StringsGridRow>
			{
				new StringsGridRow { isNew = true, objectType = "Frs_def_quick_actions", targetName = "3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f", propertyName = "Name", english = "Escalate incident", to = "Escalader" },
				new StringsGridRow { isNew = true, objectType = "Frs_def_searches", targetName = "FADC8D01-AA25-C8F1-1250-AC00B203EA33", propertyName = "Name", english = "All Employee Records", to = "Tous les employés" }
			}, "fr-FR", "quickactions", session);
			// A second save with isNew false changes only the French text of the first object, and
			// gives no English text.
			LocalizationController.SaveLocalizationStrings(new List<StringsGridRow>
			{
				new StringsGridRow { isNew = false, objectType = "Frs_def_quick_actions", targetName = "3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f", propertyName = "Name", to = "Escalader l'incident" }
			}, "fr-FR", "quickactions", session);

			// Only strings that have a French text are kept. The result is sorted so the
			// comparison does not depend on collection order.
			var translated = StringCollector.GetAllStringsGridData("fr-FR", session, false).Where(r => !string.IsNullOrEmpty(r.to))
				.Select(r => r.targetName + ":" + r.to).OrderBy(s => s).ToArray();
			// The first object shows the updated text, not the first one, so the update replaced
			// it instead of adding a row.
			Assert.Equal(new[] { "3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f:Escalader l'incident", "FADC8D01-AA25-C8F1-1250-AC00B203EA33:Tous les employés" }, translated);
		}

		[Fact]
		public void ValidationOfTheSeededMetadataFindsTheBusinessObjectsItsItemsReferTo()
		{
			var session = AdminSession.Admin();
			// Each validation call builds a fresh StandardizedMetadataCache over the session's
			// metadata provider and uses the factory's validator.
			var report = ValidationController.ValidateAll("!AuditedFieldsAndRelationships",
				new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(session)), MetadataProviderFactory.GetMetdataValidator());
			var summary = report.Root.Element("Summary");
			// A positive TotalItems in the Summary element shows that some items were actually
			// validated.
			Assert.True(int.Parse(summary.Element("TotalItems").Value) > 0);
			// The test checks the Error elements' text only, so other errors are allowed but none
			// about a missing Incident# object.
			Assert.DoesNotContain(report.Descendants("Error"), e => e.Value.Contains("missing business object 'Incident#'"));
		}

		[Fact]
		public void ValidationOfTheSeededWorkflowsReadsTheirIds()
		{
			var session = AdminSession.Admin();
			var report = ValidationController.ValidateAll("Identity",
				new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(session)), MetadataProviderFactory.GetMetdataValidator());
			// No Item element of type Workflow may appear in this report.
			Assert.DoesNotContain(report.Root.Elements("Item"), i => (string)i.Attribute("Type") == "Workflow");
		}

		[Fact]
		public void ValidationOfAWorkflowByItsTypeNameFindsItAndNotAnUnknownOne()
		{
			var session = AdminSession.Admin();
			Func<string, XDocument> validate = id => ValidationController.Validate(MetadataType.Workflow, id, "",
				new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(session)), MetadataProviderFactory.GetMetdataValidator());
			// The seeded workflow id is validated without any Error element.
			Assert.Empty(validate("49000000000000000000000000000102").Descendants("Error"));
			// An unknown id gives exactly one Error, naming the id in the message.
			Assert.Equal("Workflow 'NoSuchWorkflow' was not found.", validate("NoSuchWorkflow").Descendants("Error").Single().Value);
		}

		[Fact]
		public void ValidationOfAFormAGridAndATableByTheirTypeNamesFindsThemAndNotUnknownOnes()
		{
			var session = AdminSession.Admin();
			Func<MetadataType, string, XDocument> validate = (type, id) => ValidationController.Validate(type, id, "",
				new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(session)), MetadataProviderFactory.GetMetdataValidator());
			// Form and table names from the seed are found without errors.
			Assert.Empty(validate(MetadataType.Form, "Incident.Form").Descendants("Error"));
			Assert.Empty(validate(MetadataType.Table, "Incident#").Descendants("Error"));
			// AdminAPI.GetGrids lists the grids (each read as a grid definition) before a grid is validated
			Assert.Contains(SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.GetObjectGrids("Incident#", false, "", false, session), g => g[0] == "Incident.Grid");
			Assert.Empty(validate(MetadataType.Grid, "Incident.Grid").Descendants("Error"));
			// Unknown form names give one Error each, and the message starts with the metadata
			// type's name, as the TaskForm line shows.
			Assert.Equal("Form 'NoSuchForm' was not found.", validate(MetadataType.Form, "NoSuchForm").Descendants("Error").Single().Value);
			Assert.Equal("TaskForm 'NoSuchForm' was not found.", validate(MetadataType.TaskForm, "NoSuchForm").Descendants("Error").Single().Value);
		}

		[Fact]
		public void DataRowsOfAFilteredObjectAreOnlyThoseOfItsFilterValues()
		{
			var session = AdminSession.Admin();
			// The object filters on Status. Its value list starts empty.
			var bo = new BusinessObjectDefinition
			{
				TableName = "Incident", DesignerName = "Incident", HasFilter = true,
				FieldNameTypes = { { "RecId", MetaDataDefinition.DBDataType.Id }, { "Status", MetaDataDefinition.DBDataType.Text } },
				Filters = new KeyValuePair<string, List<string>>("Status", new List<string>())
			};
			using (var connection = AdminSession.Open(session))
			{
				// An empty filter value list yields no rows at all, not every row.
				Assert.Empty(new global::DataLayer.DataAccess().GetDataRows(bo, connection, null));
				bo.Filters.Value.Add("Logged");
				// Each row comes back wrapped in Just<XElement>. Value gives the row's element,
				// with one child element per field.
				var rows = new global::DataLayer.DataAccess().GetDataRows(bo, connection, null).Cast<SaaS.Shared.Just<XElement>>().Select(j => j.Value).ToList();
				// With "Logged" as the only filter value, the row count must equal a direct count
				// of Logged incidents, and every row's Status must be Logged.
				Assert.Equal(Scalar(session, "SELECT count(*) FROM incident WHERE status = 'Logged'"), rows.Count);
				Assert.All(rows, r => Assert.Equal("Logged", r.Element("Status").Value));
			}
		}

		[Fact]
		public void ValidatorRunIsNumberedAndCompletedAndItsAutoFixesAreListedByCategory()
		{
			var session = AdminSession.Admin();
			int last;
			using (var connection = AdminSession.Open(session))
			{
				// The last batch number is read before the run, so the new run can be found by the
				// number after it.
				last = SaaS.WebUI.MetadataValidation.Validator.FindOutLastBatchNumber(connection);
			}
			// The run is expected to store one record numbered last + 1 with status Completed.
			new SaaS.WebUI.MetadataValidation.Validator().RunValidator(session, string.Empty);
			Assert.Equal(1, Scalar(session, $"SELECT count(*) FROM frs_metadatavalidation_run WHERE batchnumber = {last + 1} AND status = 'Completed'"));

			var fixes = MetadataValidatorController.GetMetadataAutoFixes(session).ToList();
			// Auto-fixes are grouped by category, as "category:fix,fix". The expected list has
			// exactly two categories in this order.
			Assert.Equal(new[] { "Metadata:RedundantForm,RedundantLayout", "SqlSchema:MissingUniqueFieldIndex" },
				fixes.Select(c => c.Name + ":" + string.Join(",", c.AutoFixes.Select(a => a.Name))));
		}

		[Fact]
		public void TheMostRecentValidatorRunIsTheLastModifiedOne()
		{
			var session = AdminSession.Admin();
			// Two run ids in the 32-digit upper-case form, for runs stored one hour apart.
			string older = Guid.NewGuid().ToString("N").ToUpperInvariant(), newer = Guid.NewGuid().ToString("N").ToUpperInvariant();
			Scalar(session, $"INSERT INTO frs_metadatavalidation_run (recid, status, lastmoddatetime) VALUES ('{older}', 'Completed', now() AT TIME ZONE 'utc' - interval '1 hour'), ('{newer}', 'Completed', now() AT TIME ZONE 'utc')");
			try
			{
				// The private static method is reached through reflection with NonPublic and
				// Static binding flags.
				var run = (ValidatorRun)typeof(MetadataValidatorController).GetMethod("GetMostRecentMetadataValidationBatch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { session });
				// The newer run must be chosen by its last modification time.
				Assert.Equal(newer, run.BatchId);
			}
			finally
			{
				Scalar(session, $"DELETE FROM frs_metadatavalidation_run WHERE recid IN ('{older}', '{newer}')");
			}
		}

		[Fact]
		public void TheRecentValidationReportsAreTheNewestTwentyNewestFirst()
		{
			var session = AdminSession.Admin();
			// The tag is "V" plus eight upper-case hex digits. It prefixes every report id
			// inserted below, so the cleanup can match them all with LIKE.
			string tag = "V" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
			// 21 reports of 2020 and one of now, as Validation.asmx RunValidation stores them
			Scalar(session, $"INSERT INTO bradalin_ops_validation_results (recid, validationdate, numerrors, numwarnings) SELECT '{tag}' || g, timestamp '2020-01-01' + g * interval '1 day', 0, 1 FROM generate_series(1, 21) g");
			// The single current report uses the bare tag as its id, so it must come first in the
			// list.
			Scalar(session, $"INSERT INTO bradalin_ops_validation_results (recid, validationdate, numerrors, numwarnings) VALUES ('{tag}', now() AT TIME ZONE 'utc', 0, 1)");
			// A request context for the web method is built, and the admin session is placed in
			// its items.
			var context = SystemWebContext.Create("http://localhost/MetadataServices/Validation.asmx/GetValidationHistoryRecentItems", "", System.IO.TextWriter.Null);
			context.Items[ContextConst.SessionContext] = session;
			// The loop climbs from the test's base directory until it finds the folder containing
			// 001_SaaSWebUI. That folder's src directory becomes the application path set below.
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			// Code that reads System.Web.HttpContext.Current now sees this context, which holds
			// the session.
			System.Web.HttpContext.Current = context;
			try
			{
				// The items are read as plain objects, and each one's "id" property is taken
				// through reflection.
				var ids = ((IEnumerable<object>)new Validation().GetValidationHistoryRecentItems()).Select(i => (string)i.GetType().GetProperty("id").GetValue(i)).ToList();
				// The 22 inserted reports alone exceed 20, so exactly 20 items show that the list
				// is capped.
				Assert.Equal(20, ids.Count);
				Assert.Equal(tag, ids[0]);
			}
			finally
			{
				// The context and the path data are reset, so later tests do not run against this
				// request.
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
				// LIKE with the tag prefix removes all 22 inserted reports.
				Scalar(session, $"DELETE FROM bradalin_ops_validation_results WHERE recid LIKE '{tag}%'");
			}
		}

		[Fact]
		public void AnAutoFixMarkedAsRunningIsListedAsRunning()
		{
			var session = AdminSession.Admin();
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
			// The private method marks the RedundantForm auto-fix as running in its cache.
			typeof(MetadataValidatorController).GetMethod("SetRunningAutofixCache", flags).Invoke(null, new object[] { "RedundantForm", session });
			try
			{
				// Only RedundantForm may be reported as Running, across all categories.
				Assert.Equal(new[] { "RedundantForm" }, MetadataValidatorController.GetMetadataAutoFixes(session).SelectMany(c => c.AutoFixes).Where(a => a.Running).Select(a => a.Name));
			}
			finally
			{
				// The running mark is cleared, so other tests' auto-fix lists show nothing
				// running.
				typeof(MetadataValidatorController).GetMethod("ClearRunningAutofixCache", flags).Invoke(null, new object[] { session });
			}
		}

		[Fact]
		public void TheUniqueConstraintFixMakesOneForEachUniqueFieldOfATable()
		{
			var session = AdminSession.Admin();
			// The table name starts with "ZzUnique" and ends in eight random hex digits.
			string name = "ZzUnique" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The new table has name and displayname columns, which the unique constraints are
			// built on.
			Scalar(session, $"CREATE TABLE {name} (recid varchar(32) PRIMARY KEY, name varchar(100), displayname varchar(254))");
			// the definition of a small object, its fields flagged unique
			Scalar(session, $"INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition) SELECT '{name}#', '{name}', '{name}', '{name}', replace(replace(definition, 'Frs_MetadataValidation_AutoFixCategory', '{name}'), '\"Unique\":false', '\"Unique\":true') FROM frs_def_tables WHERE tableref = 'Frs_MetadataValidation_AutoFixCategory#'");
			try
			{
				// One run-log entry is made per field, with the field name as JsonIdValue and the
				// new table's reference.
				var runLog = new[] { "Name", "DisplayName" }.Select(f => new ValidatorData { TableRef = name + "#", JsonIdValue = f }).ToArray();
				// An empty result is the expected success value.
				Assert.Empty(new MetadataValidatorController().CreateUniqueConstraint(runLog, session));
				// The name is lower-cased because PostgreSQL folds unquoted identifiers to lower
				// case, and information_schema stores them that way.
				Assert.Equal(2, Scalar(session, $"SELECT count(*) FROM information_schema.table_constraints WHERE table_name = '{name.ToLowerInvariant()}' AND constraint_type = 'UNIQUE'"));
			}
			finally
			{
				// The definition row is removed first, then the table.
				Scalar(session, $"DELETE FROM frs_def_tables WHERE tableref = '{name}#'");
				Scalar(session, $"DROP TABLE {name}");
			}
		}

		[Fact]
		public void ValidationOfAWorkflowFindsOneWithoutATypeAndNotADeletedVersion()
		{
			var session = AdminSession.Admin();
			Func<string, XDocument> validate = id => ValidationController.Validate(MetadataType.Workflow, id, "",
				new StandardizedMetadataCache(MetadataProviderFactory.GetMetadataProvider(session)), MetadataProviderFactory.GetMetdataValidator());
			string scenario = "VpScenario" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The workflow type is created with the FRS_LM_SoftwareFamily# object. The returned
			// type id is used by every workflow call that follows.
			var type = SaaS.WebUI.Services.WorkflowController.createWorkflowType("VP " + scenario, "VP", "validation", "FRS_LM_SoftwareFamily#", false, session);
			// Creating a definition returns a single data item, whose strId is the version id that
			// is deleted below.
			string version = SaaS.WebUI.Services.WorkflowController.createWorkflowDefinition(null, type.strTypeRecId, new DateTime(), session).data.Single().strId;
			using (var connection = new Connection(session))
			{
				// The scenario is stored with the scenario name as its recid, which is also how
				// the finally block deletes it.
				SaaS.WebUI.BPE.WorkflowController.NewScenario(scenario, "scenario", "<Workflow/>", session, connection);
				// The current definition is read to get its lastModifiedDateTime, which the delete
				// call takes.
				var current = SaaS.WebUI.Services.WorkflowController.getWorkflowDefinition(version, type.strTypeRecId, session, connection);
				Assert.True(SaaS.WebUI.Services.WorkflowController.deleteWorkFlowVersion(version, type.strTypeRecId, current.lastModifiedDateTime, session).ok);
			}
			try
			{
				// The scenario is found although it has no workflow type.
				Assert.Empty(validate(scenario).Descendants("Error"));
				// The deleted version must be reported as not found, with its id in the message.
				Assert.Equal("Workflow '" + version + "' was not found.", validate(version).Descendants("Error").Single().Value);
			}
			finally
			{
				Scalar(session, $"DELETE FROM frs_def_workflow_definition WHERE recid = '{scenario}'");
			}
		}

		[Fact]
		public void TheValidatorReportsEveryUnusedPickListNotOnlyTheFirst()
		{
			var session = AdminSession.Admin();
			// The list name starts with "ZzUnused" and ends in eight random hex digits. The recid
			// is 32 upper-case hex digits.
			string name = "ZzUnused" + Guid.NewGuid().ToString("N").Substring(0, 8), recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			// a second list that nothing uses, after the seeded unused CurrencyCodeTypeValidation
			Scalar(session, $"INSERT INTO bradalin_def_validation_lists (recid, name, tableref, definition) SELECT '{recId}', '{name}', tableref, replace(replace(definition, recid, '{recId}'), name, '{name}') FROM bradalin_def_validation_lists WHERE name = 'CurrencyCodeTypeValidation'");
			try
			{
				using (var connection = new Connection(session))
				{
					// The check runs over all table metadata read for the session, with English as
					// the only culture.
					var logs = new DlBusinessObjectCheckValidation().Validate(new ValidatorParams { TableMetaDatas = Meta.Readonly.GetAll<TableMetaData>(session, connection), Cultures = new List<string> { "en" } }, session, connection);
					// The new list must be among the UnusedPickList entries, identified by its
					// name.
					Assert.Contains(logs, l => l.ExceptionMessageEnum == MessageEnum.UnusedPickList && l.TableIdValue == name);
				}
			}
			finally
			{
				Scalar(session, $"DELETE FROM bradalin_def_validation_lists WHERE recid = '{recId}'");
			}
		}
	}
}
