/*
 * Declares shared data-layer enums, two progress-callback delegates, a pagination struct and
 * string constants for four request kinds. The two request-type structs hold parallel sets of
 * values: identifier-style names in one and spaced display text in the other.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Transactions;
using Newtonsoft.Json;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Impl;
using DataLayer.Expressions;
using DataLayer.Revisions.R1;
using DataLayer.Revisions.R1.BusObjCachingStrategies;
using DataLayer.Revisions.R1.TransactionProcessors.TransactionRecords;
using ServiceManager.Shared.StringExtensions;
using SaaS;
using DataLayer.LDAP;
using DataLayer.LDAP.API;
using DataLayer.AbsoluteReferences;
using DataLayer.Notifications;
using DataLayer.Response.API;
using DataLayer.Response;
using DataLayer.CorrelationMapping.Enums;
using System.Security.Principal;
using DataLayer.Collections;
using DataLayer.CorrelationMapping.Models;
using DataLayer.Features;

namespace DataLayer
{
    #region ...enums...
    /// <summary>
    /// The Severity type of a Message Log entry in the data layer.
    /// </summary>
    public enum MessageLogSeverityEnum
    {
        /// <summary>
        /// Error is pinned at 0 and later members count up from it, so Notset is 5; reordering
        /// members changes their numbers.
        /// </summary>
        Error = 0,
        Warning,
        Information,
        Validation,
        Low,
        Notset,
    }

    /// <summary>
    /// The result of validator run (and fix implementation).
    /// </summary>
    public enum ValidatorStateEnum
    {
        /// <summary>
        /// Completed is the first member (0), so a default-initialized ValidatorStateEnum reads as
        /// Completed.
        /// </summary>
        Completed,
        Running,
        Error
    }

    /// <summary>
    /// The result of fix outcome.
    /// </summary>
    public enum ValidatorFixStateEnum
    {
        /// <summary>
        /// NotRunning is 0 and therefore the default value of this enum.
        /// </summary>
        NotRunning,
        Running,
        Fixed
    }

    public enum ValidatorMode
    {
        Log,
        SimplifyExpression,
        IsRunnable,
        Regenerate,
        Update,
    }

    public delegate void UpdateStatusDelegate(int count, int currentItemCount);

    public delegate void UpdateMetadataValidatorRunProgressDelegate(BatchModeEnum batchModeEnum);

    #endregion

    #region types

    /// <summary>
    /// Struct to hold pagination information.
    /// </summary>
    public struct PaginationStruct
    {
        /// <summary>
        /// Both fields are public and mutable, and a default-initialized struct has both at 0.
        /// </summary>
        public int PaginationRowBegin;
        public int PaginationNumberOfRows;
    }

    #endregion

    #region SRD/SDM Constants
    public struct SRDSMRequestTypes
    {
        /// <summary>
        /// nameof yields the member's own identifier, so each constant equals its name; for example
        /// InstallSoftware holds the text InstallSoftware.
        /// </summary>
        public const string InstallSoftware = nameof(InstallSoftware);
        public const string UninstallSoftware = nameof(UninstallSoftware);
        public const string ProvisionComputer = nameof(ProvisionComputer);
        public const string ReinstallComputer = nameof(ReinstallComputer);
    }

    public struct SRDSMTaskRequestTypes
    {
        /// <summary>
        /// These spaced values pair by member name with the identifier-style ones above; for
        /// example Install Software matches InstallSoftware.
        /// </summary>
        public const string InstallSoftware = "Install Software";
        public const string UninstallSoftware = "Uninstall Software";
        public const string ProvisionComputer = "Provision Computer";
        public const string ReinstallComputer = "Reinstall Computer";
    }

    #endregion
}
