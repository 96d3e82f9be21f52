/*
 * A web endpoint that runs the custom metadata validator over business objects and returns its
 * findings as serializable messages. The validator is configured with the language pack ids
 * supported for the session. Only findings whose MessageType appears in the requested messageTypes
 * are returned, so an empty array yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.MetadataValidation;
using SaaS.WebUI.Services;
using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.services
{
   [WebService(Namespace = "SaaS.WebUI.Services")]
   [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
   [ToolboxItem(false)]
   public class MetadataCutomValidator : AdminUiWebService
   {
      [WebMethod]
      public List<MetadataValidatorMessage> BeginCheckCustomBusinessObjects(string[] messageTypes)
      {
         // Both checks run before any session data is read.
         SessionAssert();
         AdminRightsAssert();
         var sessionContext = SessionContext;
         var messages = new Validator
         {
            Cultures = LocalizationController.GetSupportedLanguagePackIds(sessionContext)
         }.RunCustomValidator(sessionContext, string.Empty)
            .Where(x => messageTypes.Contains(x.MessageType));

         return messages.Select(x => new MetadataValidatorMessage
         {
            Message = x.Message,
            MetadataTypeName = x.MetadataTypeName,
            MetadataSubTypeName = x.MetadataSubTypeName,
            TableName = x.TableName,
            TableType = x.TableType,
            MessageType = x.MessageType,
            BatchModeName = x.BatchModeName,
            Severity = x.Severity,
            TableIdValue = x.TableIdValue
         }).ToList();
      }
   }
}
