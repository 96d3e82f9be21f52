/*
 * Script-callable web service that builds a sorted list of image names. It first reads image files
 * from the shared uploaded common folder, prefixing each with "../common/", then adds tenant
 * images either from the Frs_def_images table or from the tenant's attachment Images folder,
 * chosen by the ImageManagerUseDB setting. Each result pairs the stored value with a display name
 * that has the common prefix removed. Helpers check name collisions against both folders and hand
 * out one lock object per application ID.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.Services
{
  [WebService(Namespace = "http://tempuri.org/")]
  [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
  [ToolboxItem(false)]
  [ScriptService]
  public class ImageManager : WebService
  {
    // Based on the application's ID
    private static readonly ConcurrentDictionary<string, object> tenantFileOperationsSyncObject = new ConcurrentDictionary<string, object>();
    /// <summary>
    /// Defaults to the database source; the static constructor overrides it only when the setting
    /// parses as a boolean, so a missing or malformed value keeps true.
    /// </summary>
    private static bool imageManagerUseDB = true;
    static Microsoft.AspNetCore.Http.HttpContext httpContextCore;

    static ImageManager()
    {
      bool ok;
      if (bool.TryParse(WebConfigurationManager.AppSettings["ImageManagerUseDB"], out ok))
      {
        imageManagerUseDB = ok;
      }

      httpContextCore = ContextConverter.Convert(HttpContext.Current);
    }

    [WebMethod(Description = "Get all images names")]
    public IEnumerable ListImages()
    {
      // This per-request conversion supplies the session context used below.
      var httpContextCore = ContextConverter.Convert(HttpContext.Current);
      var images = new List<string>();
      ListImages(HttpContext.Current.Server.MapPath("~/images/uploaded/common"), images);
      for (var i = 0; i < images.Count; ++i)
        images[i] = "../common/" + images[i];
      if (imageManagerUseDB)
      {
        using (Connection conn = new Connection(new SessionContext(httpContextCore)))
        {
          var query = new Query {
            Connection = conn
          };
          query.AddTables(nameof(Frs_def_images));
          query.AddFields(nameof(Frs_def_images.Name));

          foreach (Record record in query)
          {
            // Database names are added as stored, while file-system names are URL-encoded by the
            // helper.
            images.Add(record.tf[nameof(Frs_def_images.Name)].FetchString());
          }
        }
      }
      else
      {
        var tempPath = Path.Combine(
          ManagementInstance.GetConfiguration(new SessionContext(httpContextCore).ApplicationID())
            .AttachmentPath, "Images");
        ListImages(tempPath, images);
      }

      // Example: "../common/logo.png" gets display "logo.png"; "banner.png" keeps its name for
      // both value and display.
      return images.OrderBy(name => name).Select(name => new { V=name, D=GetDisplayName(name)});
    }

    string GetDisplayName(string name)
    {
      if (!name.StartsWith("../common/", StringComparison.Ordinal))
        return name;

      return name.Substring("../common/".Length);
    }

    static void ListImages(string directory, List<string> images)
    {
      // A missing directory adds nothing instead of throwing. Names are URL-encoded, so "my
      // logo.png" becomes "my+logo.png".
      if (Directory.Exists(directory))
      {
        var dirInf = new DirectoryInfo(directory);
        foreach (var file in dirInf.GetFiles("*.jpg"))
          images.Add(HttpUtility.UrlEncode(file.Name));
        foreach (var file in dirInf.GetFiles("*.jpeg"))
          images.Add(HttpUtility.UrlEncode(file.Name));
        foreach (var file in dirInf.GetFiles("*.gif"))
          images.Add(HttpUtility.UrlEncode(file.Name));
        foreach (var file in dirInf.GetFiles("*.png"))
          images.Add(HttpUtility.UrlEncode(file.Name));
        foreach (var file in dirInf.GetFiles("*.tiff"))
          images.Add(HttpUtility.UrlEncode(file.Name));
      }
    }
    bool IsImageNameUnique(string name, SessionContext sessionContext)
    {
      // A name matching a shared system image, or an existing file in the tenant Images folder,
      // counts as taken; only the file system is checked.
      if (IsSystemImage(name))
        return false;
      string fileString = Path.Combine(Path.Combine(ManagementInstance.GetConfiguration(sessionContext.ApplicationID()).AttachmentPath, "Images"), name);
      if (File.Exists(fileString))
        return false;
      return true;
    }

    bool IsSystemImage(string name)
    {
      var fileString = Path.Combine(HttpContext.Current.Server.MapPath("~/images/uploaded/common"), name);
      if (File.Exists(fileString))
        return true;
      return false;
    }

    public static object TenantFileOperationsSyncObject(SessionContext sessionContext)
    {
      // GetOrAdd returns the same instance for every call with a given application ID, so one
      // object is shared by all requests of that tenant.
      return tenantFileOperationsSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new object());
    }

  }
}
