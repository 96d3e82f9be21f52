/*
 * Page load selects the AdminUI page profile, sets the root path and binds header expressions.
 */
using Heat;
using Resources;
using SaaS.WebUI;
using System;

public partial class Tests : Main
{
    protected void Page_Load(object sender, EventArgs e)
    {
        this.PageProfile = SaaS.WebUI.Global.PageProfile["AdminUI"];
        this.PathToRoot = this.ResolveClientUrl("~");
        this.Page.Header.DataBind();
    }
}
