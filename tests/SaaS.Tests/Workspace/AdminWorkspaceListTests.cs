/*
 * Checks that the admin console's workspace tree is built from the designer workspace file of the
 * web root. The test installs the farm management implementation, walks up from the test's base
 * directory to the folder that holds 001_SaaSWebUI, and fakes an HTTP context and the ASP.NET
 * application paths so that web-root paths resolve into that folder's src. Those globals are reset
 * in a finally block before any assertion runs. It then checks nodes of the tree, the Employees
 * workspace's object reference, and which workspace comes first.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using SaaS.WebUI.Layout;
using SaaS.WebUI.Management;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class AdminWorkspaceListTests
	{
		[Fact]
		public void TheAdminConsoleTreeIsBuiltFromTheDesignerWorkspaceFile()
		{
			var session = WorkspaceSession.Admin();
			// the farm's management as the application's start sets it
			ManagementInstance.SetImpl((IManagement)Activator.CreateInstance(typeof(ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			// what Workspace.asmx GetAdminRoleWorkspace reads: ~/Data/DesignerEx.Workspaces.xml of the web root
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Moves up one directory at a time; if no ancestor holds 001_SaaSWebUI, Parent ends as
			// null and the loop throws.
			while (!Directory.Exists(Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			SystemWebContext.Create("http://localhost/", "", new StringWriter());
			// These AppDomain keys carry the application's physical and virtual path, so
			// "~/Data/..." maps under 001_SaaSWebUI/src.
			AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("services/Workspace.asmx", "", new StringWriter()));
			AdminWorkspaces list;
			try
			{
				list = Workspaces.AdminWorkspaceList("DesignerEx", session);
			}
			finally
			{
				// The context and paths are process-wide, so they are cleared even when the call
				// throws, keeping them from leaking into other tests.
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			// Single throws unless exactly one Extend node and one IntegrationTools node under it
			// exist.
			var tools = list.Tree.Single(n => n.id == "Extend").children.Single(n => n.id == "IntegrationTools");
			Assert.Contains(tools.children, n => n.id == "TrustedAgentConnections" && n.leaf && n.cls == "level2");
			// the seeded tenant has no Employee# table: the active tenant's employee workspace opens Profile#Employee
			Assert.Contains(list.Tree.Single(n => n.id == "Configure").children, n => n.id == "Profile#Employee");
			Assert.Equal("Profile#Employee", list.Workspaces.Single(w => w.Name == "Employees").Configuration["objectRef"]);
			Assert.DoesNotContain(list.Workspaces, w => w.TreeId == "OnPremiseAppSetup");
			// The list keeps an order in which BusinessObjects is the first workspace.
			Assert.Equal("BusinessObjects", list.Workspaces[0].ID);
		}
	}
}
