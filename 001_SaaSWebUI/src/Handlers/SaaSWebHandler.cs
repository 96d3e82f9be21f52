/*
 * Base class for handlers that read per-request values kept in HttpContext.Current.Items, such as
 * session token, role, user, application id and session context. The assertion methods chain from
 * AppAssert through AuthAssert to SessionAssert, and each failed check throws a ServiceException
 * carrying an HTTP status. ApplyRecIdMigration rewrites a patch document in place, guarded by a
 * global constant read through the session context.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using DataLayer;
using System.Xml.Linq;
using System.Linq;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Handlers
{
   public class SaaSWebHandler
   {
      public HttpContext Context => HttpContext.Current;
      public bool IsAvailable => true;
      public bool IsAuthorized => Context.Items[ContextConst.SessionToken] != null;
      public bool IsConnected => this.IsAvailable;

      /// <summary>
      /// The flag is on only when the item is present and true; a non-bool value makes the cast
      /// throw.
      /// </summary>
      public bool AppAware => Context.Items[ContextConst.AppAware] != null && (bool)Context.Items[ContextConst.AppAware];
      public bool AppRoleApplied => Context.Items[ContextConst.SessionRole] != null && ((string)Context.Items[ContextConst.SessionRole]).Length > 0;
      /// <summary>
      /// A missing role or user reads as an empty string instead of null.
      /// </summary>
      public string AppRole
      {
         get
         {
            if (Context.Items[ContextConst.SessionRole] == null)
               return "";

            return (string)Context.Items[ContextConst.SessionRole];
         }
      }
      public string AppUser
      {
         get
         {
            if (Context.Items[ContextConst.SessionUser] == null)
               return "";

            return (string)Context.Items[ContextConst.SessionUser];
         }
      }
      public string ApplicationId => (string)Context.Items[ContextConst.ApplicationId];
      public string AppPath
      {
         get
         {
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            string applicationPath = (string)Context.Items[ContextConst.ApplicationPath];
            // A stored application path wins; otherwise the path resolved for "~/" is returned.
            return applicationPath ?? UrlResolver.ResolveUrl(httpContext.Request, "~/");
         }
      }
      public List<System.Web.HttpCookie> SendCookies => (List<System.Web.HttpCookie>)Context.Items["_SEND_COOKIES_"];
      public ISessionContextEx SessionContext => (ISessionContextEx)Context.Items[ContextConst.SessionContext];
      public bool AppAttached => Context.Items[ContextConst.AppAvailable] != null;

      protected void AppAssert()
      {
         if (this.IsAvailable)
         {
            return;
         }

         SendError(503, S._S("Application is not available, try to connect later !"));
      }

      protected void AuthAssert()
      {
         this.AppAssert();

         if (this.IsAuthorized)
         {
            return;
         }

         SendError(403, S._S("You are not authorized !"));
      }

      /// <summary>
      /// Checks in order for availability (503), a session token (403) and a non-empty role (412);
      /// the first failure throws, so the later checks never run.
      /// </summary>
      protected void SessionAssert()
      {
         this.AuthAssert();

         if (this.AppRoleApplied)
         {
            return;
         }

         SendError(412, S._S("Role is not assigned to Your session !"));
      }

      protected static void SendError(int Status, string Message)
      {
         throw new ServiceException(Status, Message);
      }

      private static bool IsGlobalConstantEnabled(string name, DataLayer.ISessionContext context)
      {
         return GlobalConstantController.getAllGlobalConstants(context).AsBool(name);
      }

      protected void ApplyRecIdMigration(XDocument patchXml)
      {
         if (patchXml == null || patchXml.Root == null)
         {
            return;
         }

         // Compatibility mode allows to migrate non-Guid RecIds if Guids are used business logic.
         if (!IsGlobalConstantEnabled("MigratePackageRecIds", SessionContext))
         {
            return;
         }

         // Selects every Field that has a Length element and a DataType of Text or FixedText.
         IEnumerable<XElement> textFields = patchXml.Root.Descendants("Field").Where(f =>
          f.Elements("Length").Any() &&
          f.Elements("DataType").Any(d => d.Value == "Text" || d.Value == "FixedText"));

         foreach (var element in textFields)
         {
            XElement lengthElement = element.Elements("Length").First();

            int packageIdLength;
            // Lengths from 32 to 41 inclusive are widened to 42 and the type is set to Text; e.g.
            // a FixedText field of length 36 becomes Text of 42, while 31 or 50 stay as they are.
            // Unparsable lengths are skipped.
            if (int.TryParse(lengthElement.Value, out packageIdLength) && packageIdLength >= 32 && packageIdLength < 42)
            {
               lengthElement.Value = "42";

               XElement typeElement = element.Elements("DataType").First();
               if (typeElement.Value != "Text")
               {
                  typeElement.Value = "Text";
               }
            }
         }
      }
   }
}
