/*
 * Exercises object matching over the seeded tenant: the universal search's sources, text searches
 * across them with paging and per-source field conditions, saving and deleting named definitions,
 * and the provider given an unknown name. It also covers JSON binding by the overloaded web method
 * handler and a site document search source. Tests that insert Incident rows tag them with a
 * random word and delete them by RecId in a finally block. The nested Matchings, JsonPost and
 * FixedSession types serve these tests as a two-overload web service, a POST request with a
 * preloaded JSON body and a session service that always reports a session.
 */
using System.Collections.Generic;
using System.Linq;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.Search
{
	/// <summary>Object matching definitions (Frs_def_object_matching) and their searches over the seeded tenant's records.</summary>
	public class ObjectMatchingTests
	{
		private static readonly SearchSession Admin = new SearchSession("Admin", "Admin");

		[Fact]
		public void UniversalSearchFindsIncidentsAndKnowledgeByTheirWords()
		{
			var session = Admin;
			var universal = ObjectMatchingController.GetUniversalSearch(session, true);
			// The universal search has exactly these two sources, in this order: incidents first,
			// then knowledge documents.
			Assert.Equal(new[] { "Incident#", "FRS_Knowledge#" }, universal.SearchSources.Select(s => s.SourceConfig.TableRef));

			// The text condition names no ObjectId, so it applies to every source; items are asked
			// for from row 0, up to 10 of them.
			var found = ObjectMatchingController.SearchObjects(universal.SearchSources,
				new List<SearchCondition> { new SearchCondition { ConditionType = SearchConditionType.MatchedText, FieldValue = "vpn" } }, 0, 10, session);
			Assert.Contains(found.items, i => i.objectType == "FRS_Knowledge#" && i.title == "How to connect to the VPN");
			// Each item must hold the word in its title or its preview, compared in lower case.
			Assert.All(found.items, i => Assert.Contains("vpn", (i.title + " " + i.preview).ToLowerInvariant()));
			// totalCount is the sum of the per-source counts, not the number of items on the page.
			Assert.Equal(found.countsBySource.Values.Sum(), found.totalCount);
		}

		[Fact]
		public void FieldConditionNarrowsOnlyTheSourceOfItsObject()
		{
			// The text condition covers both sources, while the field condition names Incident# as
			// its ObjectId, so only incidents must also have a Subject containing Printer on
			// floor.
			var found = ObjectMatchingController.SearchObjects(ObjectMatchingController.GetUniversalSearch(Admin, true).SearchSources, new List<SearchCondition>
			{
				new SearchCondition { ConditionType = SearchConditionType.MatchedText, FieldValue = "print" },
				new SearchCondition { ObjectId = "Incident#", FieldName = "Subject", Condition = "->", FieldValue = "Printer on floor", JoinRule = "and" }
			}, 0, 100, Admin);
			Assert.Contains(found.items, i => i.objectType == "FRS_Knowledge#" && i.title == "Clearing a stalled print queue");
			Assert.Contains(found.items, i => i.objectType == "Incident#" && i.title == "Printer on floor 2 does not print");
			// Every incident item meets the Subject condition, while the knowledge article above,
			// whose title doesn't start that way, is still answered.
			Assert.All(found.items.Where(i => i.objectType == "Incident#"), i => Assert.StartsWith("Printer on floor", i.title));
		}

		[Fact]
		public void QuickSearchPagesAnswerEachRecordOnceInTheOrderOfOneLargePage()
		{
			// the word in the title scores more than in the preview only: a page cut from each source's first rows by title
			// alone answered another order on each page
			var session = Admin;
			// The random word after Q1 appears only in the three rows inserted here, so the search
			// answers exactly them whatever else the tenant holds.
			var word = "Q1" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			// Each row is a Subject and a Symptom: the first holds the word only in its symptom,
			// the second only in its subject, the third in both.
			var rows = new[] { new[] { "Alarm panel beeps", word + " in the lobby" }, new[] { "Badge " + word + " fails", "door" }, new[] { "Camera " + word + " offline", word + " in the car park" } };
			// RecIds are made ahead of the inserts so the finally block can delete exactly these
			// rows.
			var ids = rows.Select(x => global::DataLayer.ODB.NewGuid()).ToList();
			using (var c = new global::DataLayer.Connection(session))
				for (int i = 0; i < rows.Length; i++)
					using (var insert = new global::DataLayer.Insert("Incident") { Connection = c })
					{
						insert.SetValue("RecId", ids[i]);
						insert.SetValue("Subject", rows[i][0]);
						insert.SetValue("Symptom", rows[i][1]);
						insert.Execute();
					}
			try
			{
				var sources = ObjectMatchingController.GetUniversalSearch(session, true).SearchSources;
				var text = new List<SearchCondition> { new SearchCondition { ConditionType = SearchConditionType.MatchedText, FieldValue = word } };
				var all = ObjectMatchingController.SearchObjects(sources, text, 0, 20, session);
				// The order follows the score: the camera row has the word in title and preview,
				// the badge row only in its title, and the alarm row only in its preview.
				Assert.Equal(new[] { "Camera " + word + " offline", "Badge " + word + " fails", "Alarm panel beeps" }, all.items.Select(i => i.title));
				// Three pages of one item each, starting at rows 0, 1 and 2.
				var pages = Enumerable.Range(0, 3).Select(row => ObjectMatchingController.SearchObjects(sources, text, row, 1, session)).ToList();
				// Joined together, the one-item pages give the same RecIds in the same order as
				// the single page of 20, so no record repeats or goes missing between pages.
				Assert.Equal(all.items.Select(i => i.recId), pages.SelectMany(p => p.items).Select(i => i.recId));
				// Each one-item page still reports the full count of 3.
				Assert.All(pages, p => Assert.Equal(3, p.totalCount));
			}
			finally
			{
				// The rows are deleted even when an assertion fails, so later runs and other tests
				// don't meet them.
				using (var c = new global::DataLayer.Connection(session))
				using (var delete = new global::DataLayer.Delete("Incident") { Connection = c })
				{
					delete.AddWhere(r => global::DataLayer.SQLFunctions.In(r.tf["RecId"], ids));
					delete.Execute();
				}
			}
		}

		[Fact]
		public void ObjectMatchingIsSavedOnceByName()
		{
			var session = Admin;
			var matching = new ObjectMatching
			{
				Name = "Similar incidents",
				TableRef = "Incident#",
				MatchesPerSearchArea = 5,
				SearchSources = new List<SearchSource> { new SearchSource { SourceName = "Incident", SourceConfig = new SourceConfig { TableRef = "Incident#", TitleField = "Subject" } } }
			};
			// Deleting first removes a definition of this name left by an earlier failed run, so
			// the first insert below starts from a free name.
			ObjectMatchingController.DeleteObjectMatching(matching.Name, session, null);
			Assert.True(ObjectMatchingController.InsertObjectMatching(matching, session, null).Success);
			// A second insert under the same name is refused, and the definition read back by name
			// still has Subject as its title field.
			Assert.False(ObjectMatchingController.InsertObjectMatching(matching, session, null).Success);
			Assert.Equal("Subject", ObjectMatchingController.GetObjectMatchingByName(matching.Name, session, null, null).SearchSources.Single().SourceConfig.TitleField);

			ObjectMatchingController.DeleteObjectMatching(matching.Name, session, null);
			// Once the definition is deleted, its name counts as unique again.
			Assert.True(ObjectMatchingController.IsNameUnique(matching.Name, session));
		}

		[Fact]
		public void SearchingAnObjectMatchingThatDoesNotExistFindsNothing()
		{
			// The provider takes its session from the session service, here a fixed one holding
			// the admin session.
			var provider = new SaaS.WebUI.ObjectMatchingProvider(new FixedSession { SessionContext = Admin });

			// An unknown matching name yields an empty result rather than an exception.
			Assert.Empty(provider.SearchAllObjectMatching("No such matching", "vpn", new List<HEAT.ObjectMatching.ObjectMatchingSourceParam>(), null, null));
		}

		/// <summary>
		/// Minimal session service: the session is whatever is assigned to it, and HasSession is
		/// always true.
		/// </summary>
		private class FixedSession : HEAT.WebUI.ISimpleSessionService
		{
			public global::DataLayer.ISessionContext SessionContext { get; set; }
			public bool HasSession => true;
		}
	

		[Fact]
		public void OverloadedServiceReadsAListInsideAnObjectParameter()
		{
			// AdminAPI InsertObjectMathcing posts an object matching with its search sources to the overloaded-method handler
			var json = "{\"objectMatching\":{\"Name\":\"Badges\",\"SearchSources\":[{\"SourceName\":\"Incident\",\"SourceConfig\":{\"TableRef\":\"Incident#\"}}]}}";
			// Only methods marked WebMethod are handed to the handler, here both Insert overloads.
			var methods = typeof(Matchings).GetMethods().Where(m => m.IsDefined(typeof(System.Web.Services.WebMethodAttribute), false)).ToList();
			// The handler type is a non-public nested type of the factory, so it is found through
			// reflection and built with the service type, its web methods and the method name
			// Insert.
			var handlerType = typeof(SaaS.WebUI.OverloadedWebMethodHandlerFactory).GetNestedType("OverloadedWebMethodHandler", System.Reflection.BindingFlags.NonPublic);
			var handler = (System.Web.IHttpHandler)System.Activator.CreateInstance(handlerType, typeof(Matchings), methods, "Insert");
			var output = new System.IO.StringWriter();
			// The HttpContext wraps the JsonPost request, whose response text is written to
			// output.
			var context = new System.Web.HttpContext(new JsonPost(json, output));
			handler.ProcessRequest(context);
			// Flushing pushes the buffered response into output before it is read.
			context.Response.Flush();
			// The object under objectMatching, with its list of search sources, binds to the
			// ObjectMatching overload; the answer comes as the d member, Badges followed by the
			// single source's table ref.
			Assert.Contains("\"d\":\"Badges: Incident#\"", output.ToString());
		}

		[Fact]
		public void SharePointSourceAnswersTheSiteDocumentsHoldingEveryQueryWord()
		{
			// the SharePoint site behind an object matching's SharePoint source: its search.asmx is the stand-in stubs/SharePoint
			SharePointStandIn.SharePointSearchModule.Start();
			// Each run uses a new site path, so documents posted by earlier runs are not found.
			var site = "http://127.0.0.1:8194/sites/om-" + System.Guid.NewGuid().ToString("N");
			using (var web = new System.Net.WebClient())
			{
				// Of the two documents, the first holds both vpn and client in its title and text,
				// and the second holds only vpn.
				web.UploadString(site + "/_standin/documents", "{\"title\":\"VPN setup\",\"url\":\"" + site + "/vpn.docx\",\"text\":\"Install the client\"}");
				web.UploadString(site + "/_standin/documents", "{\"title\":\"Printer driver\",\"url\":\"" + site + "/printer.docx\",\"text\":\"The VPN is not needed\"}");
			}
			using (var search = new SaaS.WebUI.Services.SharePointSearch())
			{
				Assert.True(search.IsServiceAvailable(site, null));
				// The query vpn client needs every word, so only the first document answers.
				var found = search.Query(site, null, "vpn client", new SaaS.WebUI.Services.SharePointSearch.SearchQueryParameters());
				Assert.Equal("SUCCESS", found.Status);
				// Apart from RANK, the document's properties are its title and its URL, in this
				// order.
				Assert.Equal(new[] { "VPN setup", site + "/vpn.docx" }, found.Documents.Single().Properties.Where(p => p.Name != "RANK").Select(p => p.Value));
				// A query no document holds answers the no-results status rather than throwing,
				// here with null query parameters.
				Assert.Equal("ERROR_NO_RESULTS_FOUND", search.Query(site, null, "scanner", null).Status);
				// A site on a port where the module wasn't started makes the availability check
				// throw a WebException rather than return false.
				Assert.Throws<System.Net.WebException>(() => search.IsServiceAvailable("http://127.0.0.1:8199/sites/kb", null));
			}
		}

		/// <summary>
		/// Two Insert overloads, the second under its own message name, so the posted parameter
		/// name decides which of them runs.
		/// </summary>
		public class Matchings
		{
			[System.Web.Services.WebMethod]
			public string Insert(ObjectMatching objectMatching) => objectMatching.Name + ": " + objectMatching.SearchSources.Single().SourceConfig.TableRef;

			[System.Web.Services.WebMethod(MessageName = "InsertByName")]
			public string Insert(string name) => name;
		}

		/// <summary>
		/// A POST request whose whole JSON body is preloaded, so the runtime reads it from memory.
		/// </summary>
		private class JsonPost : System.Web.Hosting.SimpleWorkerRequest
		{
			private readonly byte[] _body;

			public JsonPost(string json, System.IO.TextWriter output) : base("/", System.IO.Path.GetTempPath(), "Service.asmx", "", output)
			{
				// The body is kept as UTF-8 bytes, and its byte count is what the Content-Length
				// header reports.
				_body = System.Text.Encoding.UTF8.GetBytes(json);
			}

			public override string GetHttpVerbName() => "POST";

			public override byte[] GetPreloadedEntityBody() => _body;

			public override bool IsEntireEntityBodyIsPreloaded() => true;

			/// <summary>
			/// Only Content-Length and Content-Type are answered; every other known header is null.
			/// </summary>
			public override string GetKnownRequestHeader(int index) => index == HeaderContentLength ? _body.Length.ToString() : index == HeaderContentType ? "application/json" : null;
		}
	}
}
