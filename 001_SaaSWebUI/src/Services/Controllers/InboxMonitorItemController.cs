/*
 * Generates the XSL import templates that turn a mailbox's monitor items into action records, and
 * saves them through the repository. The constructor keeps the connection and uses the given
 * repository; when none is passed, it creates one on the same connection. One call reads the
 * mailbox's monitor items and the valid email properties, then declares a variable for each
 * property the items' conditions use. It adds a default insert template and one template per item.
 * Finally it builds the XSL and upserts it under the mailbox id and the connection's login id.
 */
using DataLayer;
using DataLayer.Email;
using DataLayer.Email.Definition;
using System.Linq;
using ServiceManager.XSLBuilder.Enums;
using ServiceManager.XSLBuilder.Interfaces;
using ServiceManager.XSLBuilder;

namespace SaaS.WebUI.Services.Controllers
{
    public class InboxMonitorItemController : IInboxMonitorItemController
    {
        private const string GeneratedTemplateName = "MonitorItemActionConditions";

        /// <summary>
        /// Prefix for variable paths: property Subject becomes variable Email-Subject, bound to
        /// BusinessObjectList/BusinessObject/EmailMessage/Subject.
        /// </summary>
        private const string VariablePath = @"BusinessObjectList/BusinessObject/EmailMessage/";

        private const string ActionsDefault = @"Actions-Default";
        private const string ActionsPrefix = @"Actions-";

        private readonly IInboxMonitorItemRepository _monitorItemRepo;
        private readonly IConnection _connection;

        public InboxMonitorItemController(IConnection connection, IInboxMonitorItemRepository repository = null)
        {
            _connection = connection;
            _monitorItemRepo = repository ?? new InboxMonitorItemRepository(connection);
        }

        /// <summary>
        /// Loop to get all monitored email configurations and union all required email property node checks 
        /// Then grab all available email property definitions 
        /// Create all required variables in xslBuilder based on existing email properties and property path for email inbox
        /// Add default template node and monitor item specific group actions
        /// Write XSL to file and update action_template tables with XML data created
        /// </summary>
        public void BuildXSLForAssociatedMonitorItems(string mailboxId, IDataImportBuilder xslBuilder = null)
        {
            xslBuilder = xslBuilder ?? DataImportBuilder.NewBuilder(GeneratedTemplateName);

            var monitorItems = _monitorItemRepo.GetMonitorItemsByParentId(mailboxId);
            var emailProperties = _monitorItemRepo.GetValidEmailProperties();

            // A deferred query over all four condition slots of every item. Duplicates and empty
            // slots do no harm because it is only used with Contains, but it is re-enumerated for
            // each property tested.
            var usedEmailProperties = monitorItems.SelectMany(item => new[]
            {
                item.ActionCondition1EmailProperty,
                item.ActionCondition2EmailProperty,
                item.ActionCondition3EmailProperty,
                item.ActionCondition4EmailProperty
            });

            string generatedXsl;

            foreach (var property in emailProperties.Where(prop => usedEmailProperties.Contains(prop.PropertyName)))
            {
                xslBuilder.AddVariable($"Email-{property.PropertyName}" ,VariablePath + $"{property.PropertyName}");
            }

            // The default template is an insert with an empty RecId field in the Body node.
            xslBuilder.AddImportTemplate(ActionsDefault)
                .SetDefault(true)
                .SetTransactionType(TransactionType.Insert)
                .AddFieldNode(@"Body")
                .AddField(@"RecId")
                .SetFieldValue(string.Empty)
                .Build()
                .Build()
                .Build();

            foreach (var item in monitorItems)
            {
                // Items that already have child actions get an update template; others get an
                // insert.
                var transactionType = _monitorItemRepo.CheckIfMonitorItemHasChildActions(item.RecId) ? TransactionType.Update : TransactionType.Insert;

                // Spaces in the item name become hyphens, so "High Priority" yields template
                // Actions-High-Priority; only conditions with UseCondition set are applied.
                xslBuilder.AddImportTemplate($"{ActionsPrefix}{item.MonitorItemName?.Replace(@" ", @"-")}")
                    .SetConditionsForModel(item.GetConditionsList().Where(m => m.UseCondition == true))
                    .SetTransactionType(transactionType)
                    .AddFieldNode(@"Body")
                    .AddField(@"RecId")
                    .SetFieldValue(string.Empty)
                    .Build()
                    .Build()
                    .Build();
            }

            xslBuilder.BuildFiles(out generatedXsl);

            _monitorItemRepo.UpsertXsltIntoIntegrationTables(generatedXsl, mailboxId, _connection.LoginID);
        }
    }
}
