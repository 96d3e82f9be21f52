/*
 * Code-behind for the currency client test page; its Page_Load does nothing, so the page adds no
 * server-side behavior to System.Web.UI.Page and keeps no state of its own.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using ServiceManager.Localization.Infrastructure;
using ServiceManager.CentralConfig.Contract;
using SaaS.WebUI.Api.Controllers;
using SaaS.WebUI.Services;
using SaaS.WebUI.Web.WebSM.Business;
using DataLayer;
using ServiceManager.Data.DataTypes;

/// <summary>
/// Summary description for CurrencyClientTest
/// </summary>
namespace SaaS.WebUI.Tests
{
    public class CurrencyClientTest : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

    }
}
