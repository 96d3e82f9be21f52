/*
 * Exposes the IPCM controller to browser script as an ASMX service. Every web method calls
 * SessionAssert(500) first and then runs the controller call under the caller's SessionContext.
 * This covers settings reads, the click-to-talk request, status and cancel, the user's phones and
 * the user's extension.
 */
namespace SaaS.WebUI.IPCM.services
{
   using System;
   using System.Collections.Generic;
   using System.Web;
   using System.Web.Services;
   using AppServer.CacheNotifications;
   using SaaS.WebUI.IPCMServiceProxy;
   using SaaS.WebUI.Services;

   using Context;

   using DataLayer;
   using Microsoft.AspNetCore.Http;

   /// <summary>
   /// Summary description for IPCMIntegration
   /// </summary>
   [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
   [System.ComponentModel.ToolboxItem(false)]
   [System.Web.Script.Services.ScriptService]
   public class IPCMIntegration : AppWebService
   {
      public IPCMIntegration()
      {

      }

      /// <summary>
      /// Passes the ASP.NET Core HttpContext to the base service.
      /// </summary>
      public IPCMIntegration(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
      {
      }

      [WebMethod]
      public IPCMConfiguration GetIPCMConfigurationWithoutPassword()
      {
         SessionAssert(500);
         return IPCM.IPCMController.GetIPCMConfigurationWithoutPassword(SessionContext);
      }

      /// <summary>
      /// Unlike the method above, this returns Password and ResetPwdPassword as they are stored.
      /// </summary>
      [WebMethod]
      public IPCMConfiguration GetIPCMConfiguration()
      {
         SessionAssert(500);
         return IPCM.IPCMController.GetIPCMConfiguration(SessionContext);
      }

      /// <summary>
      /// Returns the token from dispatchCall; C2T_Status and C2T_Cancel take that token.
      /// </summary>
      [WebMethod]
      public string C2T_Request(string number, string objectType, string objectId)
      {
         SessionAssert(500);
         return IPCM.IPCMController.dispatchCall(number, objectType, objectId, SessionContext);
      }

      [WebMethod]
      public CallStatus C2T_Status(string token)
      {
         SessionAssert(500);
         return IPCM.IPCMController.GetClick2TalkStatus(token, SessionContext);
      }

      [WebMethod]
      public Boolean C2T_Cancel(string token)
      {
         SessionAssert(500);
         // Builds a new proxy from the tenant config on every call. A CancelApplication return of
         // 0 is reported as true, and any other code as false.
         Click2Talk clickToTalk = IPCM.IPCMController.GetClick2Talk(ServiceManagement.WebUI.Management.IpcmConfigStorage.GetConfig(SessionContext.ApplicationID()));
         return clickToTalk.CancelApplication(token) == 0;
      }


      [WebMethod]
      public List<UserPhone> C2T_GetUserPhones()
      {
         SessionAssert(500);
         var userPhones = IPCM.IPCMController.GetUserPhones(SessionContext);
         var result = new List<UserPhone>();
         // Entries whose FieldValue is null or empty are dropped, so the client only sees fields
         // that hold a value.
         foreach (var item in userPhones)
         {
            if (!String.IsNullOrEmpty(item.FieldValue))
            {
               result.Add(item);
            }
         }
         return result;
      }


      [WebMethod]
      public string GetCurrentUserIPCMExtension()
      {
         SessionAssert(500);
         return IPCMController.GetCurrentUserIPCMExtension(SessionContext);
      }

      [WebMethod]
      public SaveResponseErrors SetCurrentUserIPCMExtension(string ipcmextn)
      {
         SessionAssert(500);
         return IPCMController.SetCurrentUserIPCMExtension(ipcmextn, SessionContext);
      }
   }
}
