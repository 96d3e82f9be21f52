/*
 * Declares two inbox-monitor contracts: a controller that builds XSL for the monitor items tied to
 * a mailbox, optionally through a supplied IDataImportBuilder, and a repository that reads monitor
 * items and email properties and writes XSLT into integration tables.
 */
using System.Collections.Generic;
using DataLayer.Email.Definition;
using ServiceManager.XSLBuilder.Interfaces;

namespace DataLayer.Email
{
    public interface IInboxMonitorItemController
    {
        void BuildXSLForAssociatedMonitorItems(string mailboxId,
            IDataImportBuilder xslBuilder = null);
    }

    public interface IInboxMonitorItemRepository
    {
        IEnumerable<InboxMonitorItem> GetMonitorItemsByParentId(string mailboxId);
        bool CheckIfMonitorItemHasChildActions(string monitorId);
        void UpsertXsltIntoIntegrationTables(string xslt, string mailboxId, string userId);
        void InsertXsltIntoIntegrationTables(string mailboxId, string userId, string mailboxName, string xslt);
        IEnumerable<EmailProperties> GetValidEmailProperties();
    }
}
