/*
 * Code-behind for the LovCombo test page; its empty Page_Load adds no server-side behavior to the
 * base System.Web.UI.Page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using SaaS.WebUI.Api.Controllers;
using SaaS.WebUI.AdminUI.Controllers;

/// <summary>
/// Summary description for LovComboTest
/// </summary>
namespace SaaS.WebUI.Tests
{
    public class LovComboTest : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

    }
}
