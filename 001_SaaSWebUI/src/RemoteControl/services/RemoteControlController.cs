/*
 * Server-side logic for remote control sessions. Most methods forward to RemoteControlHelper;
 * session creation and state updates also call the NTR client and the data layer over a Connection
 * they open and dispose themselves. The public methods catch every exception, log it under the
 * RC_FE subsystem with the caller's application id, and report failure through their return value
 * instead of throwing. Creating a session inserts a Pending record and then reads it back by
 * session id, so the caller gets the stored details rather than the inserted object.
 */
using System;
using SaaS.WebUI.RemoteControl.models;
using HEAT.ServiceHelpers.RemoteControl;
using DataLayer;
using Common = DataLayer.Common;
using System.Web;
using SaaS.WebUI.RemoteControl.Helpers;
using SaaS.WebUI.FormEngine.Services;
using SaaS.WebUI.FormEngine.Models;
using Newtonsoft.Json;
using ServiceManager.Logging;
using Uno.Authentication.Services;
using Microsoft.AspNetCore.Http;
using Uno.Authentication.Abstractions;
using HEAT;
using RemoteControl;

namespace SaaS.WebUI.RemoteControl.services
{
    public class RemoteControlController
    {
        private static LogAccess _logger = new LogAccess();
        readonly Time DefaultNtrSessionExpirationDuration = new Time(0, 15, 0);

        internal static RemoteControlSessionResult GetSessionDetails(string sessionid, ISessionContext sessionContext, IConnection connection)
        {
            return RemoteControlHelper.GetSessionDetails(sessionid, sessionContext, connection);

        }
        internal static bool SyncSessions(ISessionContextEx sessionContext)
        {
            return RemoteControlHelper.SyncSessions(sessionContext);

        }
        internal static RemoteControlValidationResult ValidateRemoteControlCredentials(ISessionContextEx sessionContext)
        {
            return RemoteControlHelper.ValidateRemoteControlCredentials(sessionContext);

        }
        /// <summary>
        /// Unlike the forwarding methods above, this one opens its own connection and does not
        /// throw. On failure ErrorMessage holds the exception text and SessionCreated is left
        /// unset.
        /// </summary>
        public static RemoteControlSessionResult CreateNewUnattendedSession(ISessionContext sessionContext, string contextobjectName, string contextobjectRecId, SaveAndActionResponse response, bool supportsPluginInBrowser, bool supportsHtml5)
        {
            RemoteControlSessionResult retValue =  new RemoteControlSessionResult();
            try
            {
                using (var _cnn = new Connection(sessionContext))
                {
                    string password = RemoteControlHelper.GetNTRClient(sessionContext).GetUnattendedOperatorUrl("129864",false);
                    // The session id is the sum of the current hour, minute and millisecond, as a
                    // string: at 10:30:00.500 it is 10+30+500 = "540". The same id goes into
                    // retValue.SessionId and the new NtrSession, and the operator URL from the
                    // line above is passed as the password argument.
                    retValue.SessionObjectRecId = RemoteControlHelper.InsertSession(new NtrSession { SessionId = retValue.SessionId = (DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Millisecond).ToString(), State = NtrSessionState.Pending, StartDateTime = DateTime.Now }, contextobjectName, contextobjectRecId, password, string.Empty, false, sessionContext, _cnn, response);
                    // This replaces retValue completely with the stored record, so the
                    // SessionObjectRecId set above survives only if GetSessionDetails returns it
                    // too.
                    retValue = RemoteControlHelper.GetSessionDetails(retValue.SessionId, sessionContext, _cnn);
                    retValue.SessionCreated = true;
                }

            }
            catch (Exception ex)
            {
                retValue.ErrorMessage = ex.Message;
                _logger.LogError(SubSystemID.RC_FE, new LoggingContext(sessionContext.ApplicationID()), ex);
            }
            return retValue;
        }
        /// <summary>
        /// Reads the live state from the NTR client, not the database. A missing session and any
        /// exception both give "Unknown".
        /// </summary>
        public static string GetSessionState(string sessionid, ISessionContext sessionContext)
        {
            try
            {
                NtrSession currentSession = RemoteControlHelper.GetNTRClient(sessionContext).GetSession(sessionid);
                if(currentSession!=null)
                     return currentSession.State.ToString();
            }
            catch(Exception ex)
            {
                _logger.LogError(SubSystemID.RC_FE, new LoggingContext(sessionContext.ApplicationID()), ex);
            }
            return NtrSessionState.Unknown.ToString();
        }

        /// <summary>
        /// Returns true only when stored details were found and the update was issued. A missing
        /// record returns false. A null state throws inside the try, which logs it and also returns
        /// false.
        /// </summary>
        public static bool UpdateSessionState(string sessionid, string state, ISessionContext sessionContext)
        {
            try
            {
                using (var _cnn = new Connection(sessionContext))
                {
                    RemoteControlSessionResult _NtrSessionDetail = RemoteControlHelper.GetSessionDetails(sessionid, sessionContext, _cnn);
                    if (_NtrSessionDetail != null)
                    {
                        DateTime? _Starttime = _NtrSessionDetail.StartDateTime;
                        DateTime? _EndTime = null;
                        // The match ignores case. "active" stamps a new UTC start time and
                        // "inactive" stamps a UTC end time. Any other state keeps the stored start
                        // and passes a null end.
                        if (state.Equals(NtrSessionState.Active.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            _Starttime = DateTime.UtcNow;
                        }
                        else if (state.Equals(NtrSessionState.Inactive.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            _EndTime = DateTime.UtcNow;
                        }
                        RemoteControlHelper.UpdateSession(_NtrSessionDetail.SessionObjectRecId, state, _Starttime, _EndTime, false, sessionContext, _cnn,_NtrSessionDetail.SessionSubject);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.RC_FE, new LoggingContext(sessionContext.ApplicationID()), ex);
            }
            return false;
        }
    }
}
