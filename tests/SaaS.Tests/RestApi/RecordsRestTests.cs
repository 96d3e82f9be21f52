/*
 * Tests for the REST and OData layer, run against seeded records: route registration, EDM models
 * built per session, mapping a record to an OData entity, upserts, filtered list reads and the XML
 * dump of employees. Each test creates its own admin session with RecordSession.Admin(). The tests
 * depend on seeded data: incident numbers 10002 and 10003, the subject "Shared drive is read only"
 * and the logins Admin and User1. The list-reading tests must enable dependency injection on an
 * HttpConfiguration and attach it to the request before they build ODataQueryOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using DataLayer;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.Edm;
using SaaS.Tests.Records;
using SaaS.WebUI;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Odata.Infrastructure;
using ServiceManager.AppServer.Contract;
using ServiceManager.EDM;
using Xunit;

namespace SaaS.Tests.RestApi
{
	public class RecordsRestTests
	{
		/// <summary>
		/// RecId of a seeded incident. The entity-read test expects its IncidentNumber to be 10002,
		/// so this constant and the seed data must change together.
		/// </summary>
		private const string SeededIncident = "F235FE5CEEBA04C80C3FEE09CF89C53C";

		/// <summary>
		/// The plain REST route must not match BusinessObject paths, which leaves them to the OData
		/// routes, but it must still match other controllers such as Attachment.
		/// </summary>
		[Fact]
		public void ThePlainRestRouteLeavesTheBusinessObjectControllerToOData()
		{
			var configuration = new HttpConfiguration();
			// The lookup by name depends on Register adding a route under exactly the name
			// PlainRestApi.
			WebApiConfig.Register(configuration);
			var route = configuration.Routes["PlainRestApi"];

			// GetRouteData returns null when the route does not match the request URI.
			Assert.Null(route.GetRouteData("/", new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/rest/BusinessObject/Incident")));
			Assert.NotNull(route.GetRouteData("/", new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/rest/Attachment/1")));
		}

		[Fact]
		public void AnEntityReadWithSelectAndNoExpandKeepsTheModelsEntityType()
		{
			var session = RecordSession.Admin();
			// The model is built from the session context for the Incident set, and its types are
			// looked up by the namespace-qualified name.
			var model = new EdmProvider().GetEdmModelFromSessionContext("Incident", session);
			var type = (IEdmEntityType)model.FindDeclaredType("ServiceManager.Incident");
			var incident = new RetrieveDataHelper().GetBusinessObjectInstance(session, "Incident", SeededIncident, null);

			// incidents('RecId')?$select=Subject: the selected items name no expanded object, so the list of dependent objects is empty
			var entity = new EdmObjectMapper().MapBusinessObjectToEdmEntityObject(type, incident, new List<GetDependentObjectsModel>());

			// Assert.Same requires the mapped entity to use the model's own type instance, not
			// just a type with an equal name.
			Assert.Same(type, entity.GetEdmType().Definition);
			Assert.True(entity.TryGetPropertyValue("IncidentNumber", out object number));
			// The comparison is between boxed values, so IncidentNumber must come back as an
			// Int32; a long or a string "10002" would fail.
			Assert.Equal(10002, number);
		}

		[Fact]
		public void UpsertUpdatesTheIncidentOfThatNumberAndInsertsANewOne()
		{
			var session = RecordSession.Admin();
			var helper = new UpsertBusinessObjectHelper(session);
			// Ticks % 1000000000 lies between 0 and 999999999, so adding 1000000000 gives a
			// ten-digit number. For example, ticks ending in 123456789 give 1123456789, which is
			// far from seeded numbers such as 10003, so that row should be inserted.
			string newNumber = (1000000000 + DateTime.UtcNow.Ticks % 1000000000).ToString();
			// Validate parses the JSON into the request model passed out. Incident 10003 already
			// exists, so the first row matches it on the unique key IncidentNumber.
			helper.Validate("Incident#", "{\"UniqueKeys\":[\"IncidentNumber\"],\"Recordset\":[{\"IncidentNumber\":\"10003\",\"Subject\":\"Upserted\"},{\"IncidentNumber\":\"" + newNumber + "\",\"Subject\":\"Upserted new\"}]}", out UpsertRequestModel request);

			var response = helper.UpsertBusinessObject("Incident#", request);

			// Statuses come back in Recordset order: the existing number is updated and the new
			// one is inserted.
			Assert.Equal(new[] { "Update", "Insert" }, response.BusinessObjects.Select(b => b.status).ToArray());
			// The response carries the saved object's field values, so the updated Subject can be
			// read from it.
			Assert.Equal("Upserted", response.BusinessObjects[0].obj.FieldValues.Single(f => f.Name == "Subject").Value);
		}

		[Fact]
		public void UpsertSavesARecordThatLeavesAFieldNull()
		{
			var session = RecordSession.Admin();
			var helper = new UpsertBusinessObjectHelper(session);
			string newNumber = (1000000000 + DateTime.UtcNow.Ticks % 1000000000).ToString();
			// Symptom is sent as an explicit JSON null, not left out.
			helper.Validate("Incident#", "{\"UniqueKeys\":[\"IncidentNumber\"],\"Recordset\":[{\"IncidentNumber\":\"" + newNumber + "\",\"Subject\":\"Upserted without symptom\",\"Symptom\":null}]}", out UpsertRequestModel request);

			var response = helper.UpsertBusinessObject("Incident#", request);

			Assert.Equal(new[] { "Insert" }, response.BusinessObjects.Select(b => b.status).ToArray());
		}

		[Fact]
		public void UpsertRefusesAKeyThatIsNotUnique()
		{
			var session = RecordSession.Admin();

			// Assert.Throws requires the exact type Exception, not a subclass. Validate reports
			// the general failure in Message and the cause in InnerException.
			var ex = Assert.Throws<Exception>(() => new UpsertBusinessObjectHelper(session).Validate("Incident#", "{\"UniqueKeys\":[\"Subject\"],\"Recordset\":[{\"Subject\":\"x\"}]}", out UpsertRequestModel request));

			Assert.Equal("PayloadValidation", ex.Message);
			Assert.Equal("Field 'Subject' is not unique", ex.InnerException.Message);
		}

		[Fact]
		public void TheIncidentModelNavigatesToItsJournalByTheRelationshipsDesignerName()
		{
			var session = RecordSession.Admin();
			var model = new EdmProvider().GetEdmModelFromSessionContext("Incident", session);

			// Single fails if the navigation property is missing or appears more than once.
			var navigation = ((IEdmEntityType)model.FindDeclaredType("ServiceManager.Incident")).NavigationProperties().Single(n => n.Name == "IncidentContainsJournal");

			Assert.Equal("Journal", navigation.ToEntityType().Name);
			Assert.Equal(EdmMultiplicity.Many, navigation.TargetMultiplicity());
			// The entity set is named after the relationship as well, and its element type is the
			// target type.
			Assert.Equal("Journal", model.EntityContainer.FindEntitySet("IncidentContainsJournal").EntityType().Name);
		}

		[Fact]
		public void TheChangeModelNavigatesToAllItsMilestones()
		{
			var session = RecordSession.Admin();
			var model = new EdmProvider().GetEdmModelFromSessionContext("Change", session);

			// changes('<id>')/ChangeContainsMilestone and $expand answer every milestone of the change, not the first
			var navigation = ((IEdmEntityType)model.FindDeclaredType("ServiceManager.Change")).NavigationProperties().Single(n => n.Name == "ChangeContainsMilestone");

			Assert.Equal(EdmMultiplicity.Many, navigation.TargetMultiplicity());
		}

		[Fact]
		public void AMemberTypesSetNavigatesTheRelationshipsOfItsGroup()
		{
			var session = RecordSession.Admin();
			// The model is requested under the member type's lower-case key, and its entity set is
			// the plural of that key.
			var model = new EdmProvider().GetEdmModelFromSessionContext("ci__computer", session);

			// ci__computers('<id>')/CIAssociatedChange and /CINamedRel: CI#Computer has no relationship of its own, its group CI# has them
			var navigations = model.EntityContainer.FindEntitySet("ci__computers").EntityType().NavigationProperties().ToDictionary(n => n.Name, n => n.ToEntityType().Name);

			Assert.Equal("Change", navigations["CIAssociatedChange"]);
			Assert.Equal("CI", navigations["CINamedRel"]);
		}

		/// <summary>
		/// In the filter, "and" binds tighter than "or", so it reads (startswith Shared and
		/// contains read only) or startswith floor. Exactly one seeded subject satisfies it.
		/// </summary>
		[Fact]
		public void AListFilteredByStartsWithAndContainsReadsTheMatchingIncidents()
		{
			var session = RecordSession.Admin();
			var model = new EdmProvider().GetEdmModelFromSessionContext("Incident", session);
			var configuration = new HttpConfiguration();
			// ODataQueryOptions reads the request's dependency-injection container, so injection
			// must be enabled and the configuration set on the request before the options are
			// built.
			configuration.EnableDependencyInjection();
			var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/odata/businessobject/incidents?$select=Subject&$filter=startswith(Subject,'Shared') and contains(Subject,'read only') or startswith(Subject,'floor')");
			request.SetConfiguration(configuration);
			// No OData path is given, so the context rests only on the model and the element type.
			var options = new ODataQueryOptions(new ODataQueryContext(model, model.FindDeclaredType("ServiceManager.Incident"), null), request);

			// The result is a sequence of groups that the assertion flattens with SelectMany. The
			// count passed out is not checked.
			var list = new RetrieveDataHelper().GetBusinessObjectList(session, "Incident", options, out long count);

			Assert.Equal(new object[] { "Shared drive is read only" }, list.SelectMany(l => l).Select(bo => bo.FieldValues.Single(f => f.Name == "Subject").Value).ToArray());
		}

		[Fact]
		public void AListFilteredByANumberLiteralReadsTheIncidentOfThatNumber()
		{
			var session = RecordSession.Admin();
			var model = new EdmProvider().GetEdmModelFromSessionContext("Incident", session);
			var configuration = new HttpConfiguration();
			configuration.EnableDependencyInjection();
			// The filter compares against a bare integer literal, not a quoted string.
			var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/odata/businessobject/incidents?$select=IncidentNumber&$filter=IncidentNumber eq 10002");
			request.SetConfiguration(configuration);
			var options = new ODataQueryOptions(new ODataQueryContext(model, model.FindDeclaredType("ServiceManager.Incident"), null), request);

			var list = new RetrieveDataHelper().GetBusinessObjectList(session, "Incident", options, out long count);

			Assert.Equal(new object[] { 10002 }, list.SelectMany(l => l).Select(bo => bo.FieldValues.Single(f => f.Name == "IncidentNumber").Value).ToArray());
		}

		[Fact]
		public void ASelfServiceUserReadsIncidentsByTheLowerCaseEntitySet()
		{
			// User1 (SelfService) at api/odata/businessobject/incidents: the role's right is kept under Incident#
			var admin = RecordSession.Admin();
			// The session reuses the admin's session id, but for User1 with the SelfService role,
			// so rights are checked for that role.
			var session = new SessionContext(new SessionInfo(RecordSession.TenantId, admin.SessionId(), "User1", new MetaDataDefinition.SecondaryKeyInfo { Role = "SelfService" }));
			var model = new EdmProvider().GetEdmModelFromSessionContext("incident", session);
			var configuration = new HttpConfiguration();
			configuration.EnableDependencyInjection();
			var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/odata/businessobject/incidents?$select=Subject&$filter=startswith(Subject,'Shared') and contains(Subject,'read only')");
			request.SetConfiguration(configuration);
			// The entity type is found by a case-insensitive name match because the set was
			// requested as lower-case "incident".
			var options = new ODataQueryOptions(new ODataQueryContext(model, model.SchemaElements.OfType<IEdmEntityType>().Single(t => t.Name.Equals("incident", StringComparison.OrdinalIgnoreCase)), null), request);

			var list = new RetrieveDataHelper().GetBusinessObjectList(session, "incident", options, out long count);

			Assert.Equal(new object[] { "Shared drive is read only" }, list.SelectMany(l => l).Select(bo => bo.FieldValues.Single(f => f.Name == "Subject").Value).ToArray());
		}

		[Fact]
		public void TheEmployeeDumpHoldsTheSeededLogins()
		{
			var session = RecordSession.Admin();

			// CreateDump returns the dump as bytes, which are decoded as UTF-8 and searched as XML
			// text for each seeded login.
			var dump = Encoding.UTF8.GetString(new BusinessObjectDumper("Profile#Employee").CreateDump(session).ToArray());

			Assert.Contains("<LoginID>Admin</LoginID>", dump);
			Assert.Contains("<LoginID>User1</LoginID>", dump);
		}
	}
}
