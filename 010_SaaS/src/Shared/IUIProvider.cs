/*
 * Supplies the list of UI switch definitions that an implementer offers.
 */
using System.Collections.Generic;
using HEAT.WebUI.UISwitch;

namespace SaaS.Shared
{
    public interface IUIProvider
    {
        List<UISwitchDefinition> GetUISwitchDefinitions();
    }
}
