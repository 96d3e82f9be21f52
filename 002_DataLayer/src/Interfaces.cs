/*
 * Declares shared data-layer enums and setting-name constants: password field handling modes,
 * metadata types and sub-types, server log levels, selector qualifier flags and symmetric key
 * types. Several enums set explicit values that leave gaps or create aliases. The number a later
 * member gets therefore depends on where it sits after the nearest explicit value.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Transactions;
using Newtonsoft.Json;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Revisions.R1;
using DataLayer.Conversions;
using DataLayer.Expressions;
using DataLayer.AbsoluteReferences;
using SaaS;
using SaaS.ComponentConfigDefinition;
using DataLayer.CorrelationMapping.Models;
using System.Net.Mail;
using DataLayer.Features;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using DataLayer.Log;
using DataLayer.QuerySupport;
using DataLayer.QueryExecutor;
using System.ComponentModel;
using DataLayer.MaterializedViews;
using DataLayer.Html.Parser;
using System.Net.Http;
using DataLayer.Email.Interfaces;

namespace DataLayer
{
    /// <summary>
    /// This enum is used to support old code to provide a one to one mapping between old code "PASSWORD" field type and new code.
    /// Its value can either be "UI" which maps to ClearText and "Services", which maps to Encrypted.
    /// </summary>
    public enum PasswordFieldBehavior
    {
        /// <summary>
        /// UI is 0 and Services is 1, and the members that follow count on from 2 in declaration
        /// order.
        /// </summary>
        UI, Services,
        Default,
        Exclude,
        ExcludePasswords,
        Include,
        Mask,
        NoPassword,
        None,
        ReturnOriginalValue,
    }

    public enum MetaDataTypeEnum
    {
        Table,
        Form,
        Grid,
        Layout,
        Rule,
        QuickAction,
        RuleOverride,
        PickList,
        OrganizationalUnit,
        /// <summary>
        /// Role = 21 leaves 9 through 20 unused after OrganizationalUnit at 8; counting resumes
        /// from here, so Settings ends at 37.
        /// </summary>
        Role = 21,
        RolePolicy,
        Search,
        Dashboard,
        DashboardPart,
        DashboardGrid,
        Calendar,
        BusinessObjectLayouts,
        DashboardGridPart,
        FieldMetaData,
        Osaca,
        Other,
        Others,
        QuickActions,
        RuleOverrides,
        RuleSelector,
        Settings,
        /// <summary>
        /// Unknown is pinned at 51, above Settings at 37, so adding members before it does not move
        /// it.
        /// </summary>
        Unknown = 51
    }

    /// <summary>
    /// Defines kind of meta data sub-types.
    /// </summary>

    public enum MetadataSubTypeEnum
    {
        Reference,
        Fields,
        PrimaryKeyFieldRef,
        CalculatedRules,
        Relationships,
        AuditedFieldsAndRelationships,
        Indexes,
        FullTextSearchIndex,
        ValidatedFields,
        ModalForm,
        SearchPreviewFields,
        SearchDefaultFields,
        DefaultModalForm,
        TypeSelector,
        /// <summary>
        /// EditingRules = 21 leaves 14 through 20 unused after TypeSelector at 13.
        /// </summary>
        EditingRules = 21,
        BeforeSaveRules,
        InitializationRules,
        /// <summary>
        /// The explicit values from here to GscSearchAndLink = 37 equal what implicit counting
        /// gives (for example 24 follows InitializationRules at 23), so they only pin positions.
        /// </summary>
        ReadOnlyRules = 24,
        RequiredRules = 25,
        Body,
        Conditions = 27,
        InsertChildObject,
        UpdateObject,
        TemplateItem = 30,
        LicenseManager=31,
        CloneObject,
        RFCForVariance=33,
        InventoryManager = 34,
        SendEmail,
        RunForChild,
        GscSearchAndLink = 37,
        SearchAndLink,
        Baseline,
        RunReport,
        WebService,
        HiddenExpression,
        DisabledExpression,
        /// <summary>
        /// Unknown = 51 leaves 44 through 50 unused after DisabledExpression at 43, and the members
        /// below run from JsonSerialization at 52 to Table at 92. Inserting a member anywhere after
        /// this line renumbers everything that follows it.
        /// </summary>
        Unknown = 51,
        JsonSerialization,
        GridRelation,
        SearchAndUnlink,
        RestWebService,
        ActionTypeBaseline,
        ActionTypeCloneObject,
        ActionTypeGscSearchAndLink,
        ActionTypeInsertChild,
        ActionTypeLicenseManagement,
        ActionTypeRFCForVariance,
        ActionTypeRestWebService,
        ActionTypeRunForChild,
        ActionTypeRunReport,
        ActionTypeSearchAndLink,
        ActionTypeSearchAndUnlink,
        ActionTypeSendEmail,
        ActionTypeTemplate,
        ActionTypeUpdate,
        ActionTypeWebService,
        AutoFill,
        BeforeSave,
        Default,
        Editing,
        Expression,
        Field,
        FieldCalculated,
        FieldRelatedCondition,
        Filter,
        FullTextIndex,
        Generic,
        Index,
        IsMandatory,
        JsonText,
        Menu,
        None,
        Other,
        Others,
        PrimaryKey,
        ReadOnly,
        Required,
        Table,
    }

    public static class SystemSettingsNames
    {
        public const string MSSQLServer = "MSSQLServer";
        public const string DefaultFullTextLanguage = "DefaultFullTextLanguage";
        public const string SoftLock = "SoftLock";
        /// <summary>
        /// For APIKey, NamedUserConfig, PrivilegedUserConfig, NonPrivilegedUserConfig and
        /// MRIBusinessObjectGrid, the member name differs from the string value it holds.
        /// </summary>
        public const string APIKey = "SoftAccountLockingAPIKey";
        public const string SoftLockAttempts = "SoftLockAttempts";
        public const string HardLockAttempts = "HardLockAttempts";
        public const string SoftLockPeriod = "SoftLockPeriod";
        public const string SoftAccountLockingEnabled = "SoftAccountLockingEnabled";
        public const string ConcurrentSession = "ConcurrentSession";
        public const string NamedUserConfig = "NamedUser";
        public const string PrivilegedUserConfig = "PrivilegedUser";
        public const string NonPrivilegedUserConfig = "NonPrivilegedUser";
        public const string Browser = "Browser";
        public const string EnableFraming = "EnableFraming";
        public const string BusinessObject = "BusinessObject";
        public const string MaxFieldsNumber = "MaxFieldsNumber";
        public const string MRIBusinessObjectGrid = "MRI.BusinessObject.Grid";
        public const string DefaultSavedSearch = "DefaultSavedSearch";
        public const string DefaultSavedSearch_ByLastModDateTime = "ByLastModDateTime";
    }

    /// <summary>
    /// Provides message levels in the server log.
    /// </summary>
    public enum MessageLevels
    {
        /// <summary>
        /// Group is 0 and Normal is 1, so Full and Metadata follow as 2 and 3.
        /// </summary>
        Group = 0x0,
        Normal = 0x1,
        Full,
        Metadata,
        /// <summary>
        /// PublicMetadataType aliases Metadata at 3, so turning the value 3 back into text may
        /// yield either name.
        /// </summary>
        PublicMetadataType = Metadata,
    }

    /// <summary>
    /// Flags with separate bits 1, 2, 4 and 8 so qualifiers combine; for example Language | Current
    /// is 5, and no member is named for 0.
    /// </summary>
    [Flags]
    public enum SelectorQualifierType
    {
        Language = 1, Original = 2, Current = 4, Neutral = 8
    }

    /// <summary>
    /// Used to describe the type of symmetric key.
    /// </summary>
    public enum SymmetricKeyType
    {
        /// <summary>
        /// DES is 0 and the rest count up to AES at 4; Aes aliases AES, so both names parse to 4.
        /// </summary>
        DES = 0,
        RC2,
        Rijndael,
        TripleDES,
        AES,
        Aes = AES,
    }
}
