/*
 * Code-behind for a thumbnail generator test page with an empty Page_Load; form1 is its
 * server-side form control.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

/// <summary>
/// Summary description for TestPage
/// </summary>
namespace SaaS.WebUI.ThumbnailGenerator
{
    public class TestPage : System.Web.UI.Page
    {
        protected HtmlForm form1;



        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
