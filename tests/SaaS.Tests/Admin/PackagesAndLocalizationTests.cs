/*
 * Builds metadata packages from the change log and imports them back. It checks that deleted
 * counters, validation lists, stored values and forms return, that a second import only warns that
 * each operation is already applied, and that validation alone leaves nothing behind. A package is
 * made by logging changes under a transaction id set on the session, finding the change-log rows
 * of the named entities, and assigning them to a fresh open incremental package. Import validates
 * and, when asked to apply, applies in a second call. Other tests cover a failed apply through the
 * split import handler, package impact, a missing package, the settings checks for unused org
 * units and dashboard roles, and the old values logged for stored values and prompts updated
 * through the REST helpers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using DataLayer;
using DataLayer.StoredValues;
using DataLayer.StoredValues.Requests;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.AdminUI.handlers;
using SaaS.WebUI.AdminUI.StoredValues;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.MetadataValidation;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Admin
{
	/// <summary>Metadata packages and the other admin jobs that these tests reach without a server.</summary>
	public class PackagesAndLocalizationTests
	{
		/// <summary>
		/// Six hex characters of a new GUID keep names apart between runs.
		/// </summary>
		private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>A counter made by the session, its change assigned to a new package; the package's id.</summary>
		private static string PackageOfNewCounter(SessionContext session, string counter)
		{
			ChangeLogger.SetTxIdInSessionContext(session); // the transaction set of the change, as a request of the admin UI has
			// The increment of 4 is what the import tests later read back to prove the counter
			// returned.
			CounterController.InsertCounterDefinition(session, new CounterMetaData { Name = counter, InitialValue = "40", Increment = 4 });
			return PackageOf(session, counter);
		}

		/// <summary>The changes of the named entities assigned to a new package; the package's id.</summary>
		private static string PackageOf(SessionContext session, params string[] entityNames)
		{
			List<string> changeIds;
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Bradalin_ops_change_log");
				query.AddFields("RecId");
				// Finds each change-log row whose entity name is one of those given.
				query.AddWhere(r => SQLFunctions.In(r.tf["EntityName"], entityNames.ToList()));
				changeIds = query.Select(r => r.tf["RecId"].GetValue().ToString()).ToList();
			}

			// One row is expected per name passed, so a name is passed once for each change it
			// had; an entity created and then updated is named twice.
			Assert.Equal(entityNames.Length, changeIds.Count);
			// The package is created open and incremental so changes can be assigned to it.
			var package = new AdminPackage { RecId = ODB.NewGuid(session.ApplicationID()), Name = Unique("Pkg"), IsOpen = true, Type = AdminPackage.TypeIncremental };
			MetadataManager.InsertPackage(session, package, new List<PackageAspect>(), DateTime.UtcNow);
			// Each change's transaction set is assigned to the package, found by its name.
			changeIds.ForEach(changeId => new ReleaseToolController().AssignTxSetsFromTxDetailToPackage(changeId, package.Name, session));
			return package.RecId;
		}

		private static PatchResponse Import(SessionContext session, XElement package, bool apply)
		{
			// validateNapply asks for validation and apply; validate only checks.
			var request = new PatchRequest { Patch = package, OpFlag = apply ? "validateNapply" : "validate" };
			var response = new PatchResponse();
			new MetadataManager().ApplyPatch(request, session, "Admin", response);
			// A second call with the extra argument set to true follows only when applying and the
			// first call gave no errors; both calls write into the same response.
			if (apply && !response.Errors.Any())
			{
				new MetadataManager().ApplyPatch(request, session, "Admin", response, true);
			}

			return response;
		}

		[Fact]
		public void ExportedPackageBringsBackItsDeletedCounter()
		{
			var session = AdminSession.Admin();
			string counter = Unique("PkgCounter");
			string packageId = PackageOfNewCounter(session, counter);

			var package = MetadataManager.GetPackageMetadata(session, new HashSet<string> { packageId, "GetChangeLogPackage" }, false);
			// The exported XML must hold exactly one SequenceNumber, and its Id must be the
			// counter's name.
			Assert.Equal(counter, package.Descendants("SequenceNumber").Single().Attribute("Id").Value);

			// The counter is deleted so the import has something to bring back.
			CounterController.DeleteCounter(session, counter);
			var response = Import(session, package, true);

			Assert.Empty(response.Errors);
			Assert.True(response.Applied);
			// An increment of 4 read back shows the counter returned with its exported definition.
			Assert.Equal(4, Meta.Readonly.Get<ICounterMetaData>(counter, session).Increment);
		}

		[Fact]
		public void ExportedPackageBringsBackItsDeletedValidationListAndStoredValueOnce()
		{
			var session = AdminSession.Admin();
			string name = Unique("PkgList");
			ChangeLogger.SetTxIdInSessionContext(session);
			var list = new ValidationListDefinition { RecId = ODB.NewGuid(session.ApplicationID()), Name = name, TableRef = "FRS_Status#", Sort = "DESC", Permissions = Permissions.AllOps,
				DisplayValue = new GridColumnMetaData { Name = "Status", FieldRef = "Status" }, StoreValue = new GridColumnMetaData { Name = "Status", FieldRef = "Status" } };
			// Inserting while the session carries a transaction id logs the change that PackageOf
			// later finds.
			Meta.Writable.Insert(list, session);
			using (var connection = new Connection(session))
			{
				var values = new StoredValuesRepository(session);
				var controller = new StoredValuesController(values, new StoredValuesValidator(values),
					new ValidateOnSave2(session, connection), session, connection, new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());
				string valueId = controller.SaveStoredValues(new List<CreateStoredValueRequest>
					{ new CreateStoredValueRequest { Name = name, Value = "42", Type = "Number" } }, null).StoredValuesIds.Single();
				// The list and the stored value each had one change, so each is named once.
				var package = MetadataManager.GetPackageMetadata(session, new HashSet<string> { PackageOf(session, list.Id, name) }, false);
				Assert.True(controller.DeleteStoredValue(new DeleteStoredValueRequest { RecId = valueId }).Ok);
				// A deletion failure is turned into an exception so the test stops at the step
				// that failed.
				HEAT.ValidationList.Controllers.SCValidationListController.Delete(list.Id, session, message => throw new Exception(message.InternalMessage));

				var applied = Import(session, package, true);
				// A second import of the same package must not fail, but must warn once per
				// operation already applied.
				var again = Import(session, package, true);

				Assert.Empty(applied.Errors);
				Assert.Equal("DESC", Meta.Readonly.Get<IValidationListDefinition>(list.Id, session).Sort);
				Assert.Equal("42", values.GetStoredValueByRecId(valueId).Value);
				Assert.Empty(again.Errors);
				Assert.Contains(again.Warnings, w => w.Contains("StoredValue") && w.Contains("already applied"));
				Assert.Contains(again.Warnings, w => w.Contains("ValidationList") && w.Contains("already applied"));
			}
		}

		[Fact]
		public void ValidatingAPackageLeavesNothingBehindForTheNextImport()
		{
			var session = AdminSession.Admin();
			string counter = Unique("PkgCounter");
			var package = MetadataManager.GetPackageMetadata(session, new HashSet<string> { PackageOfNewCounter(session, counter) }, false);
			CounterController.DeleteCounter(session, counter);

			// Validation comes first; the apply after it must still succeed, which shows
			// validation left nothing that makes the counter look present.
			var validated = Import(session, package, false);
			var applied = Import(session, package, true);

			Assert.Empty(validated.Errors);
			Assert.Empty(applied.Errors);
			Assert.True(applied.Applied);
			Assert.Equal(4, Meta.Readonly.Get<ICounterMetaData>(counter, session).Increment);
		}

		[Fact]
		public void ValidatingAPackageOfACounterThatExistsIsRefused()
		{
			var session = AdminSession.Admin();
			string counter = Unique("PkgCounter");
			var package = MetadataManager.GetPackageMetadata(session, new HashSet<string> { PackageOfNewCounter(session, counter) }, false);

			// The counter was never deleted, so validation finds it already existing and nothing
			// is applied.
			var response = Import(session, package, false);

			Assert.Contains(response.Errors, e => e.Contains(counter) && e.Contains("already exists"));
			Assert.False(response.Applied);
		}

		[Fact]
		public void AppliedPackageThatFailsIsNotReportedApplied()
		{
			// a package whose counter's increment is no number: its apply fails
			var package = new XmlDocument();
			package.LoadXml(MetadataManager.GetPackageMetadata(AdminSession.Admin(), new HashSet<string> { PackageOfNewCounter(AdminSession.Admin(), Unique("PkgCounter")) }, false).ToString()
				.Replace(">4<", ">four<"));

			// the handler's request of a signed-in Admin, with the start's farm management and the application's configuration (App.config)
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// Signs in as Admin through the configuration service and builds a session on the test
			// tenant's connection data, switched to the Admin role.
			var auth = CentralConfig.StandIn.ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null);
			var info = SessionInfo.Get(auth.TenantId, auth.SessionId, SaaS.Tests.Session.TenantData.Tenant(), false);
			info.ChangeRole("Admin", false);
			var session = new SessionContext(info);
			// The client configuration system is created by reflection so the handler reads the
			// application's configuration file.
			var application = (IInternalConfigSystem)Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
			var context = SystemWebContext.Create("http://localhost/AdminUI/handlers/SplittedPackageImportHandler.ashx", "", new StringWriter());
			context.Items[ContextConst.SessionContext] = session;
			HttpContext.Current = context;
			// ChangeConfigurationSystem is non-public; its return value is kept and passed back to
			// it in the finally block, restoring the configuration the test found.
			var change = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic);
			object web = change.Invoke(null, new object[] { application });
			JSObject result;
			try
			{
				// The handler is called directly with the session, and the counter whose increment
				// was replaced by text makes its apply fail.
				result = new SplittedPackageImportHandler().ProcessPackage(package, false, "Counter.metadatapackage", "apply", session);
			}
			finally
			{
				change.Invoke(null, new[] { web });
				HttpContext.Current = null;
			}

			// A failed apply must return errors and must report applied as false.
			Assert.NotEmpty((string[])result["errors"]);
			Assert.False((bool)result["applied"]);
		}

		[Fact]
		public void PackageWithAMediumImpactPatchBeforeALowImpactOneIsOfMediumImpact()
		{
			var session = AdminSession.Admin();
			// An update of counter A in the first metadata block comes before an insert of counter
			// B in the second; the update is expected to set the package's impact to Medium
			// although the later insert is of lower impact.
			string package = "<Package Name=\"Pkg\"><Metadata Name=\"Change\"><Counters><Updates><Counter Id=\"A\" /></Updates></Counters></Metadata>"
				+ "<Metadata Name=\"Add\"><Counters><Inserts><Counter Id=\"B\" /></Inserts></Counters></Metadata></Package>";

			var impact = PackageImpactSummaryHandler.GetPackageImpactDetails(new MemoryStream(Encoding.UTF8.GetBytes(package)), session, false, "Pkg.metadatapackage");

			// The impact name is compared ignoring case.
			Assert.Equal("Medium", (string)impact["impact"], ignoreCase: true);
		}

		[Fact]
		public void ExportingAPackageThatDoesNotExistFails()
		{
			var session = AdminSession.Admin();
			// An id that names no package is expected to throw with "does not exist" in its
			// message.
			var error = Assert.ThrowsAny<Exception>(() => MetadataManager.GetPackageMetadata(session, new HashSet<string> { "0123456789ABCDEF0123456789ABCDEF" }, false));
			Assert.Contains("does not exist", error.Message);
		}
			[Fact]
		public void OrgUnitsThatNoRecordRefersToAreReportedButNotTheirUsedParents()
		{
			var session = AdminSession.Admin();
			string unusedChild = ODB.NewGuid(session.ApplicationID());
			using (var connection = new Connection(session))
			using (var insert = new Insert("OrganizationalUnit") { Connection = connection })
			{
				// The new unit gets a fresh RecId that no record refers to, under a parent that is
				// in use.
				insert.SetValue("RecId", unusedChild);
				insert.SetValue("Name", Unique("Unused"));
				insert.SetValue("ParentLink_RecID", "207A63E52364A3046D973EE8251FBAC3"); // IT, whose employees refer to it
				insert.Execute();
			}

			List<MessageLog> messages;
			using (var connection = new Connection(session))
			{
				var parameters = new ValidatorParams { TableMetaDatas = Meta.Readonly.GetAll<TableMetaData>(session, connection), Cultures = new List<string>(), Schema = string.Empty };
				// The settings checks run over all table metadata, with no cultures and an empty
				// schema.
				messages = new CheckSettings().Validate(parameters, session, connection);
			}

			// Collects the ids reported as unused units; the new child must be among them and its
			// used parent must not.
			var unused = messages.Where(m => m.ExceptionMessageEnum == MessageEnum.UnusedOrganizationalUnit).Select(m => m.TableIdValue).ToList();
			Assert.Contains(unusedChild, unused);
			Assert.DoesNotContain("207A63E52364A3046D973EE8251FBAC3", unused);
		}

		[Fact]
		public void ADashboardForTwoRolesOrNoneIsNotReportedAsNamingAMissingRole()
		{
			var session = AdminSession.Admin();
			string twoRoles = ODB.NewGuid(session.ApplicationID()), noRole = ODB.NewGuid(session.ApplicationID());
			List<MessageLog> messages;
			using (var connection = new Connection(session))
			{
				// One dashboard is scoped to two roles and one has an empty role list; neither may
				// be reported as naming a missing role.
				foreach (var dashboard in new[] { new[] { twoRoles, "[\"Admin\", \"SelfService\"]" }, new[] { noRole, "[]" } })
					using (var insert = new Insert("Frs_def_dashboards") { Connection = connection })
					{
						insert.SetValue("Id", dashboard[0]);
						insert.SetValue("Name", Unique("Board"));
						insert.SetValue("RoleScope", dashboard[1]);
						insert.Execute();
					}
				try
				{
					var parameters = new ValidatorParams { TableMetaDatas = Meta.Readonly.GetAll<TableMetaData>(session, connection), Cultures = new List<string>(), Schema = string.Empty };
					messages = new CheckSettings().Validate(parameters, session, connection);
				}
				finally
				{
					// The two inserted dashboards are removed by their ids whatever the checks
					// did.
					using (var delete = new Delete("Frs_def_dashboards") { Connection = connection })
					{
						delete.AddWhere(r => SQLFunctions.In(r.tf["Id"], new[] { twoRoles, noRole }));
						delete.Execute();
					}
				}
			}

			Assert.DoesNotContain(messages, m => m.ExceptionMessageEnum == MessageEnum.RoleRefNotExistError && (m.TableIdValue == twoRoles || m.TableIdValue == noRole));
		}

		[Fact]
		public void ExportedPackageAppliesTheUpdatesOfItsValidationListAndStoredValueOnce()
		{
			var session = AdminSession.Admin();
			string name = Unique("PkgUpd");
			ChangeLogger.SetTxIdInSessionContext(session);
			var list = new ValidationListDefinition { RecId = ODB.NewGuid(session.ApplicationID()), Name = name, TableRef = "FRS_Status#", DisplayName = "Before", Sort = "ASC", Permissions = Permissions.AllOps,
				DisplayValue = new GridColumnMetaData { Name = "Status", FieldRef = "Status" }, StoreValue = new GridColumnMetaData { Name = "Status", FieldRef = "Status" } };
			Meta.Writable.Insert(list, session);
			list.DisplayName = "After";
			list.Sort = "DESC";
			Meta.Writable.Update(list, session);
			using (var connection = new Connection(session))
			{
				var values = new StoredValuesRepository(session);
				var controller = new StoredValuesController(values, new StoredValuesValidator(values),
					new ValidateOnSave2(session, connection), session, connection, new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());
				string valueId = controller.SaveStoredValues(new List<CreateStoredValueRequest>
					{ new CreateStoredValueRequest { Name = name, Value = "42", Type = "Number" } }, null).StoredValuesIds.Single();
				// The stored value is updated from 42 to 43, which logs its second change.
				controller.SaveStoredValues(null, new List<UpdateStoredValueRequest> { new UpdateStoredValueRequest { RecId = valueId, Name = name, Value = "43", Type = "Number" } });
				// each made and then changed: two changes of each
				var package = MetadataManager.GetPackageMetadata(session, new HashSet<string> { PackageOf(session, list.Id, list.Id, name, name) }, false);
				Assert.True(controller.DeleteStoredValue(new DeleteStoredValueRequest { RecId = valueId }).Ok);
				HEAT.ValidationList.Controllers.SCValidationListController.Delete(list.Id, session, message => throw new Exception(message.InternalMessage));

				// The list and value were deleted above, so the import must recreate them and then
				// apply their updates.
				var applied = Import(session, package, true);
				var again = Import(session, package, true);

				Assert.Empty(applied.Errors);
				// The updated display name, sort and value show that the update operations were
				// applied after the inserts.
				Assert.Equal("After", Meta.Readonly.Get<IValidationListDefinition>(list.Id, session).DisplayName);
				Assert.Equal("DESC", Meta.Readonly.Get<IValidationListDefinition>(list.Id, session).Sort);
				Assert.Equal("43", values.GetStoredValueByRecId(valueId).Value);
				Assert.Contains(again.Warnings, w => w.Contains("update operation for StoredValue") && w.Contains("already applied"));
				Assert.Contains(again.Warnings, w => w.Contains("update operation for ValidationList") && w.Contains("already applied"));
			}
		}

		[Fact]
		public void ExportedPackageAppliesTheUpdateOfItsFormOnce()
		{
			var session = AdminSession.Admin();
			ChangeLogger.SetTxIdInSessionContext(session);
			// Copies an existing form under a new unique name and then changes one label, so the
			// log holds an insert and an update of the copy.
			var form = Meta.Writable.Get<FormMetaData>("Problem.Form", session);
			form.Name = Unique("Problem.Form");
			Meta.Writable.Insert(form, session);
			form.Controls["Subject"].Label = "Headline";
			Meta.Writable.Update(form, session);
			var package = MetadataManager.GetPackageMetadata(session, new HashSet<string> { PackageOf(session, form.Name, form.Name) }, false);
			// Deleting the copy leaves the import to recreate it.
			Meta.Writable.Delete<FormMetaData>(form.Name, session);

			var applied = Import(session, package, true);
			var again = Import(session, package, true);

			Assert.Empty(applied.Errors);
			Assert.Equal("Headline", Meta.Readonly.Get<IFormMetaData>(form.Name, session).Controls["Subject"].Label);
			Assert.Contains(again.Warnings, w => w.Contains("update operation for Form") && w.Contains("already applied"));
		}

		[Fact]
		public void AStoredValueUpdatedThroughTheRestApiLogsItsOldValueAsOld()
		{
			var session = AdminSession.Admin();
			string name = Unique("RestValue");
			using (var connection = new Connection(session))
			{
				var values = new StoredValuesRepository(session);
				var helper = new SaaS.WebUI.RestAPI.Helpers.StoredValueHelper(new StoredValuesValidator(values), values, session, connection, new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());
				// A request without RecId creates the value; the request with the returned RecId
				// updates it.
				string valueId = helper.SaveStoredValue(new SaaS.WebUI.RestAPI.Model.StoredValueRequestModel { Name = name, Value = "42", Type = "Number" });
				helper.SaveStoredValue(new SaaS.WebUI.RestAPI.Model.StoredValueRequestModel { RecId = valueId, Name = name, Value = "43", Type = "Number" });
			}

			// Among the value's change-log rows exactly one is an update; its old definition must
			// hold 42 and its new one 43.
			var update = Assert.Single(ChangesOf(session, name), c => c.Item1 == "U");
			Assert.Contains(">42<", update.Item2);
			Assert.Contains(">43<", update.Item3);
		}

		[Fact]
		public void AStoredPromptUpdatedThroughTheRestApiLogsItsOldDefaultAsOld()
		{
			var session = AdminSession.Admin();
			string name = Unique("RestPrompt");
			var prompts = new global::DataLayer.StoredPrompts.StoredPromptRepository(session);
			var helper = new SaaS.WebUI.RestAPI.Helpers.StoredPromptHelper(new SaaS.WebUI.AdminUI.StoredPrompts.StoredPromptValidator(prompts), prompts, session,
				new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());
			// The prompt is created with one default and then updated to another through its
			// returned RecId.
			string promptId = helper.SaveStoredPrompt(new SaaS.WebUI.RestAPI.Model.StoredPromptRequestModel { PromptName = name, PromptDetails = "Which city?", PromptType = "Text", DefaultValue = "Berlin" });
			helper.SaveStoredPrompt(new SaaS.WebUI.RestAPI.Model.StoredPromptRequestModel { RecId = promptId, PromptName = name, PromptDetails = "Which city?", PromptType = "Text", DefaultValue = "Paris" });

			var update = Assert.Single(ChangesOf(session, name), c => c.Item1 == "U");
			Assert.Contains(">Berlin<", update.Item2);
			Assert.Contains(">Paris<", update.Item3);
		}

		/// <summary>The change log's rows of the named entity: operation type, old and new definition.</summary>
		private static List<Tuple<string, string, string>> ChangesOf(SessionContext session, string entityName)
		{
			// Reads each change-log row of the entity as a tuple of operation type, old definition
			// and new definition.
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Bradalin_ops_change_log");
				query.AddFields("OperationType", "OldDefinition", "NewDefinition");
				query.AddWhere(r => r.tf["EntityName"] == entityName);
				return query.Select(r => Tuple.Create(r.tf["OperationType"].FetchString(), r.tf["OldDefinition"].FetchString(), r.tf["NewDefinition"].FetchString())).ToList();
			}
		}
	}
}
