/*
 * Exercises the admin designer controllers against the seeded tenant, each test opening its own
 * Admin session through AdminSession.Admin and asserting on what the controllers store or return.
 * New actions, groups, roles and objects get a random suffix from Unique, so that tests and
 * repeated runs do not collide on names. Most tests pair an accepted case with a refused one,
 * checked only with Assert.ThrowsAny, so any exception type passes. Two controllers are looked up
 * by type name through reflection, so renaming them or their methods fails only when the test
 * runs, as a null reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Action;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.QuickActions;
using Xunit;

namespace SaaS.Tests.Admin
{
	/// <summary>Quick actions, toolbars, trees, role policies and object conversion, with the seeded Admin session.</summary>
	public class ActionDesignerJobTests
	{
		/// <summary>
		/// Appends the first six hex digits of a new GUID (format N has no dashes), so
		/// Unique("Triage") gives Triage followed by six hex characters; that leaves about 16.7
		/// million suffixes, which makes a clash unlikely but does not rule one out.
		/// </summary>
		private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>
		/// Saves an UpdateObject quick action on Incident#, owned by Admin, that sets Priority to
		/// 2, with the given name and group. It returns what CreateQuickAction returns, which the
		/// tests then use as the action's id.
		/// </summary>
		private static string NewAction(ISessionContext session, string name, string group)
		{
			var action = new UpdateObjectActionMetaData
			{
				Name = name, TableRef = "Incident#", GroupName = group, ActionType = "UpdateObject", OwnerId = "Admin",
				Permissions = Permissions.AllOps, RoleScopes = new List<string>(),
				FieldValues = new List<FieldValue> { new FieldValue { FieldName = "Priority", ExpressionText = "2", Overwrite = true, FieldType = "Text" } }
			};
			return QuickActionsController.CreateQuickAction(action, null, session);
		}

		[Fact]
		public void ToolbarDefinitionRegroupsActionsAndDeletingAGroupUngroupsThem()
		{
			var session = AdminSession.Admin();
			string group = Unique("Triage"), other = Unique("Review");
			string first = NewAction(session, Unique("Raise"), group), second = NewAction(session, Unique("Lower"), group);

			// The saved toolbar puts the first action into a new group named other and leaves the
			// second ungrouped, so no action stays in group; the assertions check that the
			// toolbar's grouping, not the group the actions were created with, is what reads back.
			ActionController.UpdateToolbarDefinition("Incident#", "Admin", "", new List<ToolbarItem>
			{
				new ToolbarItem { Name = other, IsGroup = true, Items = new List<ToolbarItem> { new ToolbarItem { ActionId = first } } },
				new ToolbarItem { ActionId = second }
			}, session);

			var toolbar = ActionController.GetToolbarItems("Incident#", "Admin", "", session);
			Assert.Contains(toolbar.Single(g => g.Name == other).Items, i => i.ActionId == first);
			Assert.DoesNotContain(toolbar, g => g.Name == group);

			// Deleting the group clears the GroupName of its member to an empty string rather than
			// deleting the action, and a second delete of the now missing group throws.
			ActionController.DeleteGroup(other, session);
			Assert.Equal(string.Empty, QuickActionsController.GetActionDefinition(first, session).GroupName);
			Assert.ThrowsAny<Exception>(() => ActionController.DeleteGroup(other, session));
		}

		[Fact]
		public void ToolbarDefinitionRefusesAnActionOfAnotherObject()
		{
			var session = AdminSession.Admin();
			// A fresh GUID names no action of Incident#, so the toolbar update must be refused.
			Assert.ThrowsAny<Exception>(() => ActionController.UpdateToolbarDefinition("Incident#", "Admin", "",
				new List<ToolbarItem> { new ToolbarItem { ActionId = Guid.NewGuid().ToString() } }, session));
		}

		[Fact]
		public void UpdateObjectActionWithAnUnknownFieldIsRefusedOnSave()
		{
			var session = AdminSession.Admin();
			var action = new UpdateObjectActionMetaData
			{
				Name = Unique("Bad"), TableRef = "Incident#", ActionType = "UpdateObject", OwnerId = "Admin", Permissions = Permissions.AllOps,
				FieldValues = new List<FieldValue> { new FieldValue { FieldName = "Subject", ExpressionText = "$(NoSuchField)", Overwrite = true, FieldType = "Text" } }
			};
			// $(NoSuchField) references a field that Incident# lacks, so the expression is checked
			// and refused when the action is saved.
			Assert.ThrowsAny<Exception>(() => QuickActionsController.CreateQuickAction(action, null, session));
		}

		[Fact]
		public void ParseExpressionsKeepsTheTextsAndParsesTheirExpressions()
		{
			var session = AdminSession.Admin();
			// Each text is returned under its own key, and the $(...) references are parsed into
			// an ExpressionMetaData list under the extra key Expressions, with field refs in order
			// of appearance: here Subject, then IncidentNumber.
			var result = ActionController.ParseExpressions("Incident#", "", new Dictionary<string, object>
			{
				{ "Subject", "Re: $(Subject) #$(IncidentNumber)" }, { "Body", "plain" }
			}, session);

			Assert.Equal("plain", result["Body"]);
			Assert.Equal(new[] { "Subject", "IncidentNumber" }, ((List<ExpressionMetaData>)result["Expressions"]).SelectMany(e => e.FieldRefs));
			Assert.ThrowsAny<Exception>(() => ActionController.ParseExpressions("Incident#", null,
				new Dictionary<string, object> { { "Subject", "$(NoSuchField)" } }, session));
		}

		[Fact]
		public void ReportParametersOfAGroupRunMayNotUseRecordFields()
		{
			var session = AdminSession.Admin();
			var parameters = new List<RptParameterValue> { new RptParameterValue { Parameter = "p1", ParameterType = "string", ExpressionText = "$(IncidentNumber)" } };

			// With the third argument false, the record field IncidentNumber is parsed as a field
			// reference; with true, which the test name calls a group run, the same parameter is
			// refused.
			Assert.Equal("IncidentNumber", ActionController.ValidateReportParameters("Incident#", parameters, false, session)[0].Expression.FieldRefs.Single());
			Assert.ThrowsAny<Exception>(() => ActionController.ValidateReportParameters("Incident#", parameters, true, session));
		}

		[Fact]
		public void WebServiceOutputMustNameAFieldOfTheObject()
		{
			var session = AdminSession.Admin();
			var inputs = new List<WSParameterValue> { new WSParameterValue { Parameter = "text", ParameterType = "string", ExpressionText = "$(Subject)" } };
			var outputs = new List<WSParameterValue> { new WSParameterValue { Parameter = "EchoResult", ExpressionText = "Symptom" } };

			// Inputs are parsed as expressions, while an output's ExpressionText is a bare field
			// name, here Symptom, paired with the service result EchoResult; naming a field that
			// Incident# lacks makes the validation throw.
			var result = ActionController.ValidateWSParameters("Incident#", inputs, outputs, session);
			Assert.Equal("Subject", result["inputParams"][0].Expression.FieldRefs.Single());
			outputs[0].ExpressionText = "NoSuchField";
			Assert.ThrowsAny<Exception>(() => ActionController.ValidateWSParameters("Incident#", inputs, outputs, session));
		}

		[Fact]
		public void ParseWsdlListsServiceOperationsAndTheirParameters()
		{
			// The WSDL is written to the temp folder and passed as a file URI. Its one service,
			// Calc, has one operation, Add, whose request element holds a and b, and whose
			// response holds AddResult.
			string wsdl = Path.Combine(Path.GetTempPath(), Unique("calc") + ".wsdl");
			File.WriteAllText(wsdl, @"<?xml version=""1.0""?>
<wsdl:definitions xmlns:soap=""http://schemas.xmlsoap.org/wsdl/soap/"" xmlns:s=""http://www.w3.org/2001/XMLSchema"" xmlns:tns=""urn:calc"" targetNamespace=""urn:calc"" xmlns:wsdl=""http://schemas.xmlsoap.org/wsdl/"">
  <wsdl:types><s:schema elementFormDefault=""qualified"" targetNamespace=""urn:calc"">
    <s:element name=""Add""><s:complexType><s:sequence><s:element name=""a"" type=""s:int""/><s:element name=""b"" type=""s:int""/></s:sequence></s:complexType></s:element>
    <s:element name=""AddResponse""><s:complexType><s:sequence><s:element name=""AddResult"" type=""s:int""/></s:sequence></s:complexType></s:element>
  </s:schema></wsdl:types>
  <wsdl:message name=""AddSoapIn""><wsdl:part name=""parameters"" element=""tns:Add""/></wsdl:message>
  <wsdl:message name=""AddSoapOut""><wsdl:part name=""parameters"" element=""tns:AddResponse""/></wsdl:message>
  <wsdl:portType name=""CalcSoap""><wsdl:operation name=""Add""><wsdl:input message=""tns:AddSoapIn""/><wsdl:output message=""tns:AddSoapOut""/></wsdl:operation></wsdl:portType>
  <wsdl:binding name=""CalcSoap"" type=""tns:CalcSoap""><soap:binding transport=""http://schemas.xmlsoap.org/soap/http""/>
    <wsdl:operation name=""Add""><soap:operation soapAction=""urn:calc/Add"" style=""document""/><wsdl:input><soap:body use=""literal""/></wsdl:input><wsdl:output><soap:body use=""literal""/></wsdl:output></wsdl:operation></wsdl:binding>
  <wsdl:service name=""Calc""><wsdl:port name=""CalcSoap"" binding=""tns:CalcSoap""><soap:address location=""http://127.0.0.1:1/calc""/></wsdl:port></wsdl:service>
</wsdl:definitions>");

			var services = ActionController.ParseWSDL(new Uri(wsdl).AbsoluteUri, AdminSession.Admin());

			// ParseWSDL returns untyped arrays: for each service, its name and a list of
			// operations; for each operation, its name and a list of parameters. Any change to
			// that layout breaks the casts here.
			var service = (object[])services.Single();
			Assert.Equal("Calc", service[0]);
			var operation = (object[])((List<Array>)service[1]).Single();
			Assert.Equal("Add", operation[0]);
			// Only the request parameters are listed, so AddResult from the response element is
			// not expected among them.
			Assert.Equal(new[] { "a", "b" }, ((List<WSParameterValue>)operation[1]).Select(p => p.Parameter));
		}

		[Fact]
		public void CatalogValuesAreTheVisibleParametersOfTheItemInOrder()
		{
			// The item id is a fixed one from the seeded data, and the three visible parameters
			// are expected in display order; an unknown id gives an empty result rather than an
			// exception.
			var values = ActionController.GetOLACatalogValues("5E000000000000000000000000000001", AdminSession.Admin());
			Assert.Equal(new[] { "Model", "Memory", "Justification" }, values.Select(v => v.GetValue(0)));
			Assert.Empty(ActionController.GetOLACatalogValues("nope", AdminSession.Admin()));
		}

		[Fact]
		public void ValidEmailsMatchTheLastAddressTyped()
		{
			var emails = ActionController.GetValidEmails("x@y.com; user1", AdminSession.Admin());
			Assert.Equal("user1@localhost", emails.Single().GetValue(0));
		}

		[Fact]
		public void InsertedTreeIsReadBackWithItsContainerKinds()
		{
			var session = AdminSession.Admin();
			// The roots carry no type field, so which container class each becomes is decided from
			// its properties: one has a TableRef with a relationship tag, the other only a
			// DisplayName.
			var tree = JsonReadWrite.JsonObject.JsonToObject<TreeMetaData>(@"{""Name"":""Org"",""Roots"":[
				{""TableRef"":""OrganizationalUnit#"",""TreeRelationshipTag"":""OrganizationalUnit""},{""DisplayName"":{""Source"":""$('x')""}}]}");
			// The JSON gives no Id, so one is made with ODB.NewGuid for the session's tenant
			// before the insert.
			tree.Id = ODB.NewGuid(session.ApplicationID());

			Meta.Writable.Insert(tree, session);

			var roots = Meta.Readonly.Get<ITreeMetaData>(tree.Id, session).Roots;
			Assert.IsType<TreeSelfRelationshipContainer>(roots[0]);
			Assert.IsType<TreeLiteralContainer>(roots[1]);
		}

		[Fact]
		public void FirstPolicyOfARoleIsKeptClonedAndRolledBackTo()
		{
			var session = AdminSession.Admin();
			string role = Unique("Vendor"), copy = Unique("Vendor");
			// Only the first backup of a role is kept. The View backup survives the later RowFull
			// one, the clone carries it to copy, and RollBackDefinition returns it; a role with no
			// backup throws.
			Assert.False(EnhanceAccessPolicy.IsRollBackDefinitionExists(role, session));

			EnhanceAccessPolicy.BackupAccessPolicyDefinition(role, session, new AccessPolicyDefinition { DefaultBusinessObjectRights = SecurityRight.View });
			EnhanceAccessPolicy.BackupAccessPolicyDefinition(role, session, new AccessPolicyDefinition { DefaultBusinessObjectRights = SecurityRight.RowFull });
			EnhanceAccessPolicy.CloneRollbackDefinition(role, copy, session);

			Assert.Equal(SecurityRight.View, EnhanceAccessPolicy.RollBackDefinition(copy, session).DefaultBusinessObjectRights);
			Assert.ThrowsAny<Exception>(() => EnhanceAccessPolicy.RollBackDefinition(Unique("None"), session));
		}

		[Fact]
		public void EnhancedPolicyGivesViewRightsToTheObjectsOfTheRolesWorkspaces()
		{
			var session = AdminSession.Admin();
			var windows = new RoleWindowOptions
			{
				RoleID = "Vendor",
				Workspaces = new List<WorkspaceConfig>
				{
					new WorkspaceConfig { tabTitle = "Problems", jsonConfig = "{\"objectRef\":\"Problem#\"}" },
					new WorkspaceConfig { tabTitle = "Bad", jsonConfig = "{\"objectRef\":\"NoSuch#\"}" }
				}
			};
			var policy = new AccessPolicyDefinition { BusinessObjectRights = new Dictionary<string, BusinessObjectRightsMetaData> { ["Change#"] = new BusinessObjectRightsMetaData { Rights = SecurityRight.RowFull } } };

			// Each workspace adds View rights for the object named by objectRef in its jsonConfig.
			// Rights already in the policy, such as RowFull on Change#, stay as they are, and an
			// objectRef naming no object is skipped without an exception.
			policy = EnhanceAccessPolicy.BuildAccessPolicy(windows, null, policy, session);

			Assert.Equal(SecurityRight.View, policy.BusinessObjectRights["Problem#"].Rights);
			Assert.Equal(SecurityRight.RowFull, policy.BusinessObjectRights["Change#"].Rights);
			Assert.False(policy.BusinessObjectRights.ContainsKey("NoSuch#"));
		}

		[Fact]
		public void NewEnhancedPolicyNamesEachBusinessObject()
		{
			// A new policy grants nothing by default (None) and lists objects with full row
			// rights, checked here only for Incident#.
			var policy = EnhanceAccessPolicy.AddDefaultBOPermission(AdminSession.Admin());
			Assert.Equal(SecurityRight.None, policy.DefaultBusinessObjectRights);
			Assert.Equal(SecurityRight.RowFull, policy.BusinessObjectRights["Incident#"].Rights);
		}

		[Fact]
		public void PlainObjectBecomesAGroupOnce()
		{
			var session = AdminSession.Admin();
			string name = Unique("Asset");
			// AdminJobTests.NewObjectDefinition builds the definition with a Name field, and
			// CreateBusinessObject reports success through Ok.
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(name, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);

			BusinessObjectCtrl.ConvertToGroupObject(name + "#", session);

			// Conversion adds a type selector field named after the object with Type appended:
			// Asset plus a suffix, then #, gets Asset plus the same suffix, then Type. Converting
			// an object that is already a group throws.
			Assert.Equal(name + "Type", Meta.Readonly.Get<ITableMetaData>(name + "#", session).TypeSelectorFieldRef);
			Assert.ThrowsAny<Exception>(() => BusinessObjectCtrl.ConvertToGroupObject(name + "#", session));
		}

		[Fact]
		public void AutoGeneratedUiMakesFormGridAndLayoutOnce()
		{
			var session = AdminSession.Admin();
			string name = Unique("Gadget");
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(name, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);

			// AutoGenerationController is found by name in the assembly of AppDesignCtrl.
			// AutoGenerateUI is invoked as a static method with the object ref, the name for the
			// new form and layout, false, and the session.
			var generator = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.AdminUI.Controllers.AutoGenerationController").GetMethod("AutoGenerateUI");
			generator.Invoke(null, new object[] { name + "#", name + ".Ui", false, session });

			Assert.NotNull(Meta.Readonly.Get<IFormMetaData>(name + ".Ui", session));
			Assert.NotNull(Meta.Readonly.Get<ILayoutMetaData>(name + ".Ui", session));
			// A second run with the same name throws; Invoke wraps the exception in
			// TargetInvocationException, which ThrowsAny still accepts.
			Assert.ThrowsAny<Exception>(() => generator.Invoke(null, new object[] { name + "#", name + ".Ui", false, session }));
			// the stored layout reads back with its form view, as the metadata index reads it
			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_def_businessobjectlayouts");
				query.AddField("Definition");
				query.AddWhere(r => r.tf["Name"] == name + ".Ui");
				// Single needs exactly one stored row with that name, so a duplicate layout left
				// by the refused second run would also fail here.
				var layout = JsonReadWrite.JsonObject.JsonToObject<LayoutMetaData>(query.Select(r => r.tf["Definition"].GetString()).Single());
				Assert.IsAssignableFrom<IFormViewMetaData>(layout.Views[0]);
			}
		}

		[Fact]
		public void FormDesignerReadsTheFormWithItsObject()
		{
			var data = AdminUIController.GetFormDesignerData("Incident.Form", AdminSession.Admin());
			// The designer data carries the form together with its object's metadata, so the
			// object's TableRef must resolve to Incident#.
			Assert.Equal("Incident#", data.FormDef.TableMeta.TableRef);
		}

		[Fact]
		public void AGroupMembersOwnRelationshipLeftOutOfItsJsonDefinitionIsDeleted()
		{
			var session = AdminSession.Admin();
			string name = Unique("PcChange");
			// save reads the JSON definition of CI#Computer, lets change edit its Rel2 map of
			// relationships, writes it back through UpdateJSONDef and returns the ok flag.
			Func<Action<Dictionary<string, Rel2MetaData>>, bool> save = change =>
			{
				// AdminAPI.asmx getobjectjson, then UpdateJSONDef with the changed definition
				var data = AdminUIController.GetObjectJson("CI#Computer", session);
				var table = JsonReadWrite.JsonObject.JsonToObject<TableMetaData>(data.Definition);
				change(table.Rel2);
				data.Definition = JsonReadWrite.JsonObject.ObjectToJson(table);
				return AdminUIController.UpdateJSONDef(data, session).ok;
			};
			// a relationship of the member's own beside those it shares with its group CI#
			Assert.True(save(rel2 =>
			{
				// The new relationship is a copy of GroupAssociatedChange made by a JSON round
				// trip, so editing it leaves the original untouched; both of its ends are then
				// renamed after name.
				var own = JsonReadWrite.JsonObject.JsonToObject<Rel2MetaData>(JsonReadWrite.JsonObject.ObjectToJson(rel2["GroupAssociatedChange"]));
				own.HereName = own.DesignerName = name;
				own.ThereName = name + "CI";
				rel2[name] = own;
			}));
			Assert.Contains(name, Meta.Readonly.Get<ITableMetaData>("CI#Computer", session).Rel2.Keys);

			// Leaving the relationship out of the saved JSON must delete it, not keep the stored
			// copy.
			Assert.True(save(rel2 => rel2.Remove(name)));

			Assert.DoesNotContain(name, Meta.Readonly.Get<ITableMetaData>("CI#Computer", session).Rel2.Keys);
		}
		[Fact]
		public void FormDesignerSavesACopyOfAFormOnceUnderItsNewName()
		{
			var session = AdminSession.Admin();
			string name = Unique("Problem.Form");
			// The stored Problem.Form is copied through JSON and given the new name as both Id and
			// Name.
			var form = Newtonsoft.Json.Linq.JObject.Parse(JsonReadWrite.JsonObject.ObjectToJson(Meta.Readonly.Get<FormMetaData>("Problem.Form", session)));
			form["Id"] = form["Name"] = name;
			// formDef is a JSON string that wraps the form under FormMeta.
			var changes = new SaaS.WebUI.Services.FormChanges { formDef = new Newtonsoft.Json.Linq.JObject { ["FormMeta"] = form }.ToString() };

			Assert.True(SaaS.WebUI.Services.DesignerController.UpdateFormDef(changes, name, "add", session).ok);
			Assert.Equal("Problem#", Meta.Readonly.Get<IFormMetaData>(name, session).TableRef);
			// A second add under the same name is refused through ok being false, not through an
			// exception.
			Assert.False(SaaS.WebUI.Services.DesignerController.UpdateFormDef(changes, name, "add", session).ok);
		}

		[Fact]
		public void FormEditorOffersTheGridsAndFormsOfTheObject()
		{
			// The direct panels of Incident# must include at least its grid and its form, told
			// apart by IsGrid.
			var panels = FormDesignerController.GetDirectPanels("Incident#", AdminSession.Admin());
			Assert.Contains(panels, p => p.IsGrid && p.Name == "Incident.Grid");
			Assert.Contains(panels, p => !p.IsGrid && p.Name == "Incident.Form");
		}
		[Fact]
		public void PermissionsDefinitionIsSavedAndAStaleOneRefused()
		{
			// Designer.UpdatePermissionsDef lets only an operator session (FrsAdmin/SuperAdmin perks) through to this
			var session = AdminSession.Admin();
			// UpdatePermissionsDef is static and non-public, so it is reached by reflection on the
			// assembly of AppDesignCtrl.
			var update = typeof(AppDesignCtrl).Assembly.GetType("SaaS.WebUI.Services.MetaDataPermissionsController")
				.GetMethod("UpdatePermissionsDef", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
			string name = Unique("Vendor");
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(name, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			var permissions = new PermissionMetaData(name + "#", Permissions.AllOps) { Forms = Permissions.Read | Permissions.View };
			// LastModified is copied from the stored permissions, or is default when none are
			// stored, because the update compares it with the stored value.
			permissions.LastModified = Meta.Readonly.Get<IPermissionMetaData>(name + "#", session)?.LastModified ?? default(DateTime);

			update.Invoke(null, new object[] { JsonReadWrite.JsonObject.ObjectToJson(permissions), session });

			Assert.Equal(Permissions.Read | Permissions.View, Meta.Readonly.Get<IPermissionMetaData>(name + "#", session).Forms);
			// A LastModified much older than the save just made marks the definition as stale, so
			// the second update throws.
			permissions.LastModified = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			Assert.ThrowsAny<Exception>(() => update.Invoke(null, new object[] { JsonReadWrite.JsonObject.ObjectToJson(permissions), session }));
		}
		[Fact]
		public void SavedActionsNameIsTakenOnItsObject()
		{
			var session = AdminSession.Admin();
			string name = Unique("Escalate");
			NewAction(session, name, "Triage");

			// The method returns true when the name is already used on the given object: true for
			// Incident#, where the action was saved, and false for Change#, where it was not.
			Assert.True(QuickActionsController.CheckActionNameUniqueness(new UpdateObjectActionMetaData { Name = name, TableRef = "Incident#" }, session, null));
			Assert.False(QuickActionsController.CheckActionNameUniqueness(new UpdateObjectActionMetaData { Name = name, TableRef = "Change#" }, session, null));
		}
		[Fact]
		public void RoleHandlerAddsListsAndDeletesARole()
		{
			var session = AdminSession.Admin();
			var roles = new SaaS.WebUI.AdminUI.handlers.RoleHandler();
			string name = Unique("Auditor");
			var data = new SaveRoleData
			{
				RoleID = name, DisplayName = name,
				WindowOptions = new RoleWindowOptions { RoleID = name, BrandingID = name, Workspaces = new List<WorkspaceConfig>() },
				BrandingOptions = new BrandingOptions { BrandingID = name }
			};

			// A role with no workspaces is refused; once one Incident object workspace is added,
			// the same data is accepted.
			Assert.ThrowsAny<Exception>(() => roles.AddRole(data, session));
			data.WindowOptions.Workspaces.Add(new WorkspaceConfig { tabTitle = "Incident", workspaceType = "ObjectWorkspace", jsonConfig = "{\"layout\":\"Incident.Layout\",\"objectRef\":\"Incident#\"}", tabVisible = true });
			roles.AddRole(data, session);

			Assert.Contains(roles.GetRoles(session), r => r.Contains(name));
			Assert.Equal(name, roles.GetRoleDetails(name, session).RoleID);
			// After the delete, the role no longer appears in GetRoles.
			roles.DeleteRole(name, session);
			Assert.DoesNotContain(roles.GetRoles(session), r => r.Contains(name));
		}
	}
}
