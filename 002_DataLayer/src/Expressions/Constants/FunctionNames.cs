/*
 * Holds string constants for expression function names, a function signature text and dot-prefixed
 * variable-name suffixes. It also has IsPromptFunctionName, which tests a name against Prompt and
 * PromptHtml.
 */
namespace DataLayer.Expressions.Constants
{
    public static class FunctionNames
    {
        /// <summary>
        /// IsPromptFunctionName matches this and PromptHtml ignoring case, so "prompt" and
        /// "PROMPTHTML" are both true.
        /// </summary>
        public const string Prompt = "Prompt";
        public const string PromptHtml = "PromptHtml";
        public const string EmptyDateTimeFunction = "EmptyDateTime";
        /// <summary>
        /// Signature text, not a bare name: the brackets mark defaultValue as an optional second
        /// argument.
        /// </summary>
        public const string GetContextPageVarFunctionSignature = "GetContextPageVar(name[, defaultValue])";
        /// <summary>
        /// Every VarNameDot constant is a dot followed by a name, listed in ordinal, case-sensitive
        /// order: ".ActionProperties" comes before ".Actions" and ".TabSets" before ".TableName"
        /// because capitals sort before lowercase letters.
        /// </summary>
        public const string VarNameDotActionProperties = ".ActionProperties";
        /// <summary>
        /// Most presence flags end in "Exist", as here; ".DataExists" and ".ExternalLinkExists" end
        /// in "Exists" and ".CalendarsExistVariable" has its own form, so these strings must be
        /// matched exactly.
        /// </summary>
        public const string VarNameDotActionPropertiesExist = ".ActionPropertiesExist";
        public const string VarNameDotActions = ".Actions";
        public const string VarNameDotAdditionalInformation = ".AdditionalInformation";
        public const string VarNameDotAdvancedDisplaySections = ".AdvancedDisplaySections";
        public const string VarNameDotAdvancedDisplaySectionsExist = ".AdvancedDisplaySectionsExist";
        public const string VarNameDotAttachmentRecordId = ".AttachmentRecordId";
        public const string VarNameDotCalendars = ".Calendars";
        public const string VarNameDotCalendarsExistVariable = ".CalendarsExistVariable";
        public const string VarNameDotCommentRecordId = ".CommentRecordId";
        /// <summary>
        /// This flag has no matching ".CompletedTasks" constant.
        /// </summary>
        public const string VarNameDotCompletedTasksExist = ".CompletedTasksExist";
        public const string VarNameDotContactSite = ".ContactSite";
        public const string VarNameDotContextInfoTablesAction = ".ContextInfoTablesAction";
        public const string VarNameDotContextInfoTablesCustomerTable = ".ContextInfoTablesCustomerTable";
        public const string VarNameDotContextInfoTablesIncidentTable = ".ContextInfoTablesIncidentTable";
        public const string VarNameDotContextInfoTablesNotesTable = ".ContextInfoTablesNotesTable";
        public const string VarNameDotContextInfoTablesOrgTable = ".ContextInfoTablesOrgTable";
        public const string VarNameDotContextInfoTablesPrimaryTable = ".ContextInfoTablesPrimaryTable";
        public const string VarNameDotCurrentCommentCategory = ".CurrentCommentCategory";
        public const string VarNameDotCurrentCommentDetails = ".CurrentCommentDetails";
        public const string VarNameDotCurrentComments = ".CurrentComments";
        public const string VarNameDotCurrentMaskedComments = ".CurrentMaskedComments";
        public const string VarNameDotCurrentPrivateComments = ".CurrentPrivateComments";
        public const string VarNameDotCurrentPublicComments = ".CurrentPublicComments";
        public const string VarNameDotCurrentRepliedComments = ".CurrentRepliedComments";
        /// <summary>
        /// Spelled "Exists", unlike most flags here.
        /// </summary>
        public const string VarNameDotDataExists = ".DataExists";
        public const string VarNameDotEscalationLifetimeUnits = ".EscalationLifetimeUnits";
        public const string VarNameDotEscalationLifetimeUnitsExist = ".EscalationLifetimeUnitsExist";
        public const string VarNameDotExternalLink = ".ExternalLink";
        public const string VarNameDotExternalLinkExists = ".ExternalLinkExists";
        public const string VarNameDotFieldValues = ".FieldValues";
        public const string VarNameDotIncidentTemplates = ".IncidentTemplates";
        public const string VarNameDotMacros = ".Macros";
        public const string VarNameDotMessageToDisplay = ".MessageToDisplay";
        public const string VarNameDotMessageToDisplayExist = ".MessageToDisplayExist";
        public const string VarNameDotNotes = ".Notes";
        public const string VarNameDotNotesExist = ".NotesExist";
        public const string VarNameDotOptionalFields = ".OptionalFields";
        public const string VarNameDotOptionalFieldsExist = ".OptionalFieldsExist";
        public const string VarNameDotPostVariableValues = ".PostVariableValues";
        public const string VarNameDotPostVariables = ".PostVariables";
        public const string VarNameDotPostVariablesExist = ".PostVariablesExist";
        public const string VarNameDotQuickActions = ".QuickActions";
        /// <summary>
        /// No ".QuickPhrases" constant goes with this flag, and ".QuickActions" just above has no
        /// flag of its own.
        /// </summary>
        public const string VarNameDotQuickPhrasesExist = ".QuickPhrasesExist";
        public const string VarNameDotRecordId = ".RecordId";
        /// <summary>
        /// Sorts after ".RecordId" because it extends it, and before ".RecordInConflict" because
        /// "d" precedes "n".
        /// </summary>
        public const string VarNameDotRecordIdValid = ".RecordIdValid";
        public const string VarNameDotRecordInConflict = ".RecordInConflict";
        public const string VarNameDotSchedules = ".Schedules";
        public const string VarNameDotSchedulesExist = ".SchedulesExist";
        public const string VarNameDotSelectedCustomDetailsRow = ".SelectedCustomDetailsRow";
        public const string VarNameDotSelectedCustomDetailsRowExist = ".SelectedCustomDetailsRowExist";
        public const string VarNameDotSessionCustomAttributes = ".SessionCustomAttributes";
        public const string VarNameDotSessionCustomAttributesExist = ".SessionCustomAttributesExist";
        public const string VarNameDotTabSets = ".TabSets";
        public const string VarNameDotTableName = ".TableName";
        public const string VarNameDotTabs = ".Tabs";
        public const string VarNameDotTabsExist = ".TabsExist";
        public const string VarNameDotTemplates = ".Templates";
        /// <summary>
        /// Uses static string.Equals, so a null argument returns false instead of throwing.
        /// </summary>
        public static bool IsPromptFunctionName(string functionName) =>
            (string.Equals(Prompt, functionName, System.StringComparison.OrdinalIgnoreCase)) ||
            (string.Equals(PromptHtml, functionName, System.StringComparison.OrdinalIgnoreCase));
    }
}
