/*
 * Drives the admin designers' controllers and web service methods directly with the seeded Admin
 * session, then checks what was saved by reading it back through Meta or by querying the rows.
 * Names get a random suffix from Unique, so tests that create metadata do not meet rows left by
 * earlier runs. Web service methods that read HttpContext run inside a built request:
 * AsAdminApiRequest, or the same steps written inline, places the session in the context items and
 * sets the application paths, then clears both in a finally. Members that are not public are
 * reached through reflection.
 */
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
		/// <summary>
		/// The "N" format has no dashes, so the suffix is six hex digits, for example
		/// "VendorCounter" + "3f9a1c". That gives about 16.7 million possible names per prefix.
		/// </summary>
		private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>
		/// NewObjectDefinition builds a definition with a "Name" field, and the creation must
		/// succeed. The returned name + "#" is the reference that the other calls take for the
		/// object.
		/// </summary>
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
			// A second definition under the same name must be refused with an exception, whatever
			// its values.
			Assert.ThrowsAny<Exception>(() => CounterController.InsertCounterDefinition(session, new CounterMetaData { Name = name, InitialValue = "1", Increment = 1 }));
		}

		[Fact]
		public void ACounterTakenAtOnceAnswersADifferentNumberEachTimeAndMovesByAllTakes()
		{
			var session = AdminSession.Admin();
			string name = Unique("TicketCounter");
			CounterController.InsertCounterDefinition(session, new CounterMetaData { Name = name, InitialValue = "100", Increment = 2 });

			// Eight IncrementValue calls run on up to eight threads at the same moment. Distinct
			// results show that no two takes read the same value.
			var taken = Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(8)
				.Select(i => CounterController.IncrementValue(name, session, null)).ToList();

			Assert.Equal(8, taken.Distinct().Count());
			// Starting from 100 with an increment of 2, eight takes move the counter by 8 × 2 to
			// 116. A take lost to a race would leave it lower.
			Assert.Equal("116", CounterController.RetrieveValue(name, session, null));
		}

		[Fact]
		public void InsertedValidationListKeepsItsNameAndBusinessObjectInItsRow()
		{
			var session = AdminSession.Admin();
			string name = Unique("VendorNames");
			// The RecId comes from ODB.NewGuid for the session's application, and
			// Permissions.AllOps allows every operation on the list.
			var list = new ValidationListDefinition { RecId = ODB.NewGuid(session.ApplicationID()), Name = name, TableRef = "OrganizationalUnit#", DisplayName = name, Permissions = Permissions.AllOps };

			Meta.Writable.Insert(list, session);

			// Reads the list back through the metadata layer before checking its raw row.
			Assert.Equal(name, Meta.Readonly.Get<IValidationListDefinition>(list.RecId, session).Name);
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				// the row's own columns, which the list pickers read without the definition
				query.AddTable("Frs_def_validation_lists");
				// Name and TableRef are separate columns of Frs_def_validation_lists beside the
				// stored definition.
				query.AddFields("Name", "TableRef");
				query.AddWhere(r => r.tf["RecId"] == list.RecId);
				var row = query.Select(r => new { Name = r.tf["Name"].GetString(), TableRef = r.tf["TableRef"].GetString() }).Single();
				Assert.Equal(name, row.Name);
				Assert.Equal("OrganizationalUnit#", row.TableRef);
			}
		}

		[Fact]
		public void AValidationListsChangeTimeAndAuthorAreKeptSoThatChangesBuiltOnThemAreSaved()
		{
			// AdminAPI getvalidationlist answers the row's LastModDateTime; UpdateValidationList checks the change against it
			var session = AdminSession.Admin();
			string name = Unique("VendorRegions");
			var list = new ValidationListDefinition { RecId = ODB.NewGuid(session.ApplicationID()), Name = name, TableRef = "OrganizationalUnit#", DisplayName = name, Permissions = Permissions.AllOps };
			Meta.Writable.Insert(list, session);
			// Each call opens its own connection and returns the row's change time, author and
			// definition JSON as they stand at that moment.
			Func<Tuple<DateTime, string, string>> row = () =>
			{
				using (var connection = new Connection(session))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_def_validation_lists");
					query.AddFields("LastModDateTime", "LastModBy", "Definition");
					query.AddWhere(r => r.tf["RecId"] == list.RecId);
					return query.Select(r => Tuple.Create(r.tf["LastModDateTime"].FetchDateTime().Value, r.tf["LastModBy"].GetString(), r.tf["Definition"].GetString())).Single();
				}
			};
			var read = row();
			// The insert records the session's user, "Admin", as the author.
			Assert.Equal("Admin", read.Item2);
			var stale = read.Item1;
			for (int i = 1; i <= 3; i++)
			{
				// Waits over a second so that each update's LastModDateTime can compare greater
				// than the one before it.
				System.Threading.Thread.Sleep(1100);
				list.DisplayName = name + " " + i;
				// The change carries the time last read from the row, as the designer sends it.
				// The update must accept it and write a newer time.
				list.LastModified = read.Item1;
				Meta.Writable.Update(list, session);
				var after = row();
				Assert.True(after.Item1 > read.Item1);
				// The new display name must appear in the stored definition JSON, not only in the
				// object in memory.
				Assert.Contains(name + " " + i, after.Item3);
				read = after;
			}
			// The time read before the three updates is now out of date, so this update must be
			// refused.
			list.LastModified = stale;
			Assert.ThrowsAny<Exception>(() => Meta.Writable.Update(list, session));
			// Deletes the list so the test leaves no definition behind.
			Meta.Writable.Delete<ValidationListDefinition>(list.RecId, session);
		}

		[Fact]
		public void ClonedRoleGetsItsOwnPolicyDesktopAndBranding()
		{
			var session = AdminSession.Admin();
			string name = Unique("Contractor");

			// AppDesignRoleController is found by name in the web assembly.
			// Activator.CreateInstance with true also accepts a non-public constructor.
			var roles = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.AppDesignRoleController");
			// Clones the SelfService role under the new name.
			roles.GetMethod("CloneRole").Invoke(Activator.CreateInstance(roles, true), new object[] { "SelfService", name, session });

			Assert.NotNull(Meta.Readonly.Get<IRolePolicyMetaData>(name, session));
			var desktop = Meta.Readonly.Get<IRoleWindowOptions>(name, session);
			// The clone's desktop must name a branding of its own and not the source role's.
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

			// SaveRelation is a private instance method, so it is called through reflection. The
			// vendor is passed as this side and the supplier as the other side.
			var result = (UpdateDefResponse)typeof(RelationDesignerController).GetMethod("SaveRelation", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(controller, new object[] { vendor, supplier, "", relation, DateTime.MinValue, DateTime.MinValue });

			Assert.True(result.ok, result.message);
			// Each object lists the relationship under the other object's reference followed by
			// "." and the tag. For example, the vendor's list holds "Supplier…#.Supplier".
			Assert.Contains(controller.GetRelationships(vendor), r => r.Key == supplier + ".Supplier");
			Assert.Contains(controller.GetRelationships(supplier), r => r.Key == vendor + ".Supplier");
		}

		[Fact]
		public void ARuleChangeTouchesItsBusinessObject()
		{
			var session = AdminSession.Admin();
			string vendor = NewObject(session, Unique("Vendor"));
			var before = Meta.Writable.Get<TableMetaData>(vendor, session).LastModified;

			// UpdateBusinessObjectState returns the object's definition after touching it. Its
			// LastModified must be later than before and must equal the stored one.
			var touched = global::SaaS.BusinessRules.BusinessRule.UpdateBusinessObjectState(session, vendor);

			Assert.True(touched.LastModified > before);
			Assert.Equal(touched.LastModified, Meta.Writable.Get<TableMetaData>(vendor, session).LastModified);
		}

		[Fact]
		public void AStoredExpressionPostedWithItsTreeIsKeptUnderItsNameAndObject()
		{
			var session = AdminSession.Admin();
			string name = Unique("SubjectLabel");
			// the designer's JSON as the script services read it (web.config registers the expression node converter)
			var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			serializer.RegisterConverters(new[] { new SaaS.WebUI.JavaScriptConverters.ExpressionNodeJavaScriptConverter() });
			var posted = serializer.Deserialize<StoredExpressionMetaData>("{\"Name\":\"" + name + "\",\"TableRef\":\"Incident#\",\"DataType\":\"String\","
				+ "\"ExpressionPrettyText\":\"$(\\\"P \\\" + Subject)\",\"Expression\":{\"Tree\":{\"Left\":{\"Value\":\"P \",\"Kind\":23},\"Op\":3,"
				+ "\"Right\":{\"FieldIndex\":0,\"Details\":{\"Selector\":\"Subject\",\"Qualifiers\":[],\"Kind\":39},\"Kind\":17},\"Kind\":3},"
				+ "\"FieldRefs\":[\"Subject\"],\"Source\":\"$(\\\"P \\\" + Subject)\",\"IsFullExpression\":true}}");
			using (var conn = new Connection(session))
			{
				var controller = new SaaS.WebUI.AdminUI.StoredExpressions.StoredExpressionsController(session, Meta.Readonly, Meta.Writable,
					new SaaS.WebUI.AdminUI.StoredExpressions.StoredExpressionsValidator(Meta.Readonly, new ValidateOnSave2(session, conn), session, conn),
					conn, new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());

				var saved = controller.AddExpression(posted);

				Assert.True(saved.ok, saved.message);
				// A stored expression's RecId joins its name and its TableRef with "|".
				Assert.Equal(name + "|Incident#", saved.recId);
				// The field references posted with the tree are stored with the expression.
				Assert.Equal(new[] { "Subject" }, Meta.Readonly.Get<IStoredExpressionMetaData>(name + "|Incident#", session).Expression.FieldRefs);
				// Posting the same name and object a second time is refused with this message, and
				// nothing is overwritten.
				Assert.Equal("Associated Expression already exists.", controller.AddExpression(posted).message);
			}
		}

		[Fact]
		public void AMultilineTextPromptWithACharacterLimitIsRefusedAlsoWithoutADefaultValue()
		{
			var session = AdminSession.Admin();
			string name = Unique("Notes");
			using (var conn = new Connection(session))
			{
				var prompts = new global::DataLayer.StoredPrompts.StoredPromptRepository(session);
				var controller = new SaaS.WebUI.AdminUI.StoredPrompts.StoredPromptsController(prompts, new SaaS.WebUI.AdminUI.StoredPrompts.StoredPromptValidator(prompts),
					new ValidateOnSave2(session, conn), session, conn, new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());

				// A multiline text prompt with a fixed character limit is refused even though no
				// DefaultValue is set.
				var saved = controller.SaveStoredPrompt(new global::DataLayer.StoredPrompts.Requests.CreateStoredPromptRequest
					{ PromptName = name, PromptDetails = "Describe it", PromptType = "Text", IsMultiline = true, IsFixedLength = true, FixedLength = 100 }, null);

				Assert.False(saved.Ok);
				Assert.Equal("Character Limit is not allowed for multiline text.", saved.Message);
				// A refused save stores no prompt under that name.
				Assert.DoesNotContain(prompts.GetAllStoredPrompts(), p => p.PromptName == name);
			}
		}

		[Fact]
		public void StoredValuesWithARefusedUpdateSaveNoneOfTheNewOnes()
		{
			var session = AdminSession.Admin();
			string name = Unique("Limit"), other = Unique("Site");
			using (var conn = new Connection(session))
			{
				var values = new global::DataLayer.StoredValues.StoredValuesRepository(session);
				var controller = new SaaS.WebUI.AdminUI.StoredValues.StoredValuesController(values, new SaaS.WebUI.AdminUI.StoredValues.StoredValuesValidator(values),
					new ValidateOnSave2(session, conn), session, conn, new SaaS.WebUI.ChangeLoggerHelper.ChangeLoggerWrapper());
				// The first save creates one Number value "10" and returns its single id for the
				// updates below.
				string valueId = controller.SaveStoredValues(new List<global::DataLayer.StoredValues.Requests.CreateStoredValueRequest>
					{ new global::DataLayer.StoredValues.Requests.CreateStoredValueRequest { Name = name, Value = "10", Type = "Number" } }, null).StoredValuesIds.Single();

				// The create is valid on its own, but the update in the same call gives a Number
				// the text "ten".
				var badNumber = controller.SaveStoredValues(new List<global::DataLayer.StoredValues.Requests.CreateStoredValueRequest>
					{ new global::DataLayer.StoredValues.Requests.CreateStoredValueRequest { Name = other, Value = "Springfield", Type = "Text" } },
					new List<global::DataLayer.StoredValues.Requests.UpdateStoredValueRequest>
					{ new global::DataLayer.StoredValues.Requests.UpdateStoredValueRequest { RecId = valueId, Name = name, Value = "ten", Type = "Number" } });
				// The update renames the existing value to the name that the create in the same
				// call is adding.
				var renamedToANewOne = controller.SaveStoredValues(new List<global::DataLayer.StoredValues.Requests.CreateStoredValueRequest>
					{ new global::DataLayer.StoredValues.Requests.CreateStoredValueRequest { Name = other, Value = "Springfield", Type = "Text" } },
					new List<global::DataLayer.StoredValues.Requests.UpdateStoredValueRequest>
					{ new global::DataLayer.StoredValues.Requests.UpdateStoredValueRequest { RecId = valueId, Name = other, Value = "11", Type = "Number" } });

				Assert.False(badNumber.Ok);
				Assert.False(renamedToANewOne.Ok);
				// Neither call stored its create, so a refused update blocks the whole call.
				Assert.DoesNotContain(values.GetAllStoredValues(), v => v.Name == other);
				// The value keeps its first content, "10", after both refused calls.
				Assert.Equal("10", values.GetStoredValueByRecId(valueId).Value);
			}
		}

		[Fact]
		public void RoleRowConditionsAreReadAsTheConditionsOfTheirKind()
		{
			var session = AdminSession.Admin();
			// One condition names its Kind as a string and the other as a number. The Cast below
			// requires both to come back as ExpressionRowCondition inside the group.
			string group = "[{\"Kind\":\"Group\",\"Operator\":\"Disjunction\",\"Conditions\":[{\"Kind\":\"Expression\",\"ExpressionString\":\"$(Status == \\\"Logged\\\")\"},"
				+ "{\"Kind\":1,\"ExpressionString\":\"$(Priority == \\\"1\\\")\"}]}]";
			// as the signed-in Admin's role editor calls AdminAPI.asmx UpdateRowConditionsExpression
			AsAdminApiRequest(session, "UpdateRowConditionsExpression", () =>
			{
				// The outer entry of Kind "Group" must come back as a GroupRowCondition.
				var parsed = Assert.IsType<GroupRowCondition>(new AdminAPI().UpdateRowConditionsExpression("Incident#", group));

				// Each condition's expression is parsed against Incident#, so its FieldRefs hold
				// the single field it reads.
				Assert.Equal(new[] { "Status", "Priority" }, parsed.Conditions.Cast<ExpressionRowCondition>().Select(c => c.Expression.FieldRefs.Single()));
				// An expression that reads a field Incident# does not have is refused with an
				// exception.
				Assert.ThrowsAny<Exception>(() => new AdminAPI().UpdateRowConditionsExpression("Incident#", "[{\"Kind\":\"Expression\",\"ExpressionString\":\"$(NoSuchField83 == 1)\"}]"));
			});
		}

		/// <summary>
		/// Builds a request for the named AdminAPI.asmx method and places the token, the Admin role
		/// and the session in its items. It points the application at the web project's src folder
		/// and runs call with this request as HttpContext.Current. Afterwards it clears the context
		/// and the paths, even when call throws, so later tests do not see them.
		/// </summary>
		private static void AsAdminApiRequest(ISessionContext session, string method, System.Action call)
		{
			// as the signed-in Admin's designer calls AdminAPI.asmx
			var context = SystemWebContext.Create("http://localhost/services/AdminAPI.asmx/" + method, "", System.IO.TextWriter.Null);
			context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			context.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the test binaries' folder until a parent holds the 001_SaaSWebUI
			// folder.
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			// ".appPath" and ".appVPath" are the AppDomain data that System.Web reads for the
			// application's physical and virtual paths.
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			System.Web.HttpContext.Current = context;
			try { call(); }
			finally { System.Web.HttpContext.Current = null; AppDomain.CurrentDomain.SetData(".appPath", null); AppDomain.CurrentDomain.SetData(".appVPath", null); }
		}

		[Fact]
		public void SettingATenantsMetaRevisionChangesOnlyThatTenantsRow()
		{
			var session = AdminSession.Admin();
			// A SELECT returns its single value as a string. Any other statement returns its count
			// of affected rows as a string.
			Func<string, string> exec = sql =>
			{
				using (var connection = AdminSession.Open(session))
				{
					var command = connection.CreateCommand();
					command.CommandText = sql;
					return sql.StartsWith("SELECT") ? Convert.ToString(command.ExecuteScalar()) : command.ExecuteNonQuery().ToString();
				}
			};
			// the tenants' rows that AdminAPI.asmx SetTenantMetaRevision writes: this tenant's and another's
			exec("CREATE TABLE tenants (tenantid varchar(100) PRIMARY KEY, metarevision int)");
			try
			{
				// Both tenants start at revision 1, so any row the call changes shows up in the
				// check.
				exec("INSERT INTO tenants (tenantid, metarevision) VALUES ('localhost', 1), ('othertenant', 1)");

				AsAdminApiRequest(session, "SetTenantMetaRevision", () => new AdminAPI().SetTenantMetaRevision("localhost", 7));

				// string_agg orders the rows by tenantid. "localhost:7,othertenant:1" shows that
				// only the named tenant moved to 7.
				Assert.Equal("localhost:7,othertenant:1", exec("SELECT string_agg(tenantid || ':' || metarevision, ',' ORDER BY tenantid) FROM tenants"));
			}
			finally
			{
				exec("DROP TABLE tenants");
			}
		}

		[Fact]
		public void ARelatedRelationshipIsNamedByItsDesignerName()
		{
			var session = AdminSession.Admin();
			AsAdminApiRequest(session, "GetRelatedRelationships", () =>
			{
				// The related relationship's name ends in "." after the relationship's reference.
				var notes = new AdminAPI().GetRelatedRelationships("Incident#", "Journal#Notes").Single(r => r.relName == "Journal#Notes.");

				Assert.Equal("IncidentContainsJournal", notes.relDesignerName);
			});
		}

		[Fact]
		public void AValidationListRenamedByItsUpdateIsSavedUnderTheNewName()
		{
			var session = AdminSession.Admin();
			string name = Unique("VendorAreas"), renamed = Unique("VendorZones");
			var list = new ValidationListDefinition { RecId = ODB.NewGuid(session.ApplicationID()), Name = name, TableRef = "OrganizationalUnit#", DisplayName = name, Permissions = Permissions.AllOps };
			Meta.Writable.Insert(list, session);
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_def_validation_lists");
				query.AddFields("LastModDateTime");
				query.AddWhere(r => r.tf["RecId"] == list.RecId);
				// The update must carry the row's current LastModDateTime, so it is read from the
				// table first.
				list.LastModified = query.Select(r => r.tf["LastModDateTime"].FetchDateTime().Value).Single();
			}

			// The new name is passed beside the list, which still holds the old one. The stored
			// row must take the new name.
			AsAdminApiRequest(session, "UpdateValidationList", () => new AdminAPI().UpdateValidationList(list.RecId, renamed, list));

			Assert.Equal(renamed, Meta.Readonly.Get<IValidationListDefinition>(list.RecId, session).Name);
			Meta.Writable.Delete<ValidationListDefinition>(list.RecId, session);
		}

		[Fact]
		public void AFormsFirstRequiredAndReadOnlyOverridesAreSavedAndReadBack()
		{
			var session = AdminSession.Admin();
			// The form is named as the object without its trailing '#'.
			string vendor = NewObject(session, Unique("Vendor")), form = vendor.TrimEnd('#');
			// An expression whose source is $(true), so the override always applies.
			string always = "{\"Tree\":{\"Value\":true,\"Kind\":23},\"FieldRefs\":[],\"Source\":\"$(true)\",\"IsFullExpression\":true}";
			// as the signed-in Admin's rule designer calls RuleDesignerService.asmx for a form that has no override yet
			var context = SystemWebContext.Create("http://localhost/services/RuleDesignerService.asmx/SaveRequiredOverrideRule", "", System.IO.TextWriter.Null);
			context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			context.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionUser] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			System.Web.HttpContext.Current = context;
			try
			{
				// Saves a required override and then a read-only override for the Name field on a
				// form that has no override yet.
				Assert.True(new RuleDesignerService().SaveRequiredOverrideRule(vendor, form, "", "Name", always, false, "", "", true).ok);
				Assert.True(new RuleDesignerService().SaveReadOnlyOverrideRule(vendor, form, "", "Name", always, false, "", "", false, true).ok);

				// The required override read back for Name must be marked as a complete override.
				Assert.True(new RuleDesignerService().GetRequiredOverrideRules(vendor, form, 300).Single(r => r.FieldName == "Name").CompleteOverride);
				Assert.Contains(new RuleDesignerService().GetReadOnlyOverrideRules(vendor, form, 300), r => r.FieldName == "Name");
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		[Fact]
		public void AnInheritedInitRuleDeletedOnAFormWithoutOverridesIsKeptAsDeletedInTheFormsOverride()
		{
			var session = AdminSession.Admin();
			string vendor = NewObject(session, Unique("Vendor")), form = vendor.TrimEnd('#');
			// as the signed-in Admin's rule designer calls RuleDesignerService.asmx for a form that has no override yet
			var context = SystemWebContext.Create("http://localhost/services/RuleDesignerService.asmx/DeleteInitOverrideRule", "", System.IO.TextWriter.Null);
			context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			context.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionUser] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			System.Web.HttpContext.Current = context;
			try
			{
				// Deletes the Name init rule that the form inherits, while the form has no
				// overrides.
				new RuleDesignerService().DeleteInitOverrideRule(vendor, form, "Name");
			}
			finally
			{
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			// The form's override now exists and keeps the Name default-value rule marked as
			// deleted.
			Assert.Contains(Meta.Get<RuleOverrideMetaData>(Meta.Writable, vendor, form, session).DefaultValues, r => r.FieldName == "Name" && r.IsDeleted);
		}

		[Fact]
		public void AFormTheDesignerMadeWithoutPermissionsIsDeletedByTheAdminButAViewOnlyOneIsNot()
		{
			var session = AdminSession.Admin();
			// Saves a copy of Problem.Form under a unique name with the given permissions, through
			// UpdateFormDef's "add", and returns the copy's name.
			Func<Permissions?, string> save = permissions =>
			{
				var form = Meta.Writable.Get<FormMetaData>("Problem.Form", session);
				form.Name = Unique("Problem.Form");
				form.Permissions = permissions;
				var changes = new FormChanges { formDef = "{\"FormMeta\":" + JsonReadWrite.JsonObject.ObjectToJson(form) + "}" };
				Assert.True(DesignerController.UpdateFormDef(changes, form.Name, "add", session).ok);
				return form.Name;
			};
			// The first copy has no permissions at all. The second allows viewing only.
			string made = save(null), viewOnly = save(Permissions.View);

			// as the request of AppDesign.asmx DeleteForm in the web root, which ThumbnailManager reads to drop the form's thumbnails
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", System.IO.TextWriter.Null);
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			// The current request is a plain HttpContext over a worker request for
			// services/AppDesign.asmx.
			System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("services/AppDesign.asmx", "", System.IO.TextWriter.Null));
			try { AppDesignCtrl.DeleteForm(made, session); }
			finally
			{
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			// The copy saved without permissions is gone after the Admin deletes it.
			Assert.Null(Meta.Readonly.Get<IFormMetaData>(made, session));
			// Deleting the view-only copy throws, and the exception's type is checked by name as
			// MetaDataPermissionsException.
			Assert.Equal("MetaDataPermissionsException", Assert.ThrowsAny<Exception>(() => AppDesignCtrl.DeleteForm(viewOnly, session)).GetType().Name);
		}

		[Fact]
		public void ASeededNumberConstantIsSavedAgainAsTheDesignerReadsIt()
		{
			var session = AdminSession.Admin();
			// SearchIndexAge is a constant from the seed.
			var age = GlobalConstantController.getAllGlobalConstants(session).Single(c => c.Name == "SearchIndexAge");

			// The seeded constant is sent back unchanged as an update, with nothing new to create.
			var saved = GlobalConstantController.saveGlobalConstants(new List<GlobalConstant> { age }, new List<GlobalConstant>(), session);

			Assert.True(saved.ok, saved.message);
			// The designer reads the constant's type as "Number", and that type saves.
			Assert.Equal("Number", age.Type);
			age.Type = "Integer";
			// The same constant sent with the type "Integer" is refused.
			Assert.False(GlobalConstantController.saveGlobalConstants(new List<GlobalConstant> { age }, new List<GlobalConstant>(), session).ok);
		}

		[Fact]
		public void ANewConstantSavedWithoutAnUpdateListIsStored()
		{
			var session = AdminSession.Admin();
			string name = Unique("VendorRegion");

			// A null list of updates is accepted when only new constants are sent.
			var saved = GlobalConstantController.saveGlobalConstants(null, new List<GlobalConstant> { new GlobalConstant { Name = name, Type = "Text", Value = "EMEA" } }, session);

			Assert.True(saved.ok, saved.message);
			Assert.Equal("EMEA", GlobalConstantController.getAllGlobalConstants(session).Single(c => c.Name == name).Value);
		}

		[Fact]
		public void AGroupsMembersAreMadeAndSavedWithFieldsOfTheirOwnAndTheBaseHoldsTheirUnion()
		{
			var session = AdminSession.Admin();
			string name = Unique("Bin"), group = NewObject(session, name);
			// Turns the new object into a group before its members are made.
			BusinessObjectCtrl.ConvertToGroupObject(group, session);
			// Builds the JSON of a stored, nullable text field of length 40 with the given name.
			Func<string, string> field = f => "{\"FieldName\":\"" + f + "\",\"DisplayName\":\"" + f + "\",\"DataType\":\"Text\",\"Length\":40,\"Stored\":true,\"Nullable\":true}";

			// the designer's new member: the base's definition under the member's name, with a field of its own
			foreach (var member in new[] { "Crate:Depth", "Sack:Weight" }.Select(m => m.Split(':')))
			{
				// Each member starts from the base's current definition. It is renamed to the
				// base's reference plus the member name, given the member name as its subtype, and
				// started with no indexes.
				var def = Meta.Writable.Get<TableMetaData>(group, session);
				def.TableRef = group + member[0]; def.SubtypeName = member[0]; def.DesignerName = name + member[0]; def.DisplayName = member[0];
				def.Indexes = new Dictionary<string, IndexMetaData>();
				// Each member gets one field of its own: Depth for Crate and Weight for Sack.
				def.Fields[member[1]] = JsonReadWrite.JsonObject.JsonToObject<FieldMetaData>(field(member[1]));
				// The base's LastModified is passed as the time of the group that the member
				// joins.
				var made = BusinessObjectCtrl.CreateBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(def), new Dictionary<string, string>(),
					Meta.Readonly.Get<ITableMetaData>(group, session).LastModified);
				Assert.True(made.Ok, string.Join("; ", made.Errors));
			}
			var crate = Meta.Writable.Get<TableMetaData>(group + "Crate", session);
			// Saves Crate with Lid passed as a new field, along with both Crate's and the base's
			// current times.
			var saved = BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(crate), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string> { field("Lid") }, crate.LastModified, Meta.Readonly.Get<ITableMetaData>(group, session).LastModified);

			Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			// Saving Crate leaves Sack's own field in place.
			Assert.Contains("Weight", Meta.Readonly.Get<ITableMetaData>(group + "Sack", session).Fields.Keys);
			// Assert.Subset checks that Depth, Weight and Lid are all among the base's fields.
			Assert.Subset(new HashSet<string>(Meta.Readonly.Get<ITableMetaData>(group, session).Fields.Keys), new HashSet<string> { "Depth", "Weight", "Lid" });
			Assert.Contains("Lid", Meta.Readonly.Get<ITableMetaData>(group + "Crate", session).Fields.Keys);
			using (var connection = new Connection(session))
				Assert.True(SchemaQuery.ColumnExists(connection, name, "Lid"));
		}

		[Fact]
		public void TheFormCollageHoldsALargeThumbnailFollowedByASmallOneWhole()
		{
			// ThumbFormCollage.ashx lays the forms' thumbnails diagonally, each a little below and right of the one before
			Func<int, int, byte[]> png = (width, height) =>
			{
				// Builds a blank PNG of the given size for the collage.
				using (var bitmap = new System.Drawing.Bitmap(width, height))
				using (var stream = new System.IO.MemoryStream())
				{
					bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					return stream.ToArray();
				}
			};
			// A 200×150 thumbnail followed by a 40×30 one in the diagonal layout.
			byte[] collage = new SaaS.WebUI.ThumbnailGenerator.controllers.CollageGenerator(SaaS.WebUI.ThumbnailGenerator.CollageLayout.Diagonal)
				.GetCollageImage(new List<byte[]> { png(200, 150), png(40, 30) });

			using (var image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(collage)))
				Assert.Equal("200x150", image.Width + "x" + image.Height);
		}
	}
}
