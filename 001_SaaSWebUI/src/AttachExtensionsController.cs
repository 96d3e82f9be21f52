/*
 * Manages the list of file extensions allowed for attachments by handing each call to the
 * data-layer controller of the same name. The remove and add calls also write a change-log entry.
 * Removal reads the logged object before and after the delete, so both old and new XML can be
 * recorded. Adding records only the new state after the insert. Each of these two calls opens its
 * own connection from the stored session context and disposes it when the call ends.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using DataLayer.Attachments;
using DataLayer.Html;
using SaaS.WebUI.MetadataServices;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.src
{
    /// <summary>
    /// Logic related to attachment extension AttachExtensionsController class.
    /// </summary>
    public class AttachExtensionsController
    {
        /// <summary>
        /// Required at construction and used for every instance connection; the ctx parameter of
        /// the remove and add methods is used only for change logging.
        /// </summary>
        private ISessionContext sessionContext;

        /// <summary>
        /// Constructor for the controller
        /// </summary>
        /// <param name="sessionContext">session context</param>
        public AttachExtensionsController(ISessionContext sessionContext)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException("sessionContext");
            }
            this.sessionContext = sessionContext;
        }

        /// <summary>
        /// Loading allowed extensions list into 
        /// </summary>
        public IEnumerable<string> LoadAllowedAttachExtensions()
        {
            return DataLayer.Attachments.AttachExtensionsController.LoadAllowedAttachExtensions(sessionContext);
        }

        /// <summary>
        /// Static variant for callers that already hold a connection and have no controller
        /// instance.
        /// </summary>
        public static IEnumerable<string> LoadAllowedAttachExtensions(IConnection connection)
        {
            return DataLayer.Attachments.AttachExtensionsController.LoadAllowedAttachExtensions(connection);
        }

        /// <summary>
        /// Removes an allowed extension.
        /// </summary>
        /// <param name="extenstion">extension without dot, for example pdf</param>
        public void RemoveAllowedAttachExtensions(string extenstion, ISessionContext ctx)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                var access = new DataAccess();
                // The change-log decision is taken before the delete because the old XML has to be
                // read while the row still exists.
                var logstate = ChangeLogHelper.IsChangeLogRequired(ctx, "delete", extenstion, "Bradalin_def_attach_extensions#", false);
                if (logstate.ToLog)
                {
                    logstate.OldXml = access.Get(connection, logstate.Bo, logstate.ObjectId);
                }

                DataLayer.Attachments.AttachExtensionsController.RemoveAllowedAttachExtensions(extenstion, connection);

                if (logstate.ToLog)
                {
                    logstate.NewXml = access.Get(connection, logstate.Bo, logstate.ObjectId);
                    ChangeLogger.LogChangeLog(ctx, connection, logstate);
                }
            }

        }

        /// <summary>
        /// Adds an extension to the allowed list.
        /// </summary>
        /// <param name="extenstion">extension without dot, for example pdf</param>
        public void AddAllowedAttachExtensions(string extenstion, ISessionContext ctx)
        {
            // The encoded value serves only as the change-log object id; the data layer below
            // still receives the unencoded extension.
            string extensionValue = HtmlHelper.EncodeHtmlIfAny(extenstion);
            using (Connection connection = new Connection(sessionContext))
            {
                DataLayer.Attachments.AttachExtensionsController.AddAllowedAttachExtensions(extenstion, connection);

                var logstate = ChangeLogHelper.IsChangeLogRequired(ctx, "insert", extensionValue, "Bradalin_def_attach_extensions#", false);
                if (logstate.ToLog)
                {
                    logstate.NewXml = new DataAccess().Get(connection, logstate.Bo, logstate.ObjectId);
                    ChangeLogger.LogChangeLog(ctx, connection, logstate);
                }
            }
        }
    }
}
