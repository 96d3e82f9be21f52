/*
 * Supplies workspace definitions as a list of WorkspaceDefinition objects.
 */
using System.Collections.Generic;

namespace HEAT.WebUI.Workspace
{
    public interface IWorkspaceProvider
    {
        List<WorkspaceDefinition> GetWorkspaceDefinitions();
    }
}
