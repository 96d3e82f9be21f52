/*
 * Reads telephony data for the current user. GetClick2TalkStatus asks the telephony service, built
 * from the application's stored configuration, for a call's state by token and turns it into a
 * CallStatus. GetUserPhones and GetCurrentUserIPCMExtension each open a connection, resolve the
 * current user's record id and profile table, and read at most one row of that table. Both return
 * an empty list or string when the user, the table or the value is absent.
 */
namespace SaaS.WebUI.IPCM
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using DataLayer;
   using MetaDataDefinition.Revisions.R1.ReadOnly;

   public partial class IPCMController
   {
      /// <summary>
      /// The column of the user's profile table that GetCurrentUserIPCMExtension reads.
      /// </summary>
      private const string IpcmExtensionField = "IPCM_OverrideDN";

      // milliseconds the call window keeps polling once the call's status is final
      private const int PollTimeAfterStatusFinal = 3000;

      public static CallStatus GetClick2TalkStatus(string token, ISessionContext context)
      {
         // An empty token is refused with ArgumentNullException, just as a null one is.
         if (String.IsNullOrEmpty(token))
         {
            throw new ArgumentNullException("token");
         }

         // the telephony server's state of the call that C2T_Request started
         SaaS.WebUI.IPCMServiceProxy.Click2Talk webService = GetClick2Talk(ServiceManagement.WebUI.Management.IpcmConfigStorage.GetConfig(context.ApplicationID()));
         string status, reason;
         int statusId;
         bool final;
         // Any nonzero result code from the service is reported as an unknown call through
         // ApplicationException.
         if (webService.GetC2TStatus(token, out status, out statusId, out reason, out final) != 0)
         {
            throw new ApplicationException("The telephony server knows no call " + token);
         }

         // CanCancel and CanClose are opposites, so a call can be cancelled until its status is
         // final and closed only after that; the numeric status id is passed as text.
         return new CallStatus { Id = token, Status = status, StatusId = statusId.ToString(), Reason = reason, CanCancel = !final, CanClose = final, PollTimeAfterStatusFinal = PollTimeAfterStatusFinal };
      }

      public static List<UserPhone> GetUserPhones(ISessionContext context)
      {
         var result = new List<UserPhone>();
         using (IConnection connection = new Connection(context))
         {
            String userRecId = ExpressionFunction.GetCurrentUserRecId(context, connection);
            string tableRef = new IdentityStore(context).CurrentUserTableRef;
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            // A missing table definition or user id gives an empty list without a query.
            if (table == null || String.IsNullOrEmpty(userRecId))
            {
               return result;
            }

            // Phone fields are the fields whose name contains "Phone" in any case and that are not
            // hidden from the UI, such as HomePhone or phoneNumber.
            List<IFieldMetaData> phoneFields = table.Fields.Values
               .Where(f => f.FieldName.IndexOf("Phone", StringComparison.OrdinalIgnoreCase) >= 0 && !f.HideFromUI)
               .ToList();
            if (phoneFields.Count == 0)
            {
               return result;
            }

            // Top = 1 limits the read to one user row, so the result holds at most one entry per
            // phone field.
            ObjectQuery query = new ObjectQuery(context) { Connection = connection, Top = 1 };
            ObjectTable userTable = query.AddTable(tableRef);
            query.AddFields(userTable.TableKey, phoneFields.Select(f => f.FieldName));
            query.AddWhere(r => r.of[userTable, "RecId"] == userRecId);
            foreach (Record rec in query)
            {
               foreach (IFieldMetaData field in phoneFields)
               {
                  // A null column becomes an empty string, and each entry records the table the
                  // field came from.
                  result.Add(new UserPhone
                  {
                     FieldName = field.FieldName,
                     DisplayName = field.DisplayName,
                     FieldValue = rec.of[userTable, field.FieldName].IsNull() ? String.Empty : rec.of[userTable, field.FieldName].FetchString(),
                     RefTable = tableRef
                  });
               }
            }
         }

         return result;
      }

      public static string GetCurrentUserIPCMExtension(ISessionContext context)
      {
         using (IConnection connection = new Connection(context))
         {
            String userRecId = ExpressionFunction.GetCurrentUserRecId(context, connection);
            string tableRef = new IdentityStore(context).CurrentUserTableRef;
            // Without a user id, the empty string is returned before any query.
            if (String.IsNullOrEmpty(userRecId))
            {
               return String.Empty;
            }

            ObjectQuery query = new ObjectQuery(context) { Connection = connection, Top = 1 };
            ObjectTable userTable = query.AddTable(tableRef);
            query.AddField(userTable.TableKey, IpcmExtensionField);
            query.AddWhere(r => r.of[userTable, "RecId"] == userRecId);
            foreach (Record rec in query)
            {
               // The first row decides; a null extension, or no row at all, gives an empty string.
               return rec.of[userTable, IpcmExtensionField].IsNull() ? String.Empty : rec.of[userTable, IpcmExtensionField].FetchString();
            }

            return String.Empty;
         }
      }
   }
}
