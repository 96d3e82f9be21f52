/*
 * Declares two enums nested in the partial AdminAPI web service class, so code refers to them as
 * AdminAPI.CompareResult and AdminAPI.CheckAllBusinessObjectsStateEnum.
 */
using System.Web;
using HEAT.Authentication;
using System.Web.Services;
using HEAT.Form;
using DataLayer;
using ReadonlyMD = MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Linq.Expressions;
using System.Web.Script.Services;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Web.UI.WebControls;
using DataLayer.Security.APIKeys;
using DataLayer.Security;
using ServiceManager.ChangeLogAPI.Contract;
using DataLayer.Web;
using System.ServiceModel;
using ServiceManager.Cache;
using ServiceManager.CentralConfig.Contract;
using ServiceManager.CentralConfig.Contract.Models;
using ServiceManager.Common.ConfigurationAPI;
using ServiceManager.CoreAPI.Contract.Clients;
using ServiceManager.CoreAPI.Contract.Models;
using ServiceManager.HttpContextCore;
using Microsoft.AspNetCore.Http;
using AppServer.Common.ServiceAPI.Implementation;
using LicensingWrapper;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Services.Utilities;
using SaaS.WebUI.Exceptions;
using ServiceManager.MetaDataDefinition;
using SaaS.WebUI.Services.PeopleUsersImportingProcesses;
using SaaS.WebUI.Generic;
using SaaS.WebUI.LicenseAdminService;
using ServiceManager.Service.Common;
using SaaS.WebUI.Services.Metadata;
using SaaS.WebUI.GenericBulkUpload;
using SpreadsheetGear.Calculation;
using ServiceManager.Reporting.Data.Contract;

namespace SaaS.WebUI.Services
{
    public partial class AdminAPI : AdminUiWebService
    {
        /// <summary>
        /// Has four members. Because equal is first, it has value zero and is also
        /// default(CompareResult), which is what an unassigned field of this type holds.
        /// </summary>
        public enum CompareResult
        {
            equal,
            mistakenlyDifferent,
            samePurpose,
            different
        }

        /// <summary>
        /// Has two members. NotRunning is zero, so an unassigned field of this type reads as
        /// NotRunning until it is set to Running.
        /// </summary>
        public enum CheckAllBusinessObjectsStateEnum
        {
            NotRunning,
            Running,
        }
    }
}
