/*
 * Handles JSON requests for IPCM pages, where the one path segment after the handler picks the
 * action. query loads an .xquery definition from the IPCM data folder, passes every query-string
 * pair to Helper.Select and writes the serialized records. userimage sends a .gif, then a .jpg,
 * then a default picture from the userpics folder.
 */
namespace SaaS.WebUI.IPCM.handlers
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Web;
   using System.Web.Hosting;
   using ExtJs;
   using SaaS.WebUI.Account;
   using SaaS.WebUI.Handlers;
   using SaaS.WebUI.MetaObject;
   using SaaS.WebUI.Services;

   using Context;

   using DataLayer;
   using SaaS.Shared.IO;
   using System.Xml.Linq;


   public class IPCMData : SaaSWebHandler, IHttpHandler
   {
      /// <summary>
      /// Both folders are resolved once, at type initialization, and serve as the base that
      /// request-supplied names are combined with.
      /// </summary>
      static readonly String TopLevelDataFolder = RestrictivePathUtility.GetFullPathForFolder(HostingEnvironment.MapPath("~/IPCM/data"));
      static readonly String TopLevelUserPicsFolder = RestrictivePathUtility.GetFullPathForFolder(HostingEnvironment.MapPath("~/IPCM/images/userpics"));

      #region IHttpHandler Members
      public void ProcessRequest(HttpContext context)
      {
         SessionAssert();
         context.Response.ContentType = "application/json";
         // "/Query/" is decoded, trimmed of slashes to "Query" and split into one element. "/a/b"
         // gives two elements and an empty verb, so no case matches and only the content type is
         // set.
         String[] mainParams = context.Server.UrlDecode(context.Request.PathInfo).Trim(new Char[] { '\\', '/' }).Split(new Char[] { '/' });
         String mainVerb = (mainParams.Length == 1) ? mainParams[ 0 ] : "";

         // ToLower makes the verb match case-insensitive.
         switch (mainVerb.ToLower())
         {
            case "query":
                  getQuery();
                  break;
            case "checkidentity":
                  checkIdentity();
                  break;
           case "userimage":
                  getUserImage();
                  break;
         }
      }


      /// <summary>
      /// Returning false means ASP.NET does not reuse a handler instance for another request.
      /// </summary>
      public Boolean IsReusable
      {
         get { return false; }
      }
      #endregion



      public void getQuery()
      {
         String queryName = Context.Request.Params["QueryId"] ?? "";
         XDocument queryDef = XDocument.Load(RestrictivePathUtility.Combine(TopLevelDataFolder, queryName + ".xquery"));
         Dictionary<String, Object> parameters = new Dictionary<String, Object>();

         // Each query-string key, QueryId included if sent there, becomes a parameter. Params also
         // reads form values, so QueryId alone may come from a post.
         foreach (String key in Context.Request.QueryString.AllKeys)
         {
            parameters.Add(key, Context.Request.QueryString[key]);
         }

         var records = Helper.Select(queryDef.Root, parameters, SessionContext);
         var serializer = new JavaScriptSerializer();
         Context.Response.Write(serializer.Serialize(records));
      }

      public void checkIdentity()
      {
         var appId = Context.Request.Params["AppId"] ?? "";
         var key = Context.Request.Params["Key"] ?? "";
         GenericResult gr = null;
         var serializer = new JavaScriptSerializer();
         Context.Response.Write(serializer.Serialize(gr));
      }


      public void getUserImage()
      {
         var id = Context.Request.Params["Id"];
         var appDataFolder = RestrictivePathUtility.Combine(TopLevelUserPicsFolder, id);
         // A .gif wins over a .jpg with the same id; the first file found is sent and the method
         // returns.
         if (File.Exists(appDataFolder+".gif")) {
            Context.Response.ContentType = "image/gif";
            Context.Response.TransmitFile(appDataFolder + ".gif");
            return;
         }
         if (File.Exists(appDataFolder + ".jpg")) {
            Context.Response.ContentType = "image/jpeg";
            Context.Response.TransmitFile(appDataFolder + ".jpg");
            return;
         }
         // When neither file exists for the id, default.jpg is sent.
         var path = RestrictivePathUtility.Combine(TopLevelUserPicsFolder, "default.jpg");
         Context.Response.ContentType = "image/jpeg";
         Context.Response.TransmitFile(path);
      }
   }
}
