/*
 * Shows the state of the application cache and lets a user clear the current version, remove old
 * versions or rebuild it. The action comes either from the op query value or from the three button
 * handlers, which make the same controller calls.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Maintenance
{
    public partial class cache : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var _context = ContextConverter.Convert(System.Web.HttpContext.Current);
            // The labels are filled before any op runs, so the page shows the cache state from
            // before that request's operation.
            PathLabel.Text = Global.CacheController.AppPath;
            CurrentVersion.Text = Global.CacheController.CurrentVersion;
            var versions = Global.CacheController.Versions();
            VersionsLabel.Text = string.Join(",", versions.ToArray());
            // The match is case-sensitive. An unknown op value, or none, only displays the state.
            var query = Request.QueryString["op"];
            if (query != null)
            {
                switch (query)
                {
                    case "clear":
                        Global.CacheController.Reset();
                        break;
                    case "remove":
                        Global.CacheController.ResetAll();
                        break;
                    case "rebuild":
                        Global.CacheController.RebuildCache(_context);
                        break;
                }
            }
        }
        /// <summary>
        /// Same effect as op=clear.
        /// </summary>
        protected void ClearCurrent(object sender, EventArgs e)
        {
            Global.CacheController.Reset();
        }

        protected void RemoveOldVersions(object sender, EventArgs e)
        {
            Global.CacheController.ResetAll();
        }

        protected void RebuildCache(object sender, EventArgs e)
        {
            var _context = ContextConverter.Convert(System.Web.HttpContext.Current);
            Global.CacheController.RebuildCache(_context);
        }
    }
}
