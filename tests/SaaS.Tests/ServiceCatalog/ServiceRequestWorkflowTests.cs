/*
 * Checks the workflow lookup behind requests submitted over REST, and the trigger built for a
 * catalog workflow. NewWorkflow inserts a workflow type and a version 1 definition that carries
 * the Urgency trigger, both under fresh RecIds, and returns the definition's RecId. The first test
 * creates a published request workflow, an unpublished one and a published incident one, reads the
 * list through the non-public GetSRWorkFlows by reflection, and checks which definitions it holds
 * and how the trigger evaluates. The second parses the trigger generated for a given workflow id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.RestAPI.Controllers;
using Xunit;
using BpeController = SaaS.WebUI.BPE.WorkflowController;

namespace SaaS.Tests.ServiceCatalog
{
	// the workflows that a request submitted over REST (api/rest/ServiceRequest/{key}) starts when their trigger holds
	public class ServiceRequestWorkflowTests
	{
		/// <summary>
		/// One seeded admin session serves both the inserts and the lookup.
		/// </summary>
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		/// <summary>
		/// One AND group and one condition, Urgency Equal to High, so evalTrigger can be checked
		/// with a matching value and a non-matching one.
		/// </summary>
		private const string Trigger = "<?xml version='1.0' encoding='utf-16le' ?><BPETrigger xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><id>T1</id><type>trigger</type><blockProperties>"
			+ "<property><name>logical</name><groups><group><param><value>AND</value><name>cond</name></param></group></groups></property>"
			+ "<property><name>trigger</name><groups><group><param><value>Urgency</value><name>field</name></param><param><value>Equal to</value><name>operator</name></param><param><value>High</value><name>value</name></param></group></groups></property>"
			+ "</blockProperties><exits/></BPETrigger>";

		private string NewWorkflow(string objectType, bool published)
		{
			// Fresh GUIDs keep these rows apart from seeded ones and from earlier runs; the type's
			// name includes its id so it is unique as well.
			var typeId = ODB.NewGuid();
			var definitionId = ODB.NewGuid();
			using (var conn = new Connection(_context))
			{
				var type = new Insert(BpeController.WorkflowTypeTable) { Connection = conn };
				type.SetValue("RecId", typeId);
				type.SetValue("Name", "SR test " + typeId);
				// ObjectType ties the definition to an object: ServiceReq definitions are to be
				// listed and the Incident one is not.
				type.SetValue("ObjectType", objectType);
				type.Execute();
				var definition = new Insert(BpeController.WorkflowDefinitionTable) { Connection = conn };
				definition.SetValue("RecId", definitionId);
				definition.SetValue("WorkflowTypeLink_RecID", typeId);
				definition.SetValue("DefVersion", 1);
				definition.SetValue("TriggerDetails", Trigger);
				definition.SetValue("IsActive", true);
				// The draft workflow is made with false here so the test can show that only
				// published definitions are listed.
				definition.SetValue("IsPublished", published);
				definition.SetValue("IsDeleted", false);
				definition.SetValue("LastModDateTime", DateTime.UtcNow);
				definition.Execute();
			}
			return definitionId;
		}

		[Fact]
		public void TheRequestsPublishedWorkflowsComeWithTheirTriggers()
		{
			string request = NewWorkflow("ServiceReq", true);
			string draft = NewWorkflow("ServiceReq", false);
			string incident = NewWorkflow("Incident", true);

			// The method is private and static, so it is found by reflection and invoked with a
			// null target; its first argument is the string AnyRequest and its second the session.
			var method = typeof(ServiceRequestController).GetMethod("GetSRWorkFlows", BindingFlags.NonPublic | BindingFlags.Static);
			var workflows = (List<ServiceRequestController.WorkFlowItem>)method.Invoke(null, new object[] { "AnyRequest", _context });

			var workflow = workflows.Single(w => w.RecId == request);
			Assert.DoesNotContain(workflows, w => w.RecId == draft || w.RecId == incident);
			// The trigger carried by the listed workflow must hold for Urgency High and fail for
			// Low.
			Assert.True(ServiceRequestController.evalTrigger(workflow.trigger, new Dictionary<string, object> { { "Urgency", "High" } }));
			Assert.False(ServiceRequestController.evalTrigger(workflow.trigger, new Dictionary<string, object> { { "Urgency", "Low" } }));
		}

		[Fact]
		public void TheServiceCatalogTriggerNamesTheScenariosWorkflow()
		{
			// the trigger that Workflow.asmx SaveServiceCatalogTrigger stores: its last condition is the fulfilment plan's WorkflowId
			var trigger = System.Xml.Linq.XDocument.Parse(BpeController.GetServiceCatalogTrigger("WF000000000000000000000000000001"));
			var ns = trigger.Root.Name.Namespace;
			// The group is found by a param whose value is WorkflowId; that group's param named
			// value must then hold the id passed in.
			var workflowId = trigger.Descendants(ns + "group").Single(g => g.Elements(ns + "param").Any(p => (string)p.Element(ns + "value") == "WorkflowId"));

			Assert.Equal("WF000000000000000000000000000001", (string)workflowId.Elements(ns + "param").Single(p => (string)p.Element(ns + "name") == "value").Element(ns + "value"));
		}
	}
}
