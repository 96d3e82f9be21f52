/*
 * Registers a group of expression functions in the shared static Functions table, and provides the
 * ways that table is read: lookup, filtering by context, and evaluation. AddExpressionFunctionImpl
 * fills Functions. FindFunction, FindFunctionImpl, IsSupportedFunction and GetSupportedFunctions
 * then query it, and all of them hide entries whose Visibility is None unless the caller asks for
 * them. EvalFunction is the runtime path: it resolves a FunctionNode's name in Functions, checks
 * the argument count, evaluates each argument node through ExpressionEval.GetNodeValue and passes
 * the resulting array to the entry's Eval. The private helpers format values, check modules and
 * named licenses, compute session-local date boundaries, read optional arguments and pull one
 * field out of a JSON string. Because Functions is static state shared by every method here,
 * lookups only see the names registered by the time they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Timers;
using System.Web;
using System.Linq.Expressions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Configurations;
using DataLayer.Context.Contract;
using DataLayer.Deployment;
using DataLayer.Exceptions;
using DataLayer.Expressions.Constants;
using DataLayer.Expressions.Contract;
using DataLayer.Logging;
using DataLayer.Modularization;
using DataLayer.Security;
using DataLayer.ThreadManagement;
using DataLayer.VirtualMachine;
using HeroUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using static DataLayer.ExpressionFunction;

namespace DataLayer.Expressions
{
  /// <remarks>
  /// External functions have signatures of the form
  /// func(List&lt;object&gt; args, IExpressionEvalContext ec)
  /// where args are the value [nodes] of any arguments the function takes; if the function is defined as taking N
  /// arguments, args is guaranteed to have N entries.
  /// </remarks>
  public static partial class ExpressionFunctionImpl
  {
    /// <summary>
    /// Builds this part of the function table in a local dictionary and then copies it into the
    /// shared Functions table. Until this method runs, FindFunction, EvalFunction and the other
    /// lookups here do not know these names.
    /// </summary>
    private static void AddExpressionFunctionImpl()
    {
      // Comments in the literal group the entries: context-information getters, comment-category
      // and status choices built with Format.Prompt, entry-point constants whose lambda sets
      // DefaultArguments to one quoted literal, agreement and service-requirement constants,
      // date/time tokens, relative date functions, and Min/Max. The OrdinalIgnoreCase comparer
      // applies only while this literal is built. Two keys that differ only in case would make the
      // initializer's Add throw ArgumentException before anything reaches Functions.
      var functions = new Dictionary<string, FunctionImpl>(StringComparer.OrdinalIgnoreCase)
    {
      //------------------ Context Info -------------
      {"GetContextInfo", new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.ContextInfo, SignatureType.Object, RuleVariables.ContextInformationRelatedVariables.ContextInfo,
                                          FunctionInternalCategory.Miscellaneous, Category.SystemAndOtherTools, false,
                                          new[] { FunctionNames.VarNameDotCommentRecordId,FunctionNames.VarNameDotCompletedTasksExist, FunctionNames.VarNameDotCurrentComments, FunctionNames.VarNameDotCurrentPublicComments, FunctionNames.VarNameDotCurrentRepliedComments, FunctionNames.VarNameDotCurrentPrivateComments,FunctionNames.VarNameDotCurrentMaskedComments,FunctionNames.VarNameDotCurrentCommentCategory,FunctionNames.VarNameDotCurrentCommentDetails,FunctionNames.VarNameDotAttachmentRecordId,FunctionNames.VarNameDotQuickPhrasesExist,FunctionNames.VarNameDotRecordId,FunctionNames.VarNameDotRecordIdValid,FunctionNames.VarNameDotFieldValues, FunctionNames.VarNameDotActions, FunctionNames.VarNameDotTemplates, FunctionNames.VarNameDotIncidentTemplates, FunctionNames.VarNameDotMacros, FunctionNames.VarNameDotQuickActions, FunctionNames.VarNameDotTabSets,
                                                    FunctionNames.VarNameDotAdvancedDisplaySections, FunctionNames.VarNameDotAdvancedDisplaySectionsExist, FunctionNames.VarNameDotOptionalFields, FunctionNames.VarNameDotOptionalFieldsExist, FunctionNames.VarNameDotNotes, FunctionNames.VarNameDotNotesExist, FunctionNames.VarNameDotCalendars, FunctionNames.VarNameDotCalendarsExistVariable, FunctionNames.VarNameDotEscalationLifetimeUnits, FunctionNames.VarNameDotEscalationLifetimeUnitsExist, FunctionNames.VarNameDotSchedules, FunctionNames.VarNameDotSchedulesExist, FunctionNames.VarNameDotAdditionalInformation, FunctionNames.VarNameDotDataExists, FunctionNames.VarNameDotTabs, FunctionNames.VarNameDotTabsExist, FunctionNames.VarNameDotPostVariables, FunctionNames.VarNameDotPostVariablesExist, FunctionNames.VarNameDotPostVariableValues, FunctionNames.VarNameDotTableName, FunctionNames.VarNameDotContactSite,
                                                    FunctionNames.VarNameDotExternalLink, FunctionNames.VarNameDotExternalLinkExists, FunctionNames.VarNameDotSessionCustomAttributes,FunctionNames.VarNameDotSessionCustomAttributesExist,FunctionNames.VarNameDotActionProperties,FunctionNames.VarNameDotActionPropertiesExist, FunctionNames.VarNameDotRecordInConflict, FunctionNames.VarNameDotMessageToDisplay, FunctionNames.VarNameDotMessageToDisplayExist,
                                                    FunctionNames.VarNameDotSelectedCustomDetailsRow, FunctionNames.VarNameDotSelectedCustomDetailsRowExist, "GetContextInfo" }, DesignerVisibility.None, ImplementationScope.Server) },
      {"GetContextInfoTables", new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.List, SignatureType.Object, RuleVariables.ContextInformationRelatedVariables.ContextInfoTables, FunctionInternalCategory.Miscellaneous, Category.SystemAndOtherTools, false, new[] { FunctionNames.VarNameDotContextInfoTablesAction, FunctionNames.VarNameDotContextInfoTablesCustomerTable, FunctionNames.VarNameDotContextInfoTablesIncidentTable, FunctionNames.VarNameDotContextInfoTablesNotesTable, FunctionNames.VarNameDotContextInfoTablesOrgTable, FunctionNames.VarNameDotContextInfoTablesPrimaryTable }, DesignerVisibility.None, ImplementationScope.Server) },
      {"GetContextInfoActions", new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.ContextInfo, SignatureType.Object, RuleVariables.ContextInformationRelatedVariables.ContextInfoActions,
                                                 FunctionInternalCategory.Miscellaneous, Category.SystemAndOtherTools, false, new[] { "GetContextInfoActions" }, DesignerVisibility.None, ImplementationScope.Server) },
      {"GetContextInfoField", new FunctionImpl (TypeDescriptor.String, 1, 1, Is.Value, SignatureType.String, RuleVariables.ContextInformationRelatedVariables.GetContextInfoField ,"Miscellaneous", "System and Other Tools", true, new[] { RuleVariables.ContextInformationRelatedVariables.GetContextInfoField }, DesignerVisibility.None, ImplementationScope.Server) },
      {"GetRemoteFieldValue", new FunctionImpl (TypeDescriptor.String, 3, 4, Is.String, SignatureType.String, RuleVariables.ContextInformationRelatedVariables.GetRemoteFieldValue) },
      {"GetDashboardValue", new FunctionImpl (TypeDescriptor.String, 0, 0, Is.String, SignatureType.Unknown, RuleVariables.ContextInformationRelatedVariables.GetDashboardValue) },
      {FunctionNames.EmptyDateTimeFunction, new FunctionImpl (TypeDescriptor.Object, 0, 0, "Value Functions", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.Reports | DesignerVisibility.LinqServerFilter, ImplementationScope.Server) },
      {VariableNames.VarNameCommentCategoryApproval, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentCategoryApproval, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentCategoryCustomer, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentCategoryCustomer, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentCategoryExternal, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentCategoryExternal, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentCategoryInternal, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentCategoryInternal, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentCategoryInventory, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentCategoryInventory, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentCategoryLogging, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentCategoryLogging, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameChangeStatusCustomerAppToCustomerNA, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameChangeStatusCustomerAppToCustomerNA, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameChangeStatusCustomerApplicationSlaSuspend, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameChangeStatusCustomerApplicationSlaSuspend, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameChangeStatusCustomerGeneralSlaResume, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameChangeStatusCustomerGeneralSlaResume, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameChangeStatusOwnershipSlaPause, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameChangeStatusOwnershipSlaPause, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameChangeTypeFollowUp, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameChangeTypeFollowUp, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCompletionTypeClosed, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCompletionTypeClosed, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCompletionTypeFailure, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCompletionTypeFailure, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCompletionTypeSuccessful, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCompletionTypeSuccessful, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNamePersonalInformationIdType, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNamePersonalInformationIdType, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentTypeChangeApproval, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentTypeChangeApproval, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentTypeChangeSchedule, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentTypeChangeSchedule, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentTypeCompletionCode, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentTypeCompletionCode, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentTypeFile, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentTypeFile, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCommentTypeTimeBooking, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCommentTypeTimeBooking, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameCurrentlyLinkedField, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, RuleVariables.CurrentlyLinkedField, "Miscellaneous", "System and Other Tools", true, new[] { RuleVariables.CurrentlyLinkedField}, DesignerVisibility.None, ImplementationScope.Browser) },
      {VariableNames.VarNameCustomerTab, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameCustomerTab, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameDatesTab, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameDatesTab, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameEscalationAction, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameEscalationAction, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameEscalationAssignToOwner, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameEscalationAssignToOwner, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameEscalationTime, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameEscalationTime, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameExternalStatusGeneral, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameExternalStatusGeneral, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameExternalStatusSuspend, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameExternalStatusSuspend, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameImpactElse, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameImpactElse, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameImpactNo, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameImpactNo, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameImpactNonUser, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameImpactNonUser, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameImpactYes, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameImpactYes, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameInternalStatusCustomerSuspend, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameInternalStatusCustomerSuspend, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameInternalStatusDefinitionEnd, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameInternalStatusDefinitionEnd, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameInternalStatusDefinitionResume, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameInternalStatusDefinitionResume, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameInternalStatusDefinitionSuspend, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameInternalStatusDefinitionSuspend, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameInternalStatusOwnershipSuspend, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameInternalStatusOwnershipSuspend, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameInternalStatusReset, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameInternalStatusReset, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameMaintenanceEscalationClosed, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameMaintenanceEscalationClosed, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameMaintenanceEscalationInformation, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameMaintenanceEscalationInformation, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameOtherChangeActionLog, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameOtherChangeActionLog, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameOwnerTab, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameOwnerTab, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameScheduleDays, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameScheduleDays, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameScheduledMaintenancePlanning, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameScheduledMaintenancePlanning, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameServiceLevelAvailability, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameServiceLevelAvailability, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      {VariableNames.VarNameServiceLevelMessage, new FunctionImpl (TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.String, Format.Prompt(VariableNames.VarNameServiceLevelMessage, TypeDescriptor.String), "Common Column Choices", Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },

      // Entry Points
      {"GetEntryPoints", new FunctionImpl (TypeDescriptor.Object, 0, 0, S._S("Entry Points"), "Get Entry Points", DesignerVisibility.None) },
      {
        EntryPointNames.SR_EntryPointFromCall, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromCall"), S._S("Service Requests"), S._S("Entry Points"),
                                                                TestExtensionArguments.FilterColumn(new List<string>() {NameMapping.Table.Incident},p=>{p.DefaultArguments = new[] { UU.QuoteString("Phone Call")};}), DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromEmail, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Incident.EntryPoint.Email), S._S("Service Requests"), S._S("Entry Points"),
                                                                   (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("Email")},
                                                                   DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromWeb, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromWeb"), S._S("Service Requests"), S._S("Entry Points"),
                                                                (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("WEB")},
                                                                DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromSlm, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromSlm"), S._S("Service Requests"), S._S("Entry Points"),
                                                                 (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("SLM")},
                                                                 DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromFax, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromFax"), S._S("Service Requests"), S._S("Entry Points"),
                                                                (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("Fax")},
                                                                DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromRemedyImport, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromRemedyImport"), S._S("Service Requests"), S._S("Entry Points"),
                                                                          (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("RemedyImport")},
                                                                          DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromVoicemail, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromVoicemail"), S._S("Service Requests"), S._S("Entry Points"),
                                                                      (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("Voicemail")},
                                                                      DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromLng, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromLNG"), S._S("Service Requests"), S._S("Entry Points"),
                                                                (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("LNG")},
                                                                DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromTmsLove, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromTMSLove"), S._S("Service Requests"), S._S("Entry Points"),
                                                                    (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("TMS_LOVE")},
                                                                    DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromSmsAuto, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromSMSAuto"), S._S("Service Requests"), S._S("Entry Points"),
                                                                    (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("SMS/MMS")},
                                                                    DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromSmsSelf, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromSMSSelf"), S._S("Service Requests"), S._S("Entry Points"),
                                                                    (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("SMS")},
                                                                    DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromZih, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromZIH"), S._S("Service Requests"), S._S("Entry Points"),
                                                                (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("ZIH")},
                                                                DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromVivaRequest, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromVivaRequest"), S._S("Service Requests"), S._S("Entry Points"),
                                                                        (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("Viva Request")},
                                                                        DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromMsTeamsRequest, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromMsTeamsRequest"), S._S("Service Requests"), S._S("Entry Points"),
                                                                        (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("MsTeams Request")},
                                                                        DesignerVisibility.None)
      },
      {EntryPointNames.SR_EntryPointFromChatBot, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("SR_EntryPointFromChatBot"), S._S("Service Requests"), S._S("Entry Points"),
                                                                        (a, b) => a.DefaultArguments = new[] { UU.QuoteString("ChatBot") },
                                                                        DesignerVisibility.None)
      },
      {EntryPointNames.ADM_EntryPointManual, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("ADM_EntryPointManually"),S._S("Administration Management"), S._S("Entry Points"),
                                                               (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("Manual")},
                                                               DesignerVisibility.None)
      },
      {EntryPointNames.ADM_EntryPointImport, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("ADM_EntryPointImport"),S._S("Administration Management"), S._S("Entry Points"),
                                                               (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("Import")},
                                                               DesignerVisibility.None)
      },
      {EntryPointNames.ADM_EntryPointFromGlobalAddressBook, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("ADM_EntryPointGAB"),S._S("Administration Management"), S._S("Entry Points"),
                                                                              (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("GAB")},
                                                                              DesignerVisibility.None)
      },
      {EntryPointNames.ADM_EntryPointFromLdapQuery, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v("ADM_EntryPointLDAP"),S._S("Administration Management"), S._S("Entry Points"),
                                                                      (a,b)=>a.DefaultArguments = new[] { UU.QuoteString("LDAP")},
                                                                      DesignerVisibility.None)
      },

      {"GetContextPageVar", new FunctionImpl (TypeDescriptor.Object, 1, 2, Is.Value, SignatureType.String, v(FunctionNames.GetContextPageVarFunctionSignature) ,"Miscellaneous", "System and Other Tools", false, new[] { FunctionNames.GetContextPageVarFunctionSignature }, DesignerVisibility.None, ImplementationScope.Server) },

      //------------------ Context Info end -------------

      // Agreement strings
      {
        VariableNames.SR_CustomerCommunication, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String,
                                                                  v(MagicId.Agreement.CommunicationRestoreTowardsCustomer), S._S("Service Requirements"),
                                                                  S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.SR_SupplierCommunication, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String,
                                                                  v(MagicId.Agreement.CommuncationWithSupplier), S._S("Service Requirements"),
                                                                  S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.SR_CommunicationGuarantees, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String,
                                                                    v(MagicId.Agreement.CommunicationTowardsAux), S._S("Service Requirements"),
                                                                    S._S("Output"), true, DesignerVisibility.None)
      },
      {VariableNames.SR_ServiceLevel, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevel), S._S("Service Requirements"), S._S("Output"), true, DesignerVisibility.None) },
      {
        VariableNames.ADM_CoverageGuarantees, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String,
                                                                v(MagicId.Agreement.CoverageTowardsAux), S._S("Service Requirements"), S._S("Output"), true,
                                                                DesignerVisibility.None)
      },
      { VariableNames.SR_ResolutionContactSiteFromPhysicalDimension, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.PhysicalContactSite.ResolutionContactSiteFromPhysicalDimension), "Service Requests", "Service Desk Configuration", true, DesignerVisibility.None) },
      { VariableNames.SR_ResolutionSiteFromPhysicalDimension, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.PhysicalContactSite.ResolutionSiteFromPhysicalDimension), "Service Requests", "Service Desk Configuration", true, DesignerVisibility.None) },

      { VariableNames.SR_ServiceCatalogChangeSubmission, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.ServiceCatalog.ServiceCatalogChangeRequestSubmission), S._S("Service Requirements"), S._S("Output"), true, DesignerVisibility.None) },
      { VariableNames.SR_CommentCategoryInternal, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.ServiceCatalog.ServiceCatalogFileInternal), S._S("Service Requirements"), S._S("Output"), true, DesignerVisibility.None) },
      {
        VariableNames.SR_ServiceLevelSequencingSla, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevelSequencing), S._S("Service Requirements"), S._S("Output"), true,
                                                                      DesignerVisibility.None)
      },
      {
        VariableNames.SR_ServiceLevelSequencingSlaCustomer, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevelSequencingCustomer), S._S("Service Requirements"),
                                                                              S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.SR_ServiceLevelSequencingSlaDisplay, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevelSequencingDisplay), S._S("Service Requirements"),
                                                                             S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.SR_ServiceLevelSequencingSlaOwnership, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevelSequencingOwnership), S._S("Service Requirements"),
                                                                               S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.SR_ServiceLevelSequencingSlaExternal, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevelSequencingExternal), S._S("Service Requirements"),
                                                                              S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.ADM_ServiceLevelSequencing, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.ServiceLevel), S._S("Service Requirements"), S._S("Output"), true,
                                                                    DesignerVisibility.None)
      },
      {
        VariableNames.CR_BusinessProcessChangeApproval, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.BusinessProcessOnChangeApproval), S._S("Service Requirements"),
                                                                          S._S("Output"), true, DesignerVisibility.None)
      },
      {
        VariableNames.CR_BusinessProcessChangeApprovalPhysicalContactSite, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.BusinessProcessOnChangeApprovalPhysicalContactSite), S._S("Service Requirements"),
                                                                          S._S("Output"),false, DesignerVisibility.None)
      },
      {VariableNames.Aux_ChangeDefaultApprovalAgreemtFive, new FunctionImpl (TypeDescriptor.String, 0, 0, Is.ConstString, SignatureType.String, v(MagicId.Agreement.DefaultApprovalAgreementForAuxiliary5), S._S("Service Requirements"), S._S("Output"), true, DesignerVisibility.None) },

      // Datetime Constants
      {"Year", new FunctionImpl(TypeDescriptor.String, 0, 0, Is.Value, SignatureType.String, v(StringConstants.tok), TokenConstants.DesignerCategoryDateTimeValues, TokenConstants.FunctionCategoryConstantStringsAndValues, new[] { StringConstants.tok }) },
      {"Month", new FunctionImpl(TypeDescriptor.String, 0, 0, Is.Value, SignatureType.String, v(StringConstants.tom), TokenConstants.DesignerCategoryDateTimeValues, TokenConstants.FunctionCategoryConstantStringsAndValues, new[] { StringConstants.tom }) },
      {"Day", new FunctionImpl(TypeDescriptor.String, 0, 0, Is.Value, SignatureType.String, v(StringConstants.tod), TokenConstants.DesignerCategoryDateTimeValues, TokenConstants.FunctionCategoryConstantStringsAndValues, new[] { StringConstants.tod }) },
      {"EndOfMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, Is.Value, SignatureType.String, v(StringConstants.eom), TokenConstants.DesignerCategoryDateTimeValues, TokenConstants.FunctionCategoryConstantStringsAndValues, new[] { StringConstants.eom }) },
      {"EndOfYear", new FunctionImpl(TypeDescriptor.String, 0, 0, Is.Value, SignatureType.String, v(StringConstants.eoy), TokenConstants.DesignerCategoryDateTimeValues, TokenConstants.FunctionCategoryConstantStringsAndValues, new[] { StringConstants.eoy }) },
      {"LastDateTimeValue", new FunctionImpl(TypeDescriptor.Object, 0, 0, Is.Value, SignatureType.Unknown, v("LastDateTimeValue"), TokenConstants.DesignerCategoryDateTimeValues, TokenConstants.FunctionCategoryConstantStringsAndValues) },
      { "ThisHour", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "DayAfterTomorrow", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "Tomorrow", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "Today", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "Yesterday", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "DayBeforeYesterday", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "LastHour", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "ThisWeek", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "ThisMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "ThisYear", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "NextWeek", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "NextMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "LastWeek", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "LastMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetStartOfThisYear", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetEndOfThisYear", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetStartOfPreviousMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetStartOfThisMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetEndOfThisMonth", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetStartOfNextYear", new FunctionImpl(TypeDescriptor.String, 0, 0, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetLastDays", new FunctionImpl(TypeDescriptor.String, 1, 1, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },
      { "GetLastMonths", new FunctionImpl(TypeDescriptor.String, 1, 1, S._S("Relational DateTime Functions"), Category.AllFunctions, DesignerVisibility.DataSegregation | DesignerVisibility.Ldap | DesignerVisibility.LinqServerFilter) },

      {"SR_PhoneAreaCode", new FunctionImpl(TypeDescriptor.Object, 0, 0, v("SR_PhoneAreaCode") , TokenConstants.DesignerCategoryServiceRequests, TokenConstants.FunctionCategoryConstantStringsAndValues, true)},

      // Numeric
      { "Min", new FunctionImpl(TypeDescriptor.Numeric, 2, 2, Is.NumericToNumeric, SignatureType.Decimal, new ExpressionFunction.SpecialEvalImplementation(Min), RuleVariables.TriState.Unknown,FunctionInternalCategory.NumericFunctions,TokenConstants.FunctionCategoryNumericFunction, new[] { "min","numeric" },DesignerVisibility.None, ImplementationScope.Browser)},
      { "Max", new FunctionImpl(TypeDescriptor.Numeric, 2, 2, Is.NumericToNumeric, SignatureType.Decimal, new ExpressionFunction.SpecialEvalImplementation(Max), RuleVariables.TriState.Unknown,FunctionInternalCategory.NumericFunctions,TokenConstants.FunctionCategoryNumericFunction, new[] { "max","numeric" },DesignerVisibility.None, ImplementationScope.Browser)}
    };
      // Entries are copied one at a time with Functions.Add rather than by replacing Functions, so
      // whatever Functions already holds is kept. A clash with an existing name is decided by
      // Functions' own Add.
      foreach (var function in functions)
      {
        // The key is the name that EvalFunction and the Find methods look up. The value carries
        // the result type, argument bounds, visibility and scope that the filters below test.
        Functions.Add(function.Key, function.Value);
      }
    }

    /// <summary>
    /// Finds function with the given name; if found, returns its <see cref="ExpressionFunction.FunctionInfo">info record</see> or null
    /// otherwise. Returned info record excludes any private information - like a reference to the implementing function - so
    /// can be safely passed back to the UI, for instance.
    /// </summary>
    /// <param name="includeHiddenFunctions">When enabled, include the private functions that are not visible to the users</param>
    public static ExpressionFunction.FunctionInfo FindFunction(string functionName,bool includeHiddenFunctions = false)
    {
      // Only read after TryGetValue has succeeded, because the && in the return expression
      // short-circuits on a miss.
      FunctionImpl result;
      // Returns a new FunctionInfo only when the name exists and the entry is either visible
      // (Visibility not None) or hidden entries were requested. GetContextInfo is registered with
      // DesignerVisibility.None, so FindFunction("GetContextInfo") returns null while
      // FindFunction("GetContextInfo", true) returns its record. The copy carries the validator,
      // scope, deprecation and notes, but not Category or argument details, which only
      // GetSupportedFunctions fills.
      return Functions.TryGetValue(functionName,out result) &&
             (result.Visibility != DesignerVisibility.None || includeHiddenFunctions) ? new ExpressionFunction.FunctionInfo
      {
        Name = functionName,
        ResultType = result.ResultType,
        MinimumArgumentCount = result.MinimumArgumentCount,
        MaximumArgumentCount = result.MaximumArgumentCount,
        Validator = result.Validator,
        Visibility = result.Visibility,
        Scope = result.Scope,
        Deprecation = result.Deprecation,
        Notes = result.Notes
      } : null;
    }

    /// <summary>
    /// Finds function implementation with the given name.
    /// </summary>
    /// <param name="includeHiddenFunctions">When enabled, include the private functions that are not visible to the users</param>
    public static FunctionImpl FindFunctionImpl(string functionName,bool includeHiddenFunctions=false)
    {
      // Starts as null so that a failed lookup and a hidden entry both end in a null return.
      FunctionImpl result = null;

      // TryGetValue leaves result null on a miss, so an unknown name falls through to the final
      // return with no separate check.
      Functions.TryGetValue(functionName, out result);
      // Same hiding rule as FindFunction, but the caller gets the live FunctionImpl, including its
      // evaluation delegate, instead of a copy without private parts.
      if (result != null && result.Visibility == DesignerVisibility.None && !includeHiddenFunctions)
      {
        // The entry exists but is hidden, and the caller did not opt in to hidden entries.
        return null;
      }
      // Either the registered implementation or null for an unknown name.
      return result;
    }

    /// <summary>
    /// Answers whether one name may be used in the given context. A name passes only if it exists,
    /// is not deprecated, is not hidden and carries the designer flag for the context: ActionEditor
    /// for QuickAction, Search for Search, DataSegregation for DataSegregation and Reports for
    /// Report. Any accepts every visible, non-deprecated function. Every other context, for example
    /// BusinessRule, Client or Server, gives false here, even though GetSupportedFunctions has
    /// rules for those contexts.
    /// </summary>
    internal static bool IsSupportedFunction(string functionName, ExpressionFunction.EvalContext context = ExpressionFunction.EvalContext.Any)
    {
      // Only set when the lookup succeeds; it is read only after the && chain has passed
      // TryGetValue.
      FunctionImpl functionInfo;
      // The null test comes first because Dictionary.TryGetValue throws ArgumentNullException on a
      // null key. "Today" is registered with DataSegregation, Ldap and LinqServerFilter, so, when
      // not marked deprecated, it is supported for DataSegregation and Any but not for Search,
      // Report or QuickAction.
      return functionName != null && Functions.TryGetValue(functionName, out functionInfo) && functionInfo.Deprecation != ExpressionFunction.FunctionInfo.DeprecationStatus.IsDeprecated &&
             functionInfo.Visibility != DesignerVisibility.None && (
      (context == ExpressionFunction.EvalContext.QuickAction && functionInfo.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.ActionEditor)) ||
      (context == ExpressionFunction.EvalContext.Search && functionInfo.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Search)) ||
      (context == ExpressionFunction.EvalContext.DataSegregation && functionInfo.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.DataSegregation)) ||
      (context == ExpressionFunction.EvalContext.Report && functionInfo.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Reports)) ||
      context == ExpressionFunction.EvalContext.Any);
    }

    /// <summary>
    /// Gets all function info supported in the context.
    /// </summary>
    /// <param name="context">The function evaluation</param>
    /// <param name="checkScope">If True, then the result is filtered on the ImplementationScope</param>
    public static List<ExpressionFunction.FunctionInfo> GetSupportedFunctions(ExpressionFunction.EvalContext context
                                                                       = ExpressionFunction.EvalContext.Any,
                                                                       bool checkScope=false)
    {
      // Filters the whole table in one pass. It applies the same deprecated and hidden exclusions
      // as IsSupportedFunction, then a rule per context. QuickAction, Search, DataSegregation,
      // Report and BusinessRule (RuleEditor) each need their flag. InternalServices, Client and
      // Server drop anything with the Ldap flag, and Client with checkScope also needs Browser
      // scope. Ldap, Mobile and Any keep everything left. So "Today" is listed for
      // DataSegregation, Ldap, Mobile and Any, but not for Client, Server or InternalServices.
      return Functions.Where(f => f.Value.Deprecation != ExpressionFunction.FunctionInfo.DeprecationStatus.IsDeprecated
                         && f.Value.Visibility != DesignerVisibility.None && (
      (context == ExpressionFunction.EvalContext.QuickAction && f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.ActionEditor)) ||
      (context == ExpressionFunction.EvalContext.Search && f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Search)) ||
      (context == ExpressionFunction.EvalContext.DataSegregation && f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.DataSegregation)) ||
      (context == ExpressionFunction.EvalContext.Report && f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Reports)) ||
      (context == ExpressionFunction.EvalContext.BusinessRule && f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.RuleEditor)) ||

      // not in Ldap
      (context == ExpressionFunction.EvalContext.InternalServices && !f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Ldap)) ||
      (context == ExpressionFunction.EvalContext.Client &&
       (!f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Ldap) &&
        (!checkScope || f.Value.HasImplementationScope(ExpressionFunction.ImplementationScope.Browser)))) ||
      (context == ExpressionFunction.EvalContext.Server && !f.Value.HasDesignerVisibility(ExpressionFunction.DesignerVisibility.Ldap)) ||
      //only in Ldap Or Mobile
      context == ExpressionFunction.EvalContext.Ldap || context == ExpressionFunction.EvalContext.Mobile ||
      //ALL
      context == ExpressionFunction.EvalContext.Any))
      .Select(f =>
                         new ExpressionFunction.FunctionInfo
                         {
                           Name = f.Key,
                           ResultType = f.Value.ResultType,
                           MinimumArgumentCount = f.Value.MinimumArgumentCount,
                           MaximumArgumentCount = f.Value.MaximumArgumentCount,
                           Category = f.Value.Category,
                           RequiresBOContext = f.Value.RequiresBOContext,
                           ArgumentBasicDetails = f.Value.ArgumentBasicDetails
                         }).ToList();

    }

    /// <summary>
    /// Returns the names of all implemented functions, with an appropriate FunctionInfo for each one.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string,ExpressionFunction.FunctionInfo>> FunctionInfo =>
      Functions.ToDictionary(p => p.Key, p => (ExpressionFunction.FunctionInfo)p.Value);

    /// <summary>
    /// <para><b>Unique:</b> True</para>
    /// <para><b>Manual:</b> False</para>
    /// </summary>
    internal static object Add(object sA, object sB, IExpressionEvalContext ec)
    {
      // Numeric addition wins whenever the ToString text of both operands parses as a decimal, so
      // the strings "2" and "3" give the decimal 5, not "2,3". Parsing uses decimal.TryParse with
      // the current culture. Both operands must be non-null, because ToString is called on each.
      if (decimal.TryParse(sA.ToString(),out decimal valA) && decimal.TryParse(sB.ToString(), out decimal valB))
      {
        // The sum is a decimal whatever the input types were: "1.5" plus the integer 2 gives 3.5m.
        return valA + valB;
      }
      else if (sA is decimal && ((decimal)sA == decimal.Zero) && sB is string)
      {
        // Reached only when sB did not parse as a number. A zero decimal on the left followed by
        // text yields the text itself, so Add(0m, "abc") returns "abc". Add(0m, "7") never gets
        // here, because the first branch already returns 7.
        return sB.ToString();
      }
      // A string on the left whose partner is not numeric turns into a comma-separated list
      // instead of arithmetic.
      if (sA is string)
      {
       // Add("a", "b") gives "a,b". An empty right side leaves the left unchanged, so Add("a", "")
       // gives "a" rather than "a,".
       return string.IsNullOrEmpty(sB.ToString())?sA.ToString():sA.ToString() + "," + sB.ToString();
      }
      // Everything else, such as a non-zero decimal with text or a DateTime with a number, goes to
      // the general binary Plus evaluator with the same context.
      return ExpressionEval.GetBinaryNodeValue(ExpressionMetaData.BinaryOp.Plus, sA, sB, ec);
    }

    /// <summary>
    /// <para><b>Unique:</b> True</para>
    /// <para><b>Manual:</b> False</para>
    /// </summary>
    internal static object Min(object sA, object sB, IExpressionEvalContext ec)
    {
      // The check runs on both operands before delegating, and any string is rejected. A
      // numeric-looking string such as "5" throws here, unlike in Add, which parses it.
      if (sA is string || sB is string)
        throw new Exception("This operation is not supported for strings.");
      // Comparison and any type coercion are left to the shared binary-operator evaluator with
      // BinaryOp.Min. This is the method the "Min" entry above wires in through
      // SpecialEvalImplementation.
      return ExpressionEval.GetBinaryNodeValue(ExpressionMetaData.BinaryOp.Min, sA, sB, ec);
    }

    /// <summary>
    /// <para><b>Unique:</b> True</para>
    /// <para><b>Manual:</b> False</para>
    /// </summary>
    internal static object Max(object sA, object sB, IExpressionEvalContext ec)
    {
      // Same string rejection as Min, applied before any comparison is tried.
      if (sA is string || sB is string)
        throw new Exception("This operation is not supported for strings.");
      // Delegates to the shared evaluator with BinaryOp.Max. The "Max" entry registers this method
      // through SpecialEvalImplementation.
      return ExpressionEval.GetBinaryNodeValue(ExpressionMetaData.BinaryOp.Max, sA, sB, ec);
    }

    /// <summary>
    /// Evaluates a function, fn, in the context, ec.
    /// </summary>
    /// <param name="fn">The expression node.</param>
    /// <param name="ec">The expression evaluation context to evaluate the node in.</param>
    internal static object EvalFunction(FunctionNode fn, ExpressionEvalContext ec,
                                        ExpressionEvals expressionEvals = null)
    {
      // The name goes straight to Functions with no visibility or deprecation filter, so hidden
      // entries such as GetContextInfo can still be evaluated here.
      if (!Functions.TryGetValue(fn.FunctionName, out var fimpl))
      {
        // The message names the rule being evaluated when ec.RuleName is set, and otherwise uses
        // the word expression.
        throw new ExpressionException(S._E("Error when evaluating {0}: Unimplemented function: {1}.",
                                                   !string.IsNullOrEmpty(ec.RuleName) ? ec.RuleName : "expression",
                                                   fn.FunctionName));
      }

      // check no. of args
      if (fimpl.MaximumArgumentCount < 0)
      {
        // A negative maximum marks an open-ended argument list, so only the lower bound is
        // enforced. A function with minimum 2 called with 1 argument reports "Expected 2 or more;
        // got 1."
        if (fimpl.MinimumArgumentCount > fn.Arguments.Count)
        {
          throw new ExpressionException(S._E(
                                           "Error when evaluating {0}: Wrong number of arguments passed to function {1}. Expected {2} or more; got {3}.",
                                           !string.IsNullOrEmpty(ec.RuleName) ? ec.RuleName : "expression",
                                           fn.FunctionName, fimpl.MinimumArgumentCount, fn.Arguments.Count));
        }
      }
      else if (fimpl.MinimumArgumentCount > fn.Arguments.Count || fimpl.MaximumArgumentCount < fn.Arguments.Count)
      {
        // Bounded functions fail when the count is outside the inclusive range. When both bounds
        // are equal the message states a single number: a function with minimum and maximum 1
        // called with none reports "Expected 1; got 0."
        if (fimpl.MinimumArgumentCount == fimpl.MaximumArgumentCount)
        {
          throw new ExpressionException(S._E(
                                           "Error when evaluating {0}: Wrong number of arguments passed to function {1}. Expected {2}; got {3}.",
                                           !string.IsNullOrEmpty(ec.RuleName) ? ec.RuleName : "expression",
                                           fn.FunctionName, fimpl.MinimumArgumentCount, fn.Arguments.Count));
        }

        // A real range reports both ends: a function with minimum 3 and maximum 4 called with 2
        // arguments reports "Expected 3 to 4; got 2."
        throw new ExpressionException(S._E(
                                         "Error when evaluating {0}: Wrong number of arguments passed to function {1}. Expected {2} to {3}; got {4}.",
                                         !string.IsNullOrEmpty(ec.RuleName) ? ec.RuleName : "expression",
                                         fn.FunctionName, fimpl.MinimumArgumentCount, fimpl.MaximumArgumentCount,
                                         fn.Arguments.Count));
      }
      // One slot per argument node, so after the checks above the array length always lies within
      // the function's allowed range. The implementation receives values by position, not by name.
      var args = new object[fn.Arguments.Count];
      for (int i = 0, l = fn.Arguments.Count; i < l; i++)
      {
        // A null argument node is passed on as null without being evaluated. GetObjectArg and
        // GetTextArg then return their default for that position.
        if (fn.Arguments[i] == null)
          args[i] = null;
        else
        {
          // Saves the context's current field type so it can be put back after this argument. ec
          // is shared by every argument and by the caller, so a change must not leak.
          string fieldType = ec.FieldType;
          //check the type of the argument of the function matched
          //with the corresponding argument from VariableNames
          if (i < fimpl.ArgumentTypes.Count() && fimpl.ArgumentTypes[i].Type == TypeDescriptor.DateTime
              && fn.Arguments[i].IsPromptFunc())
          {
            // Applies only when a declared type exists for this position, that type is DateTime
            // and the argument node is a prompt function. A variadic call can have more arguments
            // than ArgumentTypes entries, which the length check guards. The prompt is then
            // evaluated as a datetime field whatever the surrounding field type is.
            ec.FieldType = "datetime";
          }
          // Evaluates the node with the adjusted context. The default currency is passed as a
          // delegate, so the session lookup is only done when the delegate is invoked.
          // expressionEvals is forwarded unchanged.
          args[i] = ExpressionEval.GetNodeValue(fn.Arguments[i],ec,
                                      ()=>CurrencyController.DefaultCurrencyDelegate(ec.SessionContext),
                                      expressionEvals);
          // Restores the saved field type so the next argument and the caller see the original
          // value again.
          ec.FieldType = fieldType;
        }
      }
      // Every argument has been evaluated, left to right, before the implementation runs, so
      // entries receive values rather than expression nodes.
      return fimpl.Eval(args,ec);
    }

    /// <summary>
    /// Extension method used by EvalFunction. It is true only for function-call nodes whose name
    /// FunctionNames.IsPromptFunctionName accepts; literals and all other node kinds give false.
    /// </summary>
    public static bool IsPromptFunc(this IExpressionNode node)
    {
      // The Kind test comes first so that the cast to IFunctionNode is only made on function
      // nodes. The && short-circuit prevents an InvalidCastException on other node kinds.
      return node.Kind == ExpressionMetaData.NodeKind.Function &&
             FunctionNames.IsPromptFunctionName(((IFunctionNode) node).FunctionName);
    }

    /// <summary>
    /// Turns a runtime value into display text, choosing a branch by exact runtime type, so a
    /// subclass of a listed type only reaches the later branches. Dictionaries are tested with is
    /// and match any Dictionary&lt;string, object&gt;. Numeric precision applies only when
    /// precision is zero or more; a null precision counts as -1 and ends in plain ToString.
    /// </summary>
    private static string ValueToString(object o,int? precision, ISessionContext context = null)
    {
      // Null is checked before GetType, which would otherwise throw on it.
      if (o == null)
      {
        // Null stays null rather than becoming an empty string, so callers can tell a missing
        // value from empty text.
        return null;
      }
      string result;
      // Exact type equality is used rather than is checks, which matters for the numeric branches,
      // where int, double and decimal each have their own path.
      Type typeOfValue = o.GetType();
      if (typeOfValue == typeof(string))
      {
        // Strings are returned as they are, with no trimming or precision handling.
        result = (string)o;
      }
      else if (typeOfValue == typeof(Date))
      {
        // Date is formatted by its own ToString, with no session time-zone shift, unlike DateTime
        // below.
        result = ((Date)o).ToString();
      }
      else if (typeOfValue == typeof(DateTime))
      {
        // DateTime values are first shifted into the session's local time and then formatted with
        // DateTime.ToString for the current culture.
        result = DateTimeConversions.ToLocal((DateTime)o, context).ToString();
      }
      else if (typeOfValue == typeof(double) && (precision ?? -1) > -1)
      {
        // Fixed-point output with exactly precision decimals: 3.14159 with precision 2 gives
        // "3.14", and with precision 0 gives "3".
        result = FloatToString(o,precision.Value); // needed because some invariant cultures can result in thousand separators being ",", such causing parsing problems
      }
      else if (typeOfValue == typeof(decimal) && (precision ?? -1) > -1)
      {
        // Decimals use the same fixed-point pattern through DecimalToString: 1.234m with precision
        // 1 gives "1.2".
        result = DecimalToString(o,precision.Value);
      }
      else if(typeOfValue == typeof(int) && (precision ?? -1) > -1)
      {
        // Integers take the decimal path, so precision adds trailing zeros: 5 with precision 2
        // gives "5.00". Without precision the int reaches the final ToString and gives "5".
        result = DecimalToString(o, precision.Value);
      }
      else if (typeOfValue == typeof(ObjectDataValue))
      {
        // ObjectDataValue relies on its explicit string conversion, which decides the text.
        result = (string)(ObjectDataValue)o;
      }
      else if(typeOfValue == typeof(DataValue))
      {
        // DataValue is handled the same way through its own explicit string conversion.
        result = (string)(DataValue) o;
      }
      else if(typeOfValue == typeof (string[]))
      {
        // An empty array leaves the result as "" rather than null.
        result= "";
        // Elements are joined with ", ".
        foreach (string s in o as string[])
        {
          // The separator is added only once the result is non-empty, so leading empty strings
          // disappear: {"", "b"} gives "b", while {"a", "", "c"} gives "a, , c". A null element
          // behaves like an empty string.
          if (result.Length > 0)
            result += ", ";
          // Appending a null element adds nothing, because string concatenation treats null as
          // empty.
          result += s;
        }
      }
      else if (o is Dictionary<string, object> dictionary && dictionary.ContainsKey("Day") &&
               dictionary.ContainsKey("Month") && dictionary.ContainsKey("Year"))
      {
        // A dictionary with Day, Month and Year keys is read as a date, passed to Date in day,
        // month, year order. Each value is unboxed to int, so a value stored as another numeric
        // type, such as long, throws InvalidCastException.
        result = new Date((int) dictionary["Day"], (int) dictionary["Month"], (int) dictionary["Year"]).ToString();
      }
      else
      {
        // Everything else, including doubles and decimals without a precision, uses the type's own
        // ToString.
        result = o.ToString();
      }
      // The result is non-null here, because each branch above assigns text.
      return result;
    }
    private static string FloatToString(object numeric, int precision = 2)
    {
      // The format string is built as "F" plus the digit count, so precision 3 becomes "F3".
      return Convert.ToDouble(numeric).ToString("F" + precision.ToString());
    }

    /// <summary>
    /// Same as FloatToString but through decimal, so ints and decimals keep their exact digits
    /// before rounding to precision places. Values outside decimal's range make Convert.ToDecimal
    /// throw OverflowException.
    /// </summary>
    private static string DecimalToString(object numeric, int precision)
    {
      // Converts before formatting, so an int such as 7 with precision 1 prints as "7.0".
      return Convert.ToDecimal(numeric).ToString("F" + precision.ToString());
    }

    /// <summary>
    /// A module counts as enabled unless its name appears, ignoring case, in the disabled list that
    /// ModuleMetaDataFilter returns for the session. A name that is not listed at all is therefore
    /// reported as enabled.
    /// </summary>
    private static bool IsModuleEnabled(string moduleName, ISessionContext sessionContext)
    {
      // Null or empty names are never looked up.
      if (string.IsNullOrEmpty(moduleName))
      {
        // Treats a blank module name as disabled rather than enabled.
        return false;
      }
      // The disabled list is fetched on every call, and Any stops at the first match. For example,
      // "reports" matches a disabled entry "Reports" and gives false.
      return !(from item in ModuleMetaDataFilter.Instance.GetDisabledModuleNames(sessionContext)
               where item.Equals(moduleName, StringComparison.OrdinalIgnoreCase)
               select item).Any();
    }

    /// <summary>
    /// Compares how many named users are bound to a license bundle with how many seats the bundle
    /// allows. It uses two queries on the evaluation context's connection and returns true only
    /// while at least one seat is free.
    /// </summary>
    private static bool IsNamedLicenseAvailable(string licenseBundleId, ExpressionEvalContext evalContext)
    {
      // Without a bundle id nothing is queried and the answer is false.
      if (!string.IsNullOrEmpty(licenseBundleId))
      {
        // Both queries reuse evalContext.Connection, so they run on the same connection as the
        // surrounding evaluation.
        ObjectQuery contextUserQuery = new ObjectQuery(evalContext.SessionContext)
        {
          Connection = evalContext.Connection
        };
        // Counts rows in the current-user table that Authorization names for this session.
        ObjectTable contextUserTable = contextUserQuery.AddTable(Authorization.GetCurrentUserTable(evalContext.SessionContext).TableRef);
        // The only selected field is a COUNT over the matching rows, which makes it column 0 when
        // read back.
        contextUserQuery.AddExpressionField(r => SQLFunctions.Count(r));
        // Only rows flagged as named users and pointing at this bundle are counted.
        contextUserQuery.AddWhere(r => r.tf["IsNamedUser"] == 1 && r.tf["NamedLicenseBundle_Valid"] == licenseBundleId, false);
        // The count is read through IConvertible.ToInt64 and then narrowed to int, so whichever
        // integer type the provider returns is accepted.
        int consumeNamedLicensesCount = contextUserQuery.First(r => (int)((IConvertible)r.tf[0].GetValue()).ToInt64(null));
        // A second, separate query reads the bundle's own seat limit.
        ObjectQuery namedLicenseQuery = new ObjectQuery(evalContext.SessionContext)
        {
          Connection = evalContext.Connection
        };
        // Queries the named license bundle table by its constant table id.
        ObjectTable namedLicenseTable = namedLicenseQuery.AddTable(S._RP.Standard.Model.NamedLicenseBundle.ConstTableId);
        // Reads the bundle's license count together with its key.
        namedLicenseQuery.AddFields(namedLicenseTable.TableKey, S._RP.Standard.Model.NamedLicenseBundle.LicenseCount_FieldName);
        // Selects the bundle by its RecId, which is the same id the user rows reference.
        namedLicenseQuery.AddWhere(r => r.tf["RecId"] == licenseBundleId, false);
        // A null license count reads as 0. FirstOrDefault also gives 0 when no bundle row matches,
        // so an unknown bundle never has free seats.
        int allowedLicenses = namedLicenseQuery.Select(r =>
          !r.of[namedLicenseTable.TableKey, S._RP.Standard.Model.NamedLicenseBundle.LicenseCount_FieldName].IsNull() ? r.of[namedLicenseTable.TableKey, S._RP.Standard.Model.NamedLicenseBundle.LicenseCount_FieldName].FetchInt().Value : 0
        ).FirstOrDefault();

        // The test is strictly greater: 5 allowed with 4 in use is true, and 5 allowed with 5 in
        // use is false.
        return allowedLicenses > consumeNamedLicensesCount;
      }
      // A blank bundle id means no license is available.
      return false;
    }

    /// <summary>
    /// Accepts only values whose TypeCode is a built-in numeric type. Convert.ToInt32 then rounds
    /// fractional values to the nearest even integer at midpoints (2.5 gives 2, 3.5 gives 4) and
    /// throws OverflowException outside the Int32 range.
    /// </summary>
    private static int ToInt32(object numeric)
    {
      // Null is rejected before GetType is called, with ArgumentNullException rather than
      // NullReferenceException.
      if (numeric == null ) throw new ArgumentNullException();

      // The TypeCode comes from the runtime type, so a boxed enum reports its underlying integral
      // code and is converted as well.
      TypeCode typeCode = Type.GetTypeCode(numeric.GetType());
      switch (typeCode)
      {
        case TypeCode.SByte:
        case TypeCode.Byte:
        case TypeCode.Int32:
        case TypeCode.UInt32:
        case TypeCode.Int16:
        case TypeCode.UInt16:
        case TypeCode.Int64:
        case TypeCode.UInt64:
        case TypeCode.Single:
        case TypeCode.Double:
        case TypeCode.Decimal:
        return Convert.ToInt32(numeric);
        default:
        // Strings, booleans, chars, DateTime and other objects are refused even where Convert
        // could handle them, so "5" throws InvalidCastException with a message naming String.
        throw new InvalidCastException(string.Format("Can not convert {0} to Int.", numeric.GetType().Name));
      }
    }

    /// <summary>
    /// Start of the current year in the session's local calendar, returned as UTC. Now is moved to
    /// local time, set to the first of January at midnight, and converted back with the same
    /// context.
    /// </summary>
    private static DateTime GetStartOfThisYear(ISessionContext context)
    {
      // The year is taken from local time, so just after midnight on the first of January locally
      // this already gives the new year, even while UTC is still in the old one.
      DateTime localTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
      // Month, day and time are replaced, and the Kind is set to Local so that ToUtc treats the
      // value as local time.
      localTime = new DateTime(localTime.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);
      // Converting back with the same session context makes the result line up with the UTC values
      // the rest of the date helpers return.
      return DateTimeConversions.ToUtc(localTime, context);
    }

    /// <summary>
    /// End of the current year as UTC, computed from the session's local year.
    /// </summary>
    private static DateTime GetEndOfThisYear(ISessionContext context)
    {
      // Only the local year is used from this value; month, day and time are fixed below.
      DateTime newStartTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
      // The end of the year is the last whole second, 23:59:59 local on the 31st of December, not
      // the last tick as GetEndOfThisMonth uses. Values later within that final second fall after
      // it.
      return DateTimeConversions.ToUtc(new DateTime(newStartTime.Year, 12, 31, 23, 59, 59, DateTimeKind.Local), context);
    }

    /// <summary>
    /// Builds on GetStartOfThisMonth instead of repeating the local-time conversion.
    /// </summary>
    private static DateTime GetStartOfPreviousMonth(ISessionContext context)
    {
      // One month is subtracted from the UTC instant of this month's start, not from the local
      // value. When local now is in January, the result lands in December of the previous year.
      return GetStartOfThisMonth(context).AddMonths(-1);
    }

    /// <summary>
    /// Start of the current month in the session's local calendar, returned as UTC.
    /// </summary>
    private static DateTime GetStartOfThisMonth(ISessionContext context)
    {
      // Month and year come from local time, so near a month boundary the local month can differ
      // from the UTC month.
      DateTime localTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
      // Keeps the year and month and sets the day to 1 and the time to midnight, marked as Local.
      localTime = new DateTime(localTime.Year, localTime.Month, 1, 0, 0, 0, DateTimeKind.Local);
      // Converted back to UTC so that it can be compared with stored UTC values.
      return DateTimeConversions.ToUtc(localTime, context);
    }

    /// <summary>
    /// End of the current month, computed as the first instant of next month minus one tick, which
    /// avoids needing to know the month's length.
    /// </summary>
    private static DateTime GetEndOfThisMonth(ISessionContext context)
    {
      // The local month decides which month is current.
      DateTime localTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
      // December is handled separately because Month + 1 would be 13, and the DateTime constructor
      // throws ArgumentOutOfRangeException for that. It rolls over to January of the next year
      // instead.
      localTime = localTime.Month == 12 ? new DateTime(localTime.Year + 1, 1, 1, 0, 0, 0, DateTimeKind.Local) : new DateTime(localTime.Year, localTime.Month + 1, 1, 0, 0, 0, DateTimeKind.Local);

      // The start of next month is converted to UTC first, so the tick below is taken off the UTC
      // instant.
      DateTime newStartTime = DateTimeConversions.ToUtc(localTime, context);
      // Subtracting a single tick gives the last representable instant before next month starts.
      return newStartTime.AddTicks(-1);
    }

    /// <summary>
    /// Start of next year in the session's local calendar, returned as UTC.
    /// </summary>
    private static DateTime GetStartOfNextYear(ISessionContext context)
    {
      // The year is read from local time, as in the other date helpers.
      DateTime localTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
      // AddYears(1).Year is the local year plus one. The first of January at local midnight of
      // that year is converted to UTC. In year 9999, AddYears throws ArgumentOutOfRangeException.
      return DateTimeConversions.ToUtc(new DateTime(localTime.AddYears(1).Year, 1, 1, 0, 0, 0, DateTimeKind.Local), context);
    }

    /// <summary>
    /// Goes back whole 24-hour blocks from local now, so days 7 subtracts 168 hours. The result
    /// stays in local time because it is not passed through ToUtc like the start and end helpers
    /// above. A negative count moves forward.
    /// </summary>
    private static DateTime GetLastDays(ISessionContext context, int days)
    {
        // Starts from the session's local clock rather than UTC.
        DateTime localTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
        // days * 24 is int arithmetic. A span that leaves DateTime's range makes Add throw
        // ArgumentOutOfRangeException.
        TimeSpan timeSpan = new TimeSpan(days * 24, 0, 0);
        // Adding the negated span is the same as subtracting it, and the Kind of localTime is
        // kept.
        return localTime.Add(-timeSpan);
    }

    /// <summary>
    /// Goes back calendar months rather than fixed days, and like GetLastDays the result is left in
    /// local time.
    /// </summary>
    private static DateTime GetLastMonths(ISessionContext context, int months)
    {
        // Local now is the base, so the local day of the month is the one that gets clamped below.
        DateTime localTime = DateTimeConversions.ToLocal(DateTime.UtcNow, context);
        // AddMonths keeps the day of the month when it can and clamps it otherwise. The 31st minus
        // one month, when the previous month has 30 days, gives the 30th.
        return localTime.AddMonths(-months);
    }

    /// <summary>
    /// Reads an optional argument: returns args[n] when that position exists and holds a value, and
    /// otherwise defaultValue.
    /// </summary>
    internal static object GetObjectArg(object[] args, int n, string function, object defaultValue = null)
    {
      // Only the upper bound is checked, so n must not be negative. A trailing argument left out
      // of the call and an explicit null both give the default.
      return (n < args.Length && args[n] != null) ? args[n] : defaultValue;
    }
    /// <summary>
    /// Like GetObjectArg, but a present value is turned into text.
    /// </summary>
    internal static string GetTextArg(object[] args, int n, string function,string defaultValue=null)
    {
      // A decimal 5 comes back as "5", and a missing or null slot comes back as defaultValue,
      // which is null unless the caller supplies one.
      return (n < args.Length && args[n] != null) ? args[n].ToString() : defaultValue;
    }

    /// <summary>
    /// Looks up one value inside a JSON object. It finds the top-level key equal to nodeName, then
    /// either takes the element at position in that key's array and hands it with fieldName to
    /// GetValueFromNode, or, for a nested object, returns the text of the key equal to fieldName.
    /// It returns "" when inputs are missing or nothing matches, and turns any failure into a
    /// FormatException.
    /// </summary>
    private static string GetStringFromElement(string jsonString, string nodeName,int position,string fieldName, string function)
    {
      // The empty string is the result for every miss, including inputs that fail the checks
      // below.
      string value = "";
      // Passed by reference to GetValueFromNode after being set when the top-level key matches.
      bool nodeFound = false;
      // Everything from deserialization to GetValueFromNode runs inside the try, so any failure
      // reaches the single catch below.
      try
      {
        // All four inputs must be usable, including a non-negative position, even for the object
        // branch, which never reads position.
        if (!string.IsNullOrEmpty(jsonString) && !string.IsNullOrEmpty(nodeName) && position > -1 && !string.IsNullOrEmpty(fieldName))
        {
          // ExpandoObjectConverter reads nested objects as ExpandoObjects, which implement
          // IDictionary<string, object>, and arrays as List<object>. The branches below rely on
          // both.
          ExpandoObjectConverter converter = new ExpandoObjectConverter();
          // Text that cannot be read as JSON throws here, and the catch reports it as a
          // FormatException.
          dynamic o = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, converter);
          // A root that is not a dictionary gives an empty loop, so the result is "".
          foreach (KeyValuePair<string, object> entry in o as IDictionary<string, object> ?? new Dictionary<string, object>())
          {
            // Keys are compared after trimming both sides, ordinally and with case: " items"
            // matches nodeName "items", but "Items" does not.
            if (nodeName.Trim() == entry.Key.Trim())
            {
              // Set as soon as the top-level name matches, before its value's shape is known.
              nodeFound = true;
              // Kept as dynamic so it can be cast either to List<object> or to a dictionary below.
              dynamic innerValue = entry.Value;
              // A value that is not a non-empty object is treated as an array. This covers real
              // arrays, but also empty objects and scalars, whose cast to List<object> below
              // throws and becomes the FormatException.
              if ((entry.Value as IDictionary<string, object> ?? new Dictionary<string, object>()).Count == 0)
              {
                // A position past the end of the array is not an error.
                if (((List<object>)innerValue).Count <= position)
                {
                  // Skips this key and keeps scanning the other top-level keys, so an out-of-range
                  // index ends with "".
                  continue;
                }
                // For {"items":[{"a":1},{"a":2}]} with nodeName "items" and position 1, this picks
                // the element {"a":2}.
                dynamic objVal = ((List<object>)innerValue)[position];
                // The chosen element and fieldName go to GetValueFromNode, which decides how the
                // field is read from that element.
                value = GetValueFromNode(objVal, fieldName, ref nodeFound);
                // The array branch returns at once, without looking at any later top-level keys.
                return value;
              }
              // Object branch: the nested keys are scanned for fieldName, so for
              // {"items":{"a":"x"}} and fieldName "a" the result is "x".
              foreach (KeyValuePair<string, object> innerEntry in innerValue as IDictionary<string, object> ?? new Dictionary<string, object>())
              {
                // Field names are also trimmed on both sides and compared with case.
                if (fieldName.Trim() == innerEntry.Key.Trim())
                {
                  // The match's ToString becomes the result. A null JSON value makes this throw,
                  // and the catch turns that into a FormatException.
                  value = innerEntry.Value.ToString();
                  // Leaves only the inner loop; the scan of top-level keys goes on, and a later
                  // match would overwrite value.
                  break;
                }
              }
            }
          }
        }
      }
      catch (Exception)
      {
        // Every exception, whether from parsing, a bad cast or GetValueFromNode, is replaced by
        // one FormatException naming the JSON text, node, position, field and calling function, so
        // the original exception type is not passed on.
        throw new FormatException(S._S("The Json string {0} is invalid in argument {1} of {2} of {3} of a call to {4}.", jsonString,nodeName,position,fieldName,function));
      }
      // Holds the nested-object match, or "" when nothing matched.
      return value;
    }
  }
}
