/*
 * Decides whether a business object table can be removed by running a fixed set of reference
 * checks against it. The constructor takes a metadata registry, a session context, a connection
 * and a shared SyncResult. Each check queries the registry for one kind of metadata that points at
 * the table and, on a match, appends a message to that SyncResult.
 * TargetBusObHasDependentReferences runs every check in order without stopping at the first
 * failure, then answers from the errors gathered in the result. Because the caller supplies the
 * result object, errors already in it before the call also make the answer true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Runtime.Caching;
using System.Web.Hosting;
using System.Xml.Serialization;
using DataLayer;
using DataLayer.Contracts;
using DataLayer.DataAccessAPI.DataDefinitions;
using DataLayer.DataAccessAPI.DataDefinitions.Expressions;
using DataTypes;
using DataTypes.Expressions;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Models;
using SaaS.WebUI.Services;
using SaaS.WebUI.StandardContracts;
using DataLayer.Caching;
using static DataLayer.DbMaintenance.DBMaintain;
using DataLayer.ModuleAccess;
using DataLayer.Revisions.Metaqueries;
using DataLayer.Revisions.R1;
using DataLayer.Scripting;
using DataLayer.Scripting.SignalR;
using DataLayer.Telemetry.Contracts;
using DataLayer.Utility.ImportExport;
using GlobalFunctions;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.BrandingSettings;
using Newtonsoft.Json.Serialization;
using ServiceManager.AppServer.Contracts.Containers;
using ServiceManager.AppServer.Contracts.ServiceAssignment;
using ServiceManager.AppServer.Contracts.Services;
using ServiceManager.Logging;
using ServiceManager.Telemetry.Client;
using SMPermissions;
using ServiceManager.Shared;
using ServiceManager.TenantServicing.Contracts.Installation;
using ServiceManager.TenantServicing.Contracts;
using ServiceManager.Platform.Extensions;
using ServiceManager.Platform.Services;
using Ninject;
using System.Web.Mvc;
using SaaS.WebUI.Metadata;
using MetaDataDefinition.Revisions.r2.SubscriptionDefinition;
using SaaS.WebUI.Helpers;
using System.Web.Http;
using DataLayer.DataAccessAPI.DataDefinitions.Fields;
using DataLayer.DataAccessAPI.DataDefinitions.Tables;
using DataLayer.Revisions.r2.QueryOptions;
using Newtonsoft.Json.Linq;
using DataLayer.Revisions.r2;
using MetaDataDefinition.Revisions.R1.Fields;
using DataLayer.TimeZone.Contract;
using DataLayer.Revisions.SignificantContent;
using MetaDataDefinition.ActionButtons;
using ServiceManager.ServiceCatalog.SharedModels.Constants;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.BrandingSettings;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml.Serialization.Advanced;
using DataLayer.Revisions.r2.MetaQueryEvaluation;
using System.Security.Claims;
using Owin;
using Microsoft.Owin.Security;
using System.Security.Principal;
using Uno.Authentication.Handling;
using ServiceManager.AppServer.Contract;
using ServiceManager.Authentication.Sso;
using DataLayer.Utility.Authentication;
using System.Web.Services.Description;
using System.ServiceModel;
using SaaS.WebUI.Controllers.Impersonation;
using UnoAuthCommon = Uno.Authentication.Common;
using System.Web;
using System.Web.SessionState;
using ServiceManager.Authentication.Sso.Contract;
using ServiceManager.LicenseService.Contract.Models;
using ServiceManager.LicenseService.Contract;
using Microsoft.Owin.Security.Cookies;
using AppServer.Common;
using GlobalFunctions.Exceptions;
using ServiceManager.CentralConfig.Contract;
using MetaDataDefinition.Revisions.R1.Forms;
using DataLayer.TimeZone.Utility;
using System.Web.Http.ModelBinding;
using ServiceManager.CentralConfig.Contract.Models;
using MetaDataDefinition.CSharpScripting;
using DataLayer.CSharpScripting.Converters;
using CSharpScripting.MetadataLoading.Interfaces.Contract;
using CSharpScripting.MetadataLoading.Interfaces.Contract.Imports;
using CSharpScripting.MetadataLoading.Interfaces.Contract.Models.Files;
using CSharpScripting.MetadataLoading.Interfaces.Contract.Models;
using ServiceManager.Telemetry.Contract;
using SaaS.WebUI.MetaDataUtils;
using SaaS.WebUI.Caching;
using System.ServiceModel.Description;
using System.ComponentModel.DataAnnotations;
using ServiceManager.Platform.Shared.Audit;
using ServiceManager.Platform.Shared;
using ServiceManager.Platform.Common;
using DataLayer.Azure.Databricks;
using ServiceManager.DataLayer.Contract.Adls;
using ServiceManager.DataLayer.Contract.Adls.Models;
using System.Configuration.Internal;
using System.ServiceModel.Configuration;
using System.Web.UI.WebControls;
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;
using SpreadsheetGear.Drawing;
using MetaDataDefinition.Revisions.R1.DashboardInterface;
using System.Web.Http.Controllers;
using SaaS.WebUI.Controllers.UserAPI;
using SaaS.WebUI.Extensions.JWKS;
using Microsoft.IdentityModel.Tokens;

namespace SaaS.WebUI.AdminUI.Controllers {
    public partial class BusObMetaDataReferenceHelper {
        /// <summary>
        /// Source of every metadata lookup in the checks, always paired with _context and
        /// _connection.
        /// </summary>
        private readonly IMetaDataRegistry _metaDataRegistry;
        private readonly ISessionContext _context;
        private readonly IConnection _connection;
        /// <summary>
        /// Supplied by the caller, who reads the collected messages after the checks have run.
        /// </summary>
        private readonly SyncResult _result;

        public BusObMetaDataReferenceHelper(IMetaDataRegistry metaDataRegistry, ISessionContext context, IConnection connection, SyncResult result) {
            _metaDataRegistry = metaDataRegistry;
            _context = context;
            _connection = connection;
            _result = result;
        }

        /// <summary>
        /// Built anew on each access. The order here fixes the order of the appended error
        /// messages: validation lists, webhooks, stored expressions, then quick actions.
        /// </summary>
        private IEnumerable<Func<string, bool>> DependentChecks => new List<Func<string, bool>> {
            BusObHasNoValidationListReferences,
            BusObHasNoWebhookReferences,
            VerifyStoredExpressions,
            VerifyQuickActions
        };

        /// <summary>
        /// Returns true when the table is still referenced and so must not be removed. The bool
        /// returned by each check is discarded, so only the errors the checks add affect the
        /// answer.
        /// </summary>
        public bool TargetBusObHasDependentReferences(string tableRef) {
            // Every check runs even after an earlier one fails, so the user sees all blocking
            // kinds at once. For example, two validation lists and one quick action on the table
            // give two messages.
            foreach (Func<string, bool> verify in DependentChecks) {
                verify(tableRef);
            }

            // Reads the whole shared result, so errors added before this call also make it return
            // true.
            return _result.Errors.Any();
        }

        /// <summary>
        /// Webhooks do not name a table directly, so each one is resolved through the quick action
        /// in its QuickAction_Valid field, and that quick action's TableRef is compared. A webhook
        /// whose quick action cannot be found counts as not referencing the table. The match uses
        /// string Equals, so it is case-sensitive. Example: three webhooks whose quick actions sit
        /// on tableRef, tableRef and another table give a count of 2, and one error is added.
        /// </summary>
        private bool BusObHasNoWebhookReferences(string tableRef) {
            var linkedReferencingWebhooksCount = _metaDataRegistry.GetAll<IWebhookMetaData>(_context, _connection)
                .Where(webhook => _metaDataRegistry.Get<IQuickActionMetaDataBrief>(webhook.QuickAction_Valid, _context, _connection)?.TableRef.Equals(tableRef) ?? false).Count();

            // A count is never negative, so this passes only when no webhook matched.
            if (linkedReferencingWebhooksCount <= 0) {
                return true;
            }

            _result.AddError(S._S("There are {0} webhook(s) dependent on the {1} table. Please delete these webhook(s) first.", linkedReferencingWebhooksCount, tableRef));
            return false;
        }

        /// <summary>
        /// Compares each validation list's TableRef with ==, which is ordinal and case-sensitive,
        /// and names every match in the error. Example: lists Status and Priority on the table give
        /// a count of 2 and the names Status,Priority, joined by a comma with no space.
        /// </summary>
        private bool BusObHasNoValidationListReferences(string tableRef) {
            var referencingValidationLists = _metaDataRegistry.GetAllBrief<IValidationListDefinitionBrief>(_context, _connection).Where(vl => vl.TableRef == tableRef).ToList();

            if (!referencingValidationLists.Any()) {
                return true;
            }

            var count = referencingValidationLists.Count;
            var names = string.Join(",", referencingValidationLists.Select(l => l.Name));
            _result.AddError(S._S("There are {0} validation list(s) based on deleting object ({1}) for table {2}. Please remove them first.", count, names, tableRef));
            return false;
        }

        /// <summary>
        /// Delegates the lookup to MetadataExists and uses its out count only when matches are
        /// reported. Returns true when nothing is associated with the table.
        /// </summary>
        private bool VerifyStoredExpressions(string tableRef) {
            int count;
            if (!MetadataExists<IStoredExpressionMetaData>(tableRef, out count)) {
                return true;
            }

            _result.AddError(S._S("There are {0} stored expression(s) associated with the {1} table. Please delete these first.", count, tableRef));
            return false;
        }

        /// <summary>
        /// Same pattern as VerifyStoredExpressions, applied to quick action metadata on the table
        /// itself rather than through webhooks.
        /// </summary>
        private bool VerifyQuickActions(string tableRef) {
            int count;
            if (!MetadataExists<IQuickActionMetaData>(tableRef, out count)) {
                return true;
            }

            _result.AddError(S._S("There are {0} quick action(s) associated with the {1} table. Please delete these first.", count, tableRef));
            return false;
        }
    }
}
