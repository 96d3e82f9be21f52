/*
 * Holds the data shapes for the IPCM integration and the static controller that places
 * click-to-talk calls and reads and writes the tenant's integration settings. dispatchCall loads
 * the tenant config by application ID and builds a Click2Talk proxy through GetClick2Talk. It then
 * picks the in-hours or after-hours app from an optional hours-of-operation schedule and returns
 * the request token. GetIPCMConfiguration maps the first row of the integration table into an
 * IPCMConfiguration, and GetIPCMConfigurationWithoutPassword blanks its two password fields.
 * SaveIPCMConfiguration writes the fields back, with optional change logging, and
 * SetCurrentUserIPCMExtension stores an override extension on the current user's record in one
 * transaction.
 */
namespace SaaS.WebUI.IPCM
{
   using System;
   using System.Linq;
   using System.Collections.Generic;
   using System.Data;
   using System.Net;
   using SaaS.WebUI.Action;
   using ServiceManagement.WebUI.Management;
   using SaaS.Shared.Net;
   using DataLayer;
   using SaaS.Shared.IO;

   /// <summary>
   /// Serializable triple of a field name, its display label and its value; RefTable is marked
   /// NonSerialized, so runtime (binary) serialization leaves it out.
   /// </summary>
   [Serializable]
   public class UserPhone
   {
      public String FieldName;
      public String DisplayName;
      public String FieldValue;
      [NonSerialized]
      public String RefTable;
      public UserPhone()
      {
      }
   }

   /// <summary>
   /// Serializable status snapshot for a click-to-talk call, returned to clients by the C2T_Status
   /// web method.
   /// </summary>
   [Serializable]
   public class CallStatus
   {
      public String Id;
      public String Status;
      public String StatusId;
      public String Reason;
      public bool CanCancel;
      public bool CanClose;
      public Int32 PollTimeAfterStatusFinal;
      public CallStatus()
      {
      }
   }

    /// <summary>
    /// Settings bag filled by GetIPCMConfiguration and written back by SaveIPCMConfiguration;
    /// unlike the two classes above it carries no Serializable attribute.
    /// </summary>
    public class IPCMConfiguration
    {
        public String AdministratorId;
        public String AdministratorName;
        public String AdministratorLocation;
        public String AdministratorEmail;
        public String AdministratorPhone;
        /// <summary>
        /// Stored in the ConnectToCustomerPBX column; a null column reads as false.
        /// </summary>
        public Boolean SIPConnect2IP; //SIP連線是否透過IP (A)
        /// <summary>
        /// IPv4 and Port map to the CustomerPBXHost and CustomerPBXPort columns; a null port reads
        /// as 0.
        /// </summary>
        public String IPv4;
        public Int32 Port;
        /// <summary>
        /// Stored in the TrunkName column.
        /// </summary>
        public String Identity;
        /// <summary>
        /// Username and Password map to TrunkUserName and TrunkPassword;
        /// GetIPCMConfigurationWithoutPassword blanks Password.
        /// </summary>
        public String Username;
        public String Password;
        public String S2EC_IPv4;
        /// <summary>
        /// Stored in the S2ECMediaPort column; a null column reads as 61000.
        /// </summary>
        public Int32 S2EC_Msg_Port;   //S2EC連線主控台使用之network port (M)
        /// <summary>
        /// Stored in S2ECResetPasswordPort; a null column reads as 62000.
        /// </summary>
        public Int32 S2EC_ResetPwd_Port; //S2EC Proxy密碼重置設定之network port (R)
        /// <summary>
        /// The three Rec_ fields map to S2ECVoiceRecordingHost, S2ECVoiceRecordingUNCPath and
        /// S2ECVoiceRecordingHTTPPath, in that order.
        /// </summary>
        public String Rec_InternalHost;
        public String Rec_UNCPath;
        public String Rec_BasePath;
        public String ResetPwdUserName;   //S2EC Proxy使用者重置密碼的使用者名稱
        public String ResetPwdPassword;   //S2EC Proxy使用者重置密碼的使用者密碼
        public String SoftSwitchHost;     //Option A 設定-ltms_parameter.ini (Part A)
        public Int32 SoftSwitchPort;      //Option A 設定-ltms_parameter.ini (Part A)
        public String ServerHost;         //Option B 設定-ltms_parameter.ini (Part B)
        public Int32 ServerPort;          //Option B 設定-ltms_parameter.ini (Part B)

        //IPCM URL
        public String IPCMWebPortalURL;     // Quamenia CM URL
        public String IPCMWebStatisticsURL; // Quamenia CM URL
        public String IPCMS2ECInstallerURL; // Quamenia CM URL
        public String IPCMClientInstallerURL; // Quamenia CM URL
    }

   public partial class IPCMController
   {
      /// <summary>
      /// Starts a click-to-talk request for the number and target object and returns the token from
      /// the service, or an empty string when it gives none. If the tenant config has no Url,
      /// GetClick2Talk throws ArgumentNullException before any call is made.
      /// </summary>
      public static String dispatchCall(string number, string objectType, string objectId, ISessionContext context)
      {
         CentralConfig.Contract.TenantIPCMConfig ipcmConfig = IpcmConfigStorage.GetConfig(context.ApplicationID());

         SaaS.WebUI.IPCMServiceProxy.Click2Talk webService = GetClick2Talk(ipcmConfig);

         String token = "";
         // The current user's business object ID is passed to the service as the caller.
         String userId = DataLayer.Security.Authorization.GetCurrentUserBusinessObjectID(context);
         // Calling logic. Return token and msg if success
         String app = ipcmConfig.Click2TalkApp;

         // strip beginning and ending #'s from objectType 
         if (!String.IsNullOrEmpty(objectType))
         {
             // Trim removes only the leading and trailing #'s, and Replace then turns the inner
             // ones into dots: "#Incident#Task#" becomes "Incident#Task" and then "Incident.Task".
             objectType = objectType.Trim(new char[] { '#' }).Replace('#', '.');
         }

         // Without an HOP name the default Click2TalkApp is used at any hour; if the named
         // definition is not found, app also stays as Click2TalkApp.
         if (!String.IsNullOrEmpty(ipcmConfig.HOP))
         {
             // check column HourOfOperation - if it has value then use HOP to verify
             // hour of operation
             HOPdefinition hopDef = null;
             // The connection is opened only to read the schedule definition and is disposed
             // before the web call.
             using (Connection connection = new Connection(context))
             {
                 hopDef = HOPdatabase.GetDef(ipcmConfig.HOP, connection);
             }

             // The schedule is checked against the current UTC time: inside it the in-hours app is
             // chosen, outside it Click2TalkAppAfterHours.
             if (hopDef != null)
                 app = HoursOfOperation.ScheduleContains(hopDef, DateTime.Now.ToUniversalTime()) ? ipcmConfig.Click2TalkApp : ipcmConfig.Click2TalkAppAfterHours;
         }             

         // token is an out argument; if the service leaves it null, the ?? below turns it into an
         // empty string.
         webService.InitC2TRequest(app, userId, number, objectType, objectId, out token);

         return token ?? "";
      }

      /// <summary>
      /// Builds a fresh proxy from the tenant config, turning a null login ID or password into an
      /// empty string. The whole Url is lowercased before "?wsdl" is removed, so
      /// "Svc/C2T.asmx?WSDL" becomes "svc/c2t.asmx".
      /// </summary>
      public static SaaS.WebUI.IPCMServiceProxy.Click2Talk GetClick2Talk(CentralConfig.Contract.TenantIPCMConfig config)
      {
         if (String.IsNullOrEmpty(config.Url))
         {
            // A missing Url stops here, before any credentials are built.
            throw new ArgumentNullException("Click2Talk Url");
         }

         SaaS.WebUI.IPCMServiceProxy.Click2Talk webService = new SaaS.WebUI.IPCMServiceProxy.Click2Talk
         {
            Credentials = NetworkCredentialsHelper.CreateNetworkCredentials(config.LoginID ?? "", config.Password ?? ""),
            Url = config.Url.ToLower().Replace("?wsdl", "")
         };

         return webService;
      }


      /// <summary>
      /// Writes the given extension into IPCM_OverrideDN on the current user's row and returns the
      /// collected save errors. The row is located by the user's RecId, and the table comes from
      /// IdentityStore's CurrentUserTableRef.
      /// </summary>
      public static SaveResponseErrors SetCurrentUserIPCMExtension(string ipcmetxn, ISessionContext context)
      {
         using (Connection connection = new Connection(context))
         {
            String userRecId = ExpressionFunction.GetCurrentUserRecId(context, connection);
            IdentityStore identityStore = new IdentityStore(context);
            string currentUserTableRef = identityStore.CurrentUserTableRef;
            var result = new SaveResponseErrors();
            ExecuteAction ea = new ExecuteAction();
            using (ObjectTransaction transaction = new ObjectTransaction(context, connection))
            {
               // Only IPCM_OverrideDN is in the update; the user's other columns are left as they
               // are.
               Dictionary<String, Object> updateValues = new Dictionary<String, Object>
                           {
                               {"IPCM_OverrideDN", ipcmetxn}
                           };

               transaction.AddUpdate(currentUserTableRef, userRecId, updateValues, result);

               // result is passed to both AddUpdate and ExecuteAndCommit, so errors from either
               // step are gathered in the object returned.
               ObjectSave.ExecuteAndCommit(transaction, result, ea);
               return result;
            }
         }
      }

      /// <summary>
      /// Returns the stored settings with Password and ResetPwdPassword set to empty, so these two
      /// values are not sent to the caller. Like GetIPCMConfiguration, it throws when no
      /// configuration row exists.
      /// </summary>
      public static IPCMConfiguration GetIPCMConfigurationWithoutPassword(ISessionContext context)
      {
         IPCMConfiguration ipcmSettings = GetIPCMConfiguration(context);
         ipcmSettings.Password = string.Empty;
         ipcmSettings.ResetPwdPassword = string.Empty;
         return ipcmSettings;
      }

      /// <summary>
      /// Reads the integration row and maps each column onto IPCMConfiguration. Null columns become
      /// empty strings, false, 0, or the S2EC port defaults. Throws ApplicationException when the
      /// table has no row.
      /// </summary>
      public static IPCMConfiguration GetIPCMConfiguration(ISessionContext context)
      {
         using (IConnection connection = new Connection(context))
         {
            // Top = 1 limits the query to one row, so the loop below runs at most once.
            ObjectQuery oQuery = new ObjectQuery(context) { Connection = connection, Top = 1 };
            ObjectTable configTable = oQuery.AddTable("FRS_IPCM_Integration#");
            oQuery.AddFields(configTable.TableKey, new [] {"IPCMAdminEmail",
                                                            "IPCMAdminLocation",
                                                            "IPCMAdminName",
                                                            "IPCMAdminPhone",
                                                            "S2ECVoiceRecordingHost",
                                                            "S2ECVoiceRecordingUNCPath",
                                                            "S2ECVoiceRecordingHTTPPath",
                                                            "S2ECResetPasswordUserName",
                                                            "S2ECResetPasswordUserPassword",
                                                            "SIPSoftSwitchHost",
                                                            "SIPSoftSwitchPort",
                                                            "IPCMServerHost",
                                                            "IPCMServerPort",
                                                            "CustomerPBXHost",
                                                            "CustomerPBXPort",
                                                            "ConnectToCustomerPBX",
                                                            "TrunkName",
                                                            "TrunkUserName",
                                                            "TrunkPassword",
                                                            "S2ECHost",
                                                            "S2ECMediaPort",
                                                            "S2ECResetPasswordPort",

                                                            //IPCM URL                                          
                                                            "IPCMWebPortalURL",
                                                            "IPCMWebStatisticsURL",
                                                            "IPCMS2ECInstallerURL",
                                                            "IPCMClientInstallerURL"
                                                          }
                                  );

            IPCMConfiguration config = null;
            // Each iteration builds a new config object, so only the last row read would be kept;
            // with Top = 1 there is only one.
            foreach (Record rec in oQuery)
            {
               config = new IPCMConfiguration();
               config.AdministratorEmail = rec.of[configTable, "IPCMAdminEmail"].IsNull() ? String.Empty : rec.of[configTable, "IPCMAdminEmail"].FetchString();
               config.AdministratorLocation = rec.of[configTable, "IPCMAdminLocation"].IsNull() ? String.Empty : rec.of[configTable, "IPCMAdminLocation"].FetchString();
               config.AdministratorName = rec.of[configTable, "IPCMAdminName"].IsNull() ? String.Empty : rec.of[configTable, "IPCMAdminName"].FetchString();
               config.AdministratorPhone = rec.of[configTable, "IPCMAdminPhone"].IsNull() ? String.Empty : rec.of[configTable, "IPCMAdminPhone"].FetchString();
               // FetchBool and FetchInt return nullable values, and .Value is read only after
               // IsNull has ruled out null.
               config.SIPConnect2IP = rec.of[configTable, "ConnectToCustomerPBX"].IsNull() ? false : rec.of[configTable, "ConnectToCustomerPBX"].FetchBool().Value;
               config.Identity = rec.of[configTable, "TrunkName"].IsNull() ? String.Empty : rec.of[configTable, "TrunkName"].FetchString();
               config.IPv4 = rec.of[configTable, "CustomerPBXHost"].IsNull() ? String.Empty : rec.of[configTable, "CustomerPBXHost"].FetchString();
               config.Port = rec.of[configTable, "CustomerPBXPort"].IsNull() ? 0 : rec.of[configTable, "CustomerPBXPort"].FetchInt().Value;
               config.Password = rec.of[configTable, "TrunkPassword"].IsNull() ? String.Empty : rec.of[configTable, "TrunkPassword"].FetchString();
               config.Username = rec.of[configTable, "TrunkUserName"].IsNull() ? String.Empty : rec.of[configTable, "TrunkUserName"].FetchString();
               config.S2EC_IPv4 = rec.of[configTable, "S2ECHost"].IsNull() ? String.Empty : rec.of[configTable, "S2ECHost"].FetchString();
               // Unlike the other ports, the two S2EC ports fall back to 61000 and 62000 rather
               // than 0. Saving an unchanged config therefore writes these numbers into the row.
               config.S2EC_Msg_Port = rec.of[configTable, "S2ECMediaPort"].IsNull() ? 61000 : rec.of[configTable, "S2ECMediaPort"].FetchInt().Value;
               config.S2EC_ResetPwd_Port = rec.of[configTable, "S2ECResetPasswordPort"].IsNull() ? 62000 : rec.of[configTable, "S2ECResetPasswordPort"].FetchInt().Value;
               config.Rec_InternalHost = rec.of[configTable, "S2ECVoiceRecordingHost"].IsNull() ? String.Empty : rec.of[configTable, "S2ECVoiceRecordingHost"].FetchString();
               config.Rec_UNCPath = rec.of[configTable, "S2ECVoiceRecordingUNCPath"].IsNull() ? String.Empty : rec.of[configTable, "S2ECVoiceRecordingUNCPath"].FetchString();
               config.Rec_BasePath = rec.of[configTable, "S2ECVoiceRecordingHTTPPath"].IsNull() ? String.Empty : rec.of[configTable, "S2ECVoiceRecordingHTTPPath"].FetchString();
               config.ResetPwdUserName = rec.of[configTable, "S2ECResetPasswordUserName"].IsNull() ? String.Empty : rec.of[configTable, "S2ECResetPasswordUserName"].FetchString();
               config.ResetPwdPassword = rec.of[configTable, "S2ECResetPasswordUserPassword"].IsNull() ? String.Empty : rec.of[configTable, "S2ECResetPasswordUserPassword"].FetchString();
               config.SoftSwitchHost = rec.of[configTable, "SIPSoftSwitchHost"].IsNull() ? String.Empty : rec.of[configTable, "SIPSoftSwitchHost"].FetchString();
               config.SoftSwitchPort = rec.of[configTable, "SIPSoftSwitchPort"].IsNull() ? 0 : rec.of[configTable, "SIPSoftSwitchPort"].FetchInt().Value;
               config.ServerHost = rec.of[configTable, "IPCMServerHost"].IsNull() ? String.Empty : rec.of[configTable, "IPCMServerHost"].FetchString();
               config.ServerPort = rec.of[configTable, "IPCMServerPort"].IsNull() ? 0 : rec.of[configTable, "IPCMServerPort"].FetchInt().Value;

               //IPCM URL
               config.IPCMWebPortalURL = rec.of[configTable, "IPCMWebPortalURL"].IsNull() ? String.Empty : rec.of[configTable, "IPCMWebPortalURL"].FetchString();
               config.IPCMWebStatisticsURL = rec.of[configTable, "IPCMWebStatisticsURL"].IsNull() ? String.Empty : rec.of[configTable, "IPCMWebStatisticsURL"].FetchString();
               config.IPCMS2ECInstallerURL = rec.of[configTable, "IPCMS2ECInstallerURL"].IsNull() ? String.Empty : rec.of[configTable, "IPCMS2ECInstallerURL"].FetchString();
               config.IPCMClientInstallerURL = rec.of[configTable, "IPCMClientInstallerURL"].IsNull() ? String.Empty : rec.of[configTable, "IPCMClientInstallerURL"].FetchString();
            }
            // config is still null only when the query returned no row.
            if (config == null)
            {
               throw new ApplicationException("There is no IPCM configuration record");
            }
            return config;
         }
      }

      /// <summary>
      /// Writes every IPCMConfiguration field to the integration table and, when change logging is
      /// required, logs the row's XML from before and after. Password fields are written as given,
      /// so saving an object returned by GetIPCMConfigurationWithoutPassword stores empty
      /// passwords.
      /// </summary>
      public static void SaveIPCMConfiguration(ISessionContext context, IPCMConfiguration settings)
      {
         using (IConnection connection = new Connection(context))
         {
            // setting for change logging
            Dictionary<string, ChangeLogState> changeLogKeys = new Dictionary<string, ChangeLogState>();
            DataAccess da = new DataAccess();

            // get ispcm record xml for change log
            Query query = new Query { Connection = connection };
            query.AddTable("FRS_IPCM_Integration");
            query.AddField("RecId");
            // Takes the first RecId, or null when the table is empty; without a RecId no change
            // log is prepared.
            String homeRecId = query.Select(record => record.tf["RecId"].FetchString()).FirstOrDefault();

            ChangeLogState logState = null;
            if (homeRecId != null)
            {
                // The old XML is fetched here, before the update runs, so it holds the prior
                // values for the change log.
                logState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(context, "update", homeRecId, "FRS_IPCM_Integration#", false);

                changeLogKeys.Add(homeRecId, logState);
                if (logState.ToLog)
                    logState.OldXml = da.Get(connection, logState.Bo, logState.ObjectId);
            }

            //fields to store
            ObjectUpdate update = new ObjectUpdate(context);
            // Uses the same connection as the change-log reads above and below.
            update.Connection = connection;
            update.AddTable("FRS_IPCM_Integration#");
            // Several column names differ from the property names, for example Identity goes to
            // TrunkName and S2EC_Msg_Port goes to S2ECMediaPort. These pairs must match the
            // mapping in GetIPCMConfiguration, or saved values will read back into the wrong
            // fields.
            update.SetValue("IPCMAdminEmail", settings.AdministratorEmail, null, false);
            update.SetValue("IPCMAdminLocation", settings.AdministratorLocation, null, false);
            update.SetValue("IPCMAdminName", settings.AdministratorName, null, false);
            update.SetValue("IPCMAdminPhone", settings.AdministratorPhone, null, false);
            update.SetValue("S2ECVoiceRecordingHost", settings.Rec_InternalHost, null, false);
            update.SetValue("S2ECVoiceRecordingUNCPath", settings.Rec_UNCPath, null, false);
            update.SetValue("S2ECVoiceRecordingHTTPPath", settings.Rec_BasePath, null, false);
            update.SetValue("S2ECResetPasswordUserName", settings.ResetPwdUserName, null, false);
            update.SetValue("S2ECResetPasswordUserPassword", settings.ResetPwdPassword, null, false);
            update.SetValue("SIPSoftSwitchHost", settings.SoftSwitchHost, null, false);
            update.SetValue("SIPSoftSwitchPort", settings.SoftSwitchPort, null, false);
            update.SetValue("IPCMServerHost", settings.ServerHost, null, false);
            update.SetValue("IPCMServerPort", settings.ServerPort, null, false);
            update.SetValue("CustomerPBXHost", settings.IPv4, null, false);
            update.SetValue("CustomerPBXPort", settings.Port, null, false);
            update.SetValue("ConnectToCustomerPBX", settings.SIPConnect2IP, null, false);
            update.SetValue("TrunkName", settings.Identity, null, false);
            update.SetValue("TrunkUserName", settings.Username, null, false);
            update.SetValue("TrunkPassword", settings.Password, null, false);
            update.SetValue("S2ECHost", settings.S2EC_IPv4, null, false);
            update.SetValue("S2ECMediaPort", settings.S2EC_Msg_Port, null, false);
            update.SetValue("S2ECResetPasswordPort", settings.S2EC_ResetPwd_Port, null, false);

            //IPCM URL
            update.SetValue("IPCMWebPortalURL", settings.IPCMWebPortalURL, null, false);
            update.SetValue("IPCMWebStatisticsURL", settings.IPCMWebStatisticsURL, null, false);
            update.SetValue("IPCMS2ECInstallerURL", settings.IPCMS2ECInstallerURL, null, false);
            update.SetValue("IPCMClientInstallerURL", settings.IPCMClientInstallerURL, null, false);

            // No record key is set; SetAllRecords is used in its place, so the update is not
            // filtered by homeRecId.
            update.SetAllRecords();
            update.Execute();

            // The new XML is read after Execute so the log compares updated values with the ones
            // captured earlier. Logging is skipped when there was no row or no log was required.
            if (logState != null && logState.ToLog)
            {
                logState.NewXml = da.Get(connection, logState.Bo, homeRecId);
                ChangeLogger.LogChangeLog(context, connection, changeLogKeys);
            }
         }
      }
      
   }
}
