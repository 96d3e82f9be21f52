/*
 * Chooses which self-service dashboards a session sees. Dashboards whose UserType mentions Role
 * are matched against the current role. When none match, entries marked Customer are used, and
 * failing those, entries marked System. Every test on UserType is a case-sensitive substring
 * check, so a null UserType throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SaaS.WebUI.RestAPI.Model;
using DataLayer;
using DataLayer.BusinessObjectActions;
using DataLayer.BusinessObjectActions.SaveData;
 
using SaaS.WebUI.CoreFramework.ExtensibleWorkspace.Models.Workspace;
using SaaS.WebUI.CoreFramework.SILModel;
using System.Web.Script.Serialization;
using HEAT.Form.ExtensibleWorkspace;
using DataLayer.BusinessObjectActions.GridDisplayAction;

namespace SaaS.WebUI.Dashboard.src
{
    public partial class SelfServiceDashboardController
    {
       
        public static List<SelfServiceDashboard> getSystemDashboardConfig(List<SelfServiceDashboard> selfServiceDashboardList)
        {

            return selfServiceDashboardList.FindAll(e => e.UserType.Contains("System") == true);
        }

        public static List<SelfServiceDashboard> getCustomerDashboardConfig(List<SelfServiceDashboard> selfServiceDashboardList)
        {
            // Falls back to the System entries when no Customer entry exists; the result may still
            // be empty.
            var customerDashList = selfServiceDashboardList.FindAll(e => e.UserType.Contains("Customer") == true);
            if (customerDashList.Count == 0)
            {
                customerDashList = getSystemDashboardConfig(selfServiceDashboardList);
            }
            return customerDashList;
        }

        public static List<SelfServiceDashboard> getSelfServiceDashboard(ISessionContext context, string version)
        {
            var retValue = new List<SelfServiceDashboard>();
            var dashboardsList = new List<SelfServiceDashboard>();
            var selfServiceDashboardList = new List<SelfServiceDashboard>();

            dashboardsList = getSelfServiceDashboardList(context, version);

            if (dashboardsList.Count > 0)
            {
                
                string userRole = context.CurrentRole();
                JavaScriptSerializer Jserializer = new JavaScriptSerializer();
                
                
                selfServiceDashboardList = dashboardsList.FindAll(e => e.UserType.Contains("Role") == true);
                if (selfServiceDashboardList.Count > 0)
                {
                    foreach (SelfServiceDashboard dashboardObj in selfServiceDashboardList)
                    {
                        // A role entry's UserType must be JSON mapping keys to string arrays, for
                        // example {"Role":["Analyst","Manager"]}; anything else makes Deserialize
                        // throw.
                        var obj = Jserializer.Deserialize<Dictionary<string, string[]>>(dashboardObj.UserType);
                        foreach (KeyValuePair<string, string[]> kvp in obj)
                        {
                           
                            // A dashboard is taken once any array holds the current role exactly.
                            // With role Manager the example above matches, and break stops the
                            // scan of its other keys so the dashboard is not added twice.
                            if (Array.Exists(kvp.Value, element => element == userRole))
                            {
                                retValue.Add(dashboardObj);
                                break;
                            }
                        }
                        // Outside the Widget version only the first matching role dashboard is
                        // returned; Widget collects every match.
                        if(version != "Widget"  && retValue.Count > 0)
                        {
                            break;
                        }                      
                    }
                }

                // Also reached when Role entries exist but none lists the current role.
                if (retValue.Count == 0)
                {
                    retValue = getCustomerDashboardConfig(dashboardsList);
                }


            }
           
            return retValue;
        }
    }
  

  

}
