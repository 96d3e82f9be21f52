/*
 * Applies metadata migration packages and named repair commands to a tenant's database and
 * metadata store, and collects warnings and errors in a PatchResult instead of stopping at the
 * first failure. ApplyPatch chooses a full-package, exported or normal path. Each path splits the
 * package's Updates into groups and sends every group through ApplyGroupedActions, which runs
 * deletes, inserts, updates and replaces and then commits. Changelog details (source, project id,
 * transaction id, sequence) travel between these methods as session-context additional data, and
 * each group passes its SQL schema validator state on to the next. ApplyCommandPatch reads a
 * command script line by line and dispatches each command to an ApplyFix_ method or a patch class.
 * Separate helpers check version compatibility, run GO-separated SQL scripts, test package
 * preconditions, back up the database and write the update-notes record.
 */
using CentralConfig.Contract;
using DataLayer.Localization;
using DataLayer.MetaData.ReverseIndex;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using DataLayer.MetadataPatches;
using JsonReadWrite;
using SaaS.Shared;
using SaaS.Shared.Collections.Extensions;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.MetadataServices;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DataLayer
{
    /// <summary>
    /// Provide helper method used in the package import or the upgrade of an on-prem installation
    /// </summary>
    public static partial class MetadataPatch
    {
        /// <summary>
        /// One shared logger for every static method in this class; warnings and errors are written
        /// here as well as returned in results.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Order in which ApplyPatchNormal applies the named groups under Differences/Updates, so
        /// business objects are written before the forms, grids, rules and other definitions that
        /// come after them. Any group not listed here, other than role assignments, runs after all
        /// listed groups, and role assignments run last.
        /// </summary>
        private static string[] _patchOrder = new string[]
        {
            "BusinessObjects",
            "Brandings",
            "Roles",
            "Searches",
            "Forms",
            "Grids",
            "Layouts",
            "ChartpartMetadatas",
            "SpecialpartMetadatas",
            "GridpartMetadatas",
            "Dashboards",
            "QuickActions",
            "Rules",
            "RuleOverrides",
            "Triggers",
            "ValidationListDefinitions",
            "Workflows",
            "Counters",
            "ValidationDatas",
            "RequestOfferings",
        };
        /// <summary>
        /// Greedy pattern: the first capture runs from "[link:" to the last "]" in the text and the
        /// second capture takes everything after it.
        /// </summary>
        private static Regex _rexLinkFieldReference = new Regex(@"\[link:(.*)\](.*)");

        private const string featureName = "SQLPackageConfig";

        /// <summary>
        /// Holds one row of INFORMATION_SCHEMA.COLUMNS while ApplyFix_ReviewBoSchemaConsistency
        /// compares physical columns with business object field definitions.
        /// </summary>
        private class MyField
        {
            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public string DataType { get; set; }
            public bool IsNullable { get; set; }
            /// <summary>
            /// CHARACTER_MAXIMUM_LENGTH of the column, or 0 when the catalog reports null, which
            /// happens for non-character types.
            /// </summary>
            public int Length { get; set; }
        }

        /// <summary>
        /// Apply a set a database and metadata migration instructions. These are instructions
        /// to migrate from one version of the release to another version in a Control panel.
        /// for example to upgrade x to y in CSM <br/>
        /// 
        /// The command text identifies a list of actions (steps) to be executed and skips the add and remove method.
        /// We are using this format for verion 723.14 and above. The main code is to parse the command text into 
        /// a list of strings that are the steps. A description of the steps is below:<br/>
        /// 
        /// 1. "AppendWorkspace"                     - Add workspaces 
        /// 2. "RemoveWorkspace"                     - Remove workspace 
        /// 3. "RM_166378"                           - Special Job 
        /// 5. "ProvisionNewReports"                 - Provision new reports
        /// 6. "AddNewLanguage"                      - Add new language 
        /// 7. "AddSocialBoardWorkspace"             - Add Social Board workspace 
        /// 8. "SyncBO"                              - Sync BO Schema and Metadata 
        /// 9. "AddServiceCata_loggerRights"         - Create service catalog access right records 
        /// 10. "AddDashboardModuleDataDomains"      - Add new dashboard data domains  
        /// 11. "ReviewChangeLog"                    - Correct records in designated tables
        /// 12. "CorrectRelationship"                - Add relationships for child tables (#. to x#.) 
        /// 13. "CorrectLinkCategory"                - Modify linked category fields length to 100 
        /// 14. "CorrectAuditHistoryUserLength"      - Fix Audit_ History User fields 
        /// 15. "ReviewBoSchemaConsistency"          - Review BO columns vs. field definitions
        /// 16. "SyncLocalizedFields"                - Synchronize Localized fields 
        /// 17. "InitializeAspects"                  - Initialize Aspects. Set it to the correct version. 
        /// 18. "RepairEmployeeRegionLink"           - Fix a specific data corruption 
        /// 19. "RemoveDuplicateViewInLayout"        - Remove duplicate views in layout 
        /// 20. "PopulateEmptyGridColumnName"        - Set ColumnName in the grid to CompositeRecId if not set. 
        /// 21. "FixGridVisibilityExpressionsToUseStoredValue"                   - Rewrite visibility expressions to use the stored value (rather than the stale value) of the specified field. 
        /// 22. "FixOtherAutoFillRulesToUseLanguageQualifier"                    - Ensure 'other object' autofills with OBJECT_LQ. 
        /// 23. "RebuildMetaDataIndex"                                           - Rebuild the metadata reverse index. 
        /// 24. "FixFormReadonlyRules"                                           - Change the OnEveryEditLoad rule in forms with readonly fields to RequireOnEveryEditLoad. 
        /// 25. "ValidateMemberFields"                                           - Check the data type and length of member fields in parent object. 
        /// 27. "Sync_CI_Fields"                                                 - To add member attribute to missing fields in every CI BO. 
        /// 28. "CorrectValidationListConditionFieldType"                        - Correct the field type in a ValidationList condition to GlobalDataDictionary. 
        /// 29. "AnalyzeExtensionObjectFields"                                   - Analyze the fields in Extension objects and identify the foreign keys not in the Native object.
        /// 30  "ReComputeChangeLog"                                             - Adding the specified records (RecId) to the changelog and compute it
        /// 31  "CorrectCompositeViewIndexes"                                    - Assign CompositeMemberCID ordinal = 0 for Composite view index fields instead of 799 because MVT Create DDL assigns it that way.
        /// 32  "CorrectIndexKeyOrdinal"                                         - Modify table's index instructing to maintain an index with keys always valid and in sequential order starting from 1.
        /// 33  "SyncLocalizationColumns"                                        - Adding missing localization column to the tables specified in the parameter.  No parameter means the columns in all tables are synced.
        /// 34  "FixOtherAutoFillRulesToUseLanguageQualifier"                    - Ensure that other object auto fill rules check if the other object field is stored field and also use the language qualified field instead.
        /// 35  "SynchronizeRelationshipPushFields"                              - Ensure that fields as defined in the relationship push expressions are not in modified, created, or deleted state. Otherwise their state is set to unchanged.
        /// 36  "ProtectInternalBusinessObjectContent"                           - Protect internal business objects by resetting their metadata permissions
        /// 37  "SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag"               - Synchronize Metadata Permissions records with Role records for those records that have IsBradalinOwned true
        /// 38  "UpdateQuickActionIsDisabledFlag"                                - Ensure that quick action has its IsDisabled flag set as per triggers.
        /// 39  "SynchronizeQuickActionScriptIntegrationRecIdsFlag"              - Ensure that each script integration method recids has corresponding quick action's AutoRunScriptIntegration set
        /// 40  "UnlockBusinessObjectAssociatedDefinitionsPermissions"           - Business object level Forms, Layouts, Quick Actions and Searches (aka associated definitions) permissions cannot be lower than that of Business Object
        /// 41  "FixValidatedFieldsFieldTypeFlag"                                - Ensure that field type of each validated field matches that its direct field
        /// 42  "LayoutToolbarItemTranslationPatch"                              - Update Localization Messages with columnname: prefix to columnname__ and actionname: prefix to actionname__ to keep uniform with table and field name.
        /// 43  "FixRelationshipDisplayNameFlag"                                 - Ensure that relationship display name and reverse display name flags are set to IsExpression=false
        /// 44  "Promote_CI_Fields"                                              - To promote CI BO fields, if match, into their parent's CI. This uses fields as in Contact BO.
        /// 45  "EnsurePasswordHashLength"                                       - To have the PasswordHash field with a length that is sufficient to store a password hash.
        /// </summary>
        /// <returns>patchResult</returns>
        public static PatchResult ApplyCommandPatch(XElement cmdElement, ISessionContext sessionContext, bool ignoreMRIErrors, out bool reportWarningToReleaseTool)
        {
            // A single result gathers the output of every command, so a command that fails only
            // adds messages and the commands after it still run.
            PatchResult patchResult = new PatchResult();
            // Starts true. Some commands below set it to false and nothing sets it back, so one
            // such command anywhere in the script clears it for the whole call.
            reportWarningToReleaseTool = true;

            // The Statements child holds the script text, one command per line; '#' lines and
            // blank lines are ignored.
            XElement statements = cmdElement.XPathSelectElement("./Statements");

            // A package without Statements counts as completed with a warning, not as an error.
            if (statements == null)
            {
                patchResult.Warnings.Add("cmdtext patch contains no statements");
                patchResult.Completed = true;
                return patchResult;
            }

            // Each entry is one trimmed, non-comment, non-empty line of the script.
            List<String> cmdList = ReadCommandStatements(statements.Value);
            // Reused by every case that returns a plain string array. Each case decides whether
            // these messages become errors or warnings.
            String[] errors = new String[0];

            foreach (string cmdTxt in cmdList)
            {
                // Splits the line into tokens. For example, CorrectAuditHistoryUserLength
                // "Audit_Employee#" "Audit_Location#" becomes three tokens, with the quotes
                // removed.
                List<string> commands = ParseCommand(cmdTxt);
                if (commands.Count == 0)
                {
                    // Happens when the line contains no word characters and no quoted text, for
                    // example a line of punctuation only.
                    patchResult.Errors.Add("Invalid command (unable to parse): " + cmdTxt);
                    continue;
                }

                // The first token names the operation. After RemoveAt, commands holds only its
                // arguments, and those are passed to the handler.
                string operation = commands.First();
                commands.RemoveAt(0);

                // Matching is exact and case-sensitive; a misspelled or differently cased name
                // falls through to default.
                switch (operation)
                {
                    case "AppendWorkspace":
                        errors = ApplyFix_AppendWorkspace(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "RemoveWorkspace":
                        errors = ApplyFix_RemoveWorkspace(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "RM_166378":
                        errors = ApplyFix_RM_166378(sessionContext);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "ProvisionNewReports":
                        errors = ApplyFix_ProvisionNewReports(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "AddNewLanguage":
                        errors = ApplyFix_AddNewLanguage(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "AddSocialBoardWorkspace":
                        errors = ApplyFix_AddSocialBoardWorkspace(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "SyncBO":
                        errors = ApplyFix_SyncBO(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);

                        break;

                    case "AddServiceCata_loggerRights":
                        errors = ApplyFix_CreateSCAccessRecords(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "AddDashboardModuleDataDomains":
                        errors = ApplyFix_CreateDashboardDataDomain(sessionContext, commands);
                        patchResult.Errors.AddRange(errors);
                        break;

                    // ReviewChangeLog messages are reported as warnings, so they never fail the
                    // patch.
                    case "ReviewChangeLog":
                        errors = ApplyFix_ReviewChangeLog(sessionContext, commands);
                        patchResult.Warnings.AddRange(errors);
                        break;

                    case "CorrectRelationship":
                        errors = ApplyFix_CorrectRelationship(sessionContext, commands);
                        patchResult.Warnings.AddRange(errors);
                        // Together with the other cases that clear this flag, this keeps the
                        // warnings of this command out of the release-tool report.
                        reportWarningToReleaseTool = false;
                        break;

                    case "CorrectLinkCategory":
                        {
                            // Item1 holds warnings and Item2 holds errors. Every Tuple-returning
                            // handler below follows this convention.
                            Tuple<List<string>, List<string>> warnErr = ApplyFix_CorrectLinkCategory(sessionContext, commands);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                            reportWarningToReleaseTool = false;
                        }
                        break;

                    case "CorrectAuditHistoryUserLength":
                        {
                            Tuple<List<string>, List<string>> warnErr = ApplyFix_CorrectAuditHistoryUserLength(sessionContext, commands);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                            reportWarningToReleaseTool = false;
                        }
                        break;

                    case "ReviewBoSchemaConsistency":
                        {
                            Tuple<List<string>, List<string>> warnErr = ApplyFix_ReviewBoSchemaConsistency(sessionContext);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                        }
                        break;

                    case "SyncLocalizedFields":
                        {
                            Tuple<List<string>, List<string>> warnErr = ApplyFix_SyncLocalizedFields(sessionContext, commands);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                            reportWarningToReleaseTool = false;
                        }
                        break;

                    case "InitializeAspects":
                        // No result is returned, so nothing is recorded; any exception leaves
                        // ApplyCommandPatch and stops the remaining commands.
                        ApplyFix_InitializeAspects(sessionContext);
                        reportWarningToReleaseTool = false;
                        break;

                    case "RepairEmployeeRegionLink":
                        errors = ApplyFix_RepairEmployeeRegionLink(sessionContext);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "RemoveDuplicateViewInLayout":
                        {
                            Tuple<List<string>, List<string>> warnErr = ApplyFix_RemoveDuplicateViewInLayout(sessionContext, commands);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                        }
                        break;

                    case "PopulateEmptyGridColumnName":
                        errors = ApplyFix_PopulateEmptyGridColumnName(sessionContext);
                        patchResult.Errors.AddRange(errors);
                        break;

                    case "FixGridVisibilityExpressionsToUseStoredValue":
                        {
                            Tuple<List<string>, List<string>> warnErr = GridToolbarVisibilityExpressionPatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                        }
                        break;

                    case "FixOtherAutoFillRulesToUseLanguageQualifier":
                        {
                            Tuple<List<string>, List<string>> otherAutoFillWarnErr = AutoFillOtherObjectFieldPatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(otherAutoFillWarnErr.Item1);
                            patchResult.Errors.AddRange(otherAutoFillWarnErr.Item2);
                        }
                        break;

                    case "RebuildMetaDataIndex":
                        // Index build failures are rethrown unless ignoreMRIErrors is set, in
                        // which case they are dropped without any message.
                        ApplyFix_RebuildMetaDataIndex(sessionContext, ignoreMRIErrors);
                        reportWarningToReleaseTool = false;
                        break;

                    case "FixFormReadonlyRules":
                        {
                            Tuple<List<string>, List<string>> formReadonlyWarnErr = FormRequireRulePatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(formReadonlyWarnErr.Item1);
                            patchResult.Errors.AddRange(formReadonlyWarnErr.Item2);
                        }
                        break;

                    case "ValidateMemberFields":
                        errors = ApplyFix_ValidateMemberFields(sessionContext, commands);
                        patchResult.Warnings.AddRange(errors);
                        break;

                    case "Sync_CI_Fields":
                        errors = ApplyFix_Sync_CI_Fields(sessionContext, commands);
                        patchResult.Warnings.AddRange(errors);
                        break;

                    case "CorrectValidationListConditionFieldType":
                        {
                            Tuple<List<string>, List<string>> warnErr = ValidationListConditionFieldTypePatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                        }
                        break;

                    case "AnalyzeExtensionObjectFields":
                        {
                            Tuple<List<string>, List<string>> warnErr = ExtensionObjectFieldPatch.Analyze(sessionContext);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                        }
                        break;

                    case "ReComputeChangeLog":
                        errors = ApplyFix_ReComputeChangeLog(sessionContext, commands);
                        patchResult.Warnings.AddRange(errors);
                        break;

                    case "CorrectCompositeViewIndexes":
                        {
                            Tuple<List<string>, List<string>> fixed_composite_view_indexes = ApplyFix_CorrectCompositeViewIndexes(sessionContext);
                            patchResult.Warnings.AddRange(fixed_composite_view_indexes.Item1);
                            patchResult.Errors.AddRange(fixed_composite_view_indexes.Item2);
                            reportWarningToReleaseTool = false;
                        }
                        break;

                    case "CorrectIndexKeyOrdinal":
                        {
                            Tuple<List<string>, List<string>> correct_index_key_result = ApplyFix_CorrectIndexKeyOrdinal(sessionContext);
                            patchResult.Warnings.AddRange(correct_index_key_result.Item1);
                            patchResult.Errors.AddRange(correct_index_key_result.Item2);
                            reportWarningToReleaseTool = false;
                        }
                        break;

                    case "SyncLocalizationColumns":
                        {
                            Tuple<List<string>, List<string>> sync_localized_fields = ApplyFix_SyncLocalizationColumns(sessionContext, commands);
                            patchResult.Warnings.AddRange(sync_localized_fields.Item1);
                            patchResult.Errors.AddRange(sync_localized_fields.Item2);
                        }
                        break;

                    case "SynchronizeRelationshipPushFields":
                        {
                            Tuple<List<string>, List<string>> sync_push_field_results = SynchronizeRelationshipPushFieldsPatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(sync_push_field_results.Item1);
                            patchResult.Errors.AddRange(sync_push_field_results.Item2);
                        }
                        break;

                    case "SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag":
                        {
                            // This patch returns a single message; a null or empty string means
                            // success.
                            String errorMessage = SynchronizeMetadataPermissionsWithIsBradalinOwnedFlagPatch.Apply(sessionContext);

                            if (!errorMessage.IsNullOrEmpty())
                            {
                                patchResult.Errors.Add(errorMessage);
                            }
                        }
                        break;

                    case "UpdateQuickActionIsDisabledFlag":
                        {
                            Tuple<List<string>, List<string>> sync_flags_results = QuickActionIsDisableFlagPatch.Apply(sessionContext);
                            // Only the error list (Item2) is kept; the warning list from this
                            // patch is dropped.
                            patchResult.Errors.AddRange(sync_flags_results.Item2);
                        }
                        break;

                    case "SynchronizeQuickActionScriptIntegrationRecIdsFlag":
                        {
                            Tuple<List<string>, List<string>> sync_script_integration_results = SynchronizeQAScriptIntegrationRecIds.Apply(sessionContext);

                            // Here Item1 is also reported as errors, so any message from this
                            // patch fails the result.
                            if ((sync_script_integration_results.Item1).Any())
                            {
                                patchResult.Errors.AddRange(sync_script_integration_results.Item1);
                            }

                            patchResult.Errors.AddRange(sync_script_integration_results.Item2);
                        }
                        break;

                    case "FixValidatedFieldsFieldTypeFlag":
                        {
                            Tuple<List<string>, List<string>> sync_flags_results = FixValidatedFieldsFieldTypePatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(sync_flags_results.Item1);
                            patchResult.Errors.AddRange(sync_flags_results.Item2);
                        }
                        break;

                    case "LayoutToolbarItemTranslationPatch":
                        {
                            Tuple<List<string>, List<string>> patch_toolbar_item_results = LayoutToolbarItemTranslationPatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(patch_toolbar_item_results.Item1);
                            patchResult.Errors.AddRange(patch_toolbar_item_results.Item2);
                        }
                        break;

                    case "FixRelationshipDisplayNameFlag":
                        {
                            Tuple<List<string>, List<string>> patch_relationship_display_names_results = FixRelationshipDisplayNamePatch.Apply(sessionContext);
                            patchResult.Warnings.AddRange(patch_relationship_display_names_results.Item1);
                            patchResult.Errors.AddRange(patch_relationship_display_names_results.Item2);
                        }
                        break;

                    case "Promote_CI_Fields":
                        errors = ApplyFix_Promote_CI_Fields(sessionContext, commands);
                        patchResult.Warnings.AddRange(errors);
                        break;

                    case "EnsurePasswordHashLength":
                        {
                            Tuple<List<string>, List<string>> warnErr = ApplyFix_EnsurePasswordHashLength(sessionContext, commands);
                            patchResult.Warnings.AddRange(warnErr.Item1);
                            patchResult.Errors.AddRange(warnErr.Item2);
                            reportWarningToReleaseTool = false;
                        }
                        break;

                    case "ProtectInternalBusinessObjectContent":
                        {
                            Tuple<List<string>, List<string>> protect_bo_results = ApplyFix_ProtectInternalBusinessObjectContent(sessionContext);
                            patchResult.Warnings.AddRange(protect_bo_results.Item1);
                            patchResult.Errors.AddRange(protect_bo_results.Item2);
                        }
                        break;

                    case "UnlockBusinessObjectAssociatedDefinitionsPermissions":
                        {
                            Tuple<List<string>, List<string>> unlock_bo_permissions_results = ApplyFix_UnlockBusinessObjectAssociatedDefinitionsPermissions(sessionContext);
                            patchResult.Warnings.AddRange(unlock_bo_permissions_results.Item1);
                            patchResult.Errors.AddRange(unlock_bo_permissions_results.Item2);
                        }
                        break;

                    default:
                        // An unknown operation is reported with the full original line and the
                        // loop continues with the next command.
                        patchResult.Errors.Add("Invalid command (no implementation) " + cmdTxt);
                        break;

                }
            }
            // Completed is set even when Errors is not empty; callers must check Errors to know
            // whether the script succeeded.
            patchResult.Completed = true;
            return patchResult;
        }

        // <cmdtext kind="pkgInstruction" overrideTo="723.21">CorrectAuditHistoryUserLength &quot;Audit_Employee#&quot; &quot;Audit_Location#&quot;</cmdtext>
        private static List<string> ReadCommandStatements(string text)
        {
            // Returns the script lines in their original order; callers run them in this order.
            List<string> statements = new List<string>();
            using (StringReader rdr = new StringReader(text))
            {
                while (true)
                {
                    // ReadLine returns null only at the end of the text, and that ends the loop.
                    string line = rdr.ReadLine();
                    if (line == null)
                        break; //EOF

                    string txt = line.Trim();

                    // The check runs on trimmed text, so an indented '#' line is still a comment.
                    if (txt.StartsWith("#"))
                        continue; //Comment

                    if (string.IsNullOrEmpty(txt))
                        continue; //empty line
                    // The trimmed text is stored, so leading and trailing spaces never reach
                    // ParseCommand.
                    statements.Add(txt);
                }
            }
            return statements;
        }

        // CorrectAuditHistoryUserLength "Audit_Employee#" "Audit_Location#"
        private static List<string> ParseCommand(String cmd)
        {
            RegexOptions options = RegexOptions.None;
            // Each match is either a double-quoted run, which ends at the first quote not preceded
            // by a backslash, or a run of word characters; trailing whitespace is consumed.
            // Characters outside both forms are skipped and act as separators, so an unquoted
            // Audit_Employee# gives only Audit_Employee because '#' is not a word character. Names
            // with '#', '.' or spaces must therefore be quoted.
            Regex regex = new Regex(@"((""((?<token>.*?)(?<!\\)"")|(?<token>[\w]+))(\s)*)", options);

            // Only matches where the token group captured are kept. A quoted token keeps any
            // backslash-escaped quote exactly as written, with the backslash.
            return regex.Matches(cmd).Cast<Match>().Where(m => m.Groups["token"].Success).Select(m => m.Groups["token"].Value).ToList();
        }

        private static List<String> ParseCsv(string text, string separator)
        {
            // The separator is used as a regular expression pattern, so regex metacharacters in
            // it, such as '|' or '.', keep their special meaning.
            return new List<string>(Regex.Split(text, separator));
        }

        /// <summary>
        /// Check if the current tenant needs a payload
        /// </summary>
        /// <param name="type">
        /// bradalin_im_exist - more than 2 Bradalin tables like BRADALIN_IM_% exist in Bradalin_def_tables 
        /// mct_exist - there is a view defined with name "Employee"
        /// no_ipcm_at_all - no Bradalin table like BRADALIN_IPCM_% exists in Bradalin_def_tables
        /// no_ipcm_integration - 'BRADALIN_IPCM_Integration' table isn't exist in Bradalin_def_tables
        /// ipcm_n_non_mct -  Bradalin table like BRADALIN_IPCM_% is exist and 20 or more and 'Employee' view isn't exist
        /// ipcm_n_no_integration - more than 20 Bradalin tables like BRADALIN_IPCM_% is exist and  'BRADALIN_IPCM_Integration' table isn't exist in Bradalin_def_table
        /// itsm2013_2 -'Vendor' view is exist
        /// itsm2013_1 -'Vendor' view isn't exist and 'Employee' view is exist
        /// pre_itsm2013_1 -'Employee' view isn't exist
        /// itsm2014_1 -'Location' view is exist
        ///</param>
        public static bool ToApply(string type, ISessionContext sessionContext)
        {
            // Lowercased only to compare with the known names; the default branch still runs the
            // original text.
            string extendedCondition = type.ToLower();
            switch (extendedCondition)
            {
                case "bradalin_im_exist":
                    // In the SQL text '\' is the LIKE escape character, so the underscores in the
                    // prefix match literally. More than 2 means at least three matching definition
                    // rows.
                    return ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName like 'BRADALIN\\_IM\\_%' escape '\\'", sessionContext) > 2;

                case "mct_exist":
                    // object_id resolves the dbo name and type 'V' limits the match to a view, so
                    // a table named Employee does not count.
                    return ReadSqlInteger("select count(*) from sys.objects where object_id = object_id(N'[dbo].[Employee]') AND type = (N'V')", sessionContext) > 0;

                case "no_ipcm_at_all":
                    return ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName like 'BRADALIN\\_IPCM\\_%' escape '\\'", sessionContext) == 0;

                case "no_ipcm_integration":
                    return ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName = 'BRADALIN_IPCM_Integration'", sessionContext) == 0;

                case "ipcm_n_non_mct":
                    {
                        long ipcm = ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName like 'BRADALIN\\_IPCM\\_%' escape '\\'", sessionContext);
                        long employee = ReadSqlInteger("select count(*) from sys.objects where object_id = object_id(N'[dbo].[Employee]') AND type = (N'V')", sessionContext);

                        // This case needs 20 or more matching rows, while ipcm_n_no_integration
                        // needs more than 20. With exactly 20 rows and no Employee view, only this
                        // case is true.
                        return ipcm >= 20 && employee == 0;
                    }
                case "ipcm_n_no_integration":
                    {
                        long ipcm = ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName like 'BRADALIN\\_IPCM\\_%' escape '\\'", sessionContext);
                        long integration = ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName = 'BRADALIN_IPCM_Integration'", sessionContext);

                        return ipcm > 20 && integration == 0;
                    }
                case "itsm2013_2":
                    return ReadSqlInteger("select count(*) from sys.views where name = 'Vendor'", sessionContext) > 0;

                case "itsm2013_1":
                    {
                        long vendor = ReadSqlInteger("select count(*) from sys.views where name = 'Vendor'", sessionContext);
                        long employee = ReadSqlInteger("select count(*) from sys.objects where object_id = object_id(N'[dbo].[Employee]') AND type = (N'V')", sessionContext);

                        // True only for an installation that has the Employee view but not the
                        // Vendor view.
                        return vendor == 0 && employee > 0;
                    }

                case "pre_itsm2013_1":
                    {
                        return ReadSqlInteger("select count(*) from sys.objects where object_id = object_id(N'[dbo].[Employee]') AND type = (N'V')", sessionContext) == 0;
                    }

                case "itsm2014_1":
                    return ReadSqlInteger("select count(*) from sys.views where name = 'Location'", sessionContext) > 0;

                case "im_communitystring_nogatewaylink":
                    return ReadSqlInteger("select count(*) from sys.columns where object_id = object_id(N'[dbo].[CommunityString]') and name = 'GatewayLink_RecID'", sessionContext) == 0;

                case "no_waitescwatch_rel":
                    return ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName = 'Incident' and Definition not like '%IncidentAssocWaitingEscWatch%'", sessionContext) > 0;

                case "no_resescwatch_rel":
                    return ReadSqlInteger("select count(*) from Bradalin_def_tables where TableName = 'Incident' and Definition not like '%IncidentAssocResolutionEscWatch%'", sessionContext) > 0;

                default:
                    // Treat the type as a SQL count statement
                    return ReadSqlInteger(type, sessionContext) > 0;
            }
        }

        private static long ReadSqlInteger(string sql, ISessionContext sessionContext)
        {
            // Opens its own connection for each call and disposes it after one scalar read; the
            // overload at the end of the file does the parsing.
            using (Connection connection = new Connection(sessionContext))
            {
                return ReadSqlInteger(connection, sql);
            }
        }

        private static IList<string> GetAllPossibleHashXmlElement(XElement node, SHA256 sHA256)
        {
            // Returns null when either the node or the hash algorithm is missing.
            if (node == null || sHA256 == null)
            {
                return null;
            }

            // Two candidate hashes: one of the first child node's markup and one of the element's
            // text value. The first entry is null when the node has no child node.
            return new List<string>
            {
                GetHash(sHA256,node.FirstNode?.ToString()),
                GetHash(sHA256,node.Value)
            };
        }

        /// <summary>
        /// Execute the given SQL statements.
        /// 
        /// </summary>
        /// <param name="stmts">Separate multiple SQL statesments with "Go" on a separate line</param>
        public static void ExecuteSQLPatch(ISessionContext sessionContext, XElement stmts, PatchResult patchResult)
        {
            // Connects with parameters looked up from the configuration service for this tenant,
            // not with the session's default connection settings.
            using (Connection connection = new Connection(GetTenantConnectionParams(sessionContext)))
            {
                // One command object is reused for every statement; only its text changes.
                DbCommand cmd = connection.CreateCommand();
                List<string> sqlList = ReadSqlStatements(stmts.Value);
                StringBuilder errMessages = new StringBuilder();
                foreach (string sqlCmd in sqlList)
                {
                    cmd.CommandText = sqlCmd;
                    cmd.CommandType = CommandType.Text;
                    // Each statement may run for up to 900 seconds.
                    cmd.CommandTimeout = 900;

                    // Statements run one by one without a transaction. A failure is recorded and
                    // execution continues, so statements that succeeded before or after a failing
                    // one stay applied.
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        errMessages.AppendFormat("\nUnable to execute SQL due to {0}:\n   {1}", ex.Message, sqlCmd);
                    }
                }
                if (errMessages.Length > 0)
                {
                    // Every failed statement ends up in one combined error entry, each with its
                    // message and SQL text.
                    patchResult.Errors.Add(errMessages.AppendLine().ToString());
                }

                // SyncIndexesFor is an optional attribute with whitespace-separated business
                // object names; splitting with a null separator splits on any whitespace.
                string indexSyncsRequested = stmts.AttributeValue("SyncIndexesFor");
                if (!string.IsNullOrEmpty(indexSyncsRequested))
                {
                    foreach (string basetable in indexSyncsRequested.Split((char[])null))
                    {
                        // A name that has no metadata is skipped without any message.
                        TableMetaData tbm = Meta.Readonly.Get<TableMetaData>(basetable, sessionContext, connection);
                        if (tbm != null)
                        {
                            // The metadata index definitions are brought in line with the schema
                            // changed by the SQL above, and then saved on the same connection.
                            tbm.SyncMetaWithSchemaIndexes(sessionContext, true, connection);

                            Meta.Writable.Update(tbm, sessionContext, connection);
                        }
                    }
                }
            }

            // Marked completed even when statements failed; errors are reported only through
            // patchResult.Errors.
            patchResult.Completed = true;
        }

        private static String GetHash(HashAlgorithm hashAlgorithm, String textValue)
        {
            // A null value gives a null hash, so the caller can tell a missing node apart from an
            // empty one.
            if (textValue == null)
            {
                return null;
            }

            //Removing white space to handle scenario where SQL file is in Weeb format and tab and spaces
            //are converted to unicode strings.. Example "\u00a0"

            string removeWhiteSpaceStringValue = new string(textValue.Where(c => !Char.IsWhiteSpace(c)).ToArray());
            byte[] bytes;
            try
            {
                bytes = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(removeWhiteSpaceStringValue));
            }
            catch
            {
                // If hashing throws, the raw text is returned instead of a hash.
                return textValue;
            }

            // Lowercase hexadecimal, two characters per byte, so a SHA-256 result is 64 characters
            // long.
            return string.Join("", bytes.Select(b => b.ToString("x2")));
        }

        private static ConnectionParams GetConfigDBConnectionParams()
        {
            var ConfigServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
            // Takes the first active tenant marked as the config database. If there is none, or no
            // matching connection, the following member access throws NullReferenceException.
            var ConfigTenant = ConfigServiceAPI.GetActiveTenants().Where(x => x.IsConfigDB).FirstOrDefault();
            var TenantDatabases = ConfigServiceAPI.GetActiveTenantDbConnections().Where(x => x.TenantId == ConfigTenant.TenantUrl).FirstOrDefault();

            return new ConnectionParams()
            {
                Provider = "System.Data.SqlClient",
                ConnectionString = TenantDatabases.DBConnectionString,
                UseServerTimeZone = false
            };
        }

        private static ConnectionParams GetTenantConnectionParams(ISessionContext sessionContext)
        {
            var ConfigServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
            // The tenant is found by matching TenantUrl with the session's ApplicationID, and its
            // first active DB connection supplies the connection string.
            var TenantInfo = ConfigServiceAPI.GetActiveTenants().Where(x => x.TenantUrl == sessionContext.ApplicationID()).FirstOrDefault();
            var TenantDbs = ConfigServiceAPI.GetActiveTenantDbConnections().Where(x => x.TenantId == TenantInfo.TenantUrl).FirstOrDefault();

            return new ConnectionParams()
            {
                Provider = "System.Data.SqlClient",
                ConnectionString = TenantDbs.DBConnectionString,
                UseServerTimeZone = false
            };
        }

        //--Header comment. Remove as needed
        //go
        //Alter table Table_1 Add Field_1 varchar(20) null
        //go
        //Alter table Table_1 Add Field_2 int not null
        //go
        //update Table_1 set Field_2 = Field_1
        //go
        //Alter table Table_1 Drop Column Field_3
        //go
        private static List<string> ReadSqlStatements(string sqlText)
        {
            // Splits a script into batches at GO lines, following the sample format in the comment
            // above.
            List<string> sqlList = new List<string>();
            using (StringReader rdr = new StringReader(sqlText))
            {
                StringBuilder sqlBuilder = new StringBuilder();
                while (true)
                {
                    string line = rdr.ReadLine();
                    if (line == null)
                        break;

                    string txt = line.Trim();
                    // Only whole lines starting with "--" are skipped; text after "--" in the
                    // middle of a line is kept.
                    if (txt.StartsWith("--"))
                        continue; // a comment

                    if (string.IsNullOrEmpty(txt))
                        continue; //empty line

                    // The GO test is case-insensitive and needs GO alone on its line after
                    // trimming; an empty batch, such as two GO lines in a row, is not added.
                    if (txt.ToLower() == "go") //new sql statate
                    {
                        string cmd = sqlBuilder.ToString();
                        if (!string.IsNullOrEmpty(cmd))
                        {
                            sqlList.Add(cmd);
                            sqlBuilder.Clear();
                        }
                        continue;
                    }
                    // The untrimmed line is appended with a space, so a statement written over
                    // several lines becomes one line. For example "Alter table T" followed by "
                    // Add F int" gives "Alter table T   Add F int ".
                    sqlBuilder.Append(line).Append(" ");
                }
                // Text after the last GO, or a script without any GO, still becomes the final
                // batch.
                string lastCmd = sqlBuilder.ToString();
                if (!string.IsNullOrEmpty(lastCmd))
                {
                    sqlList.Add(lastCmd);
                }
            }
            return sqlList;
        }

        /// <summary>
        /// Apply the patch content to the currently selected back-end. 
        /// </summary>
        /// <param name="patch">patch content</param>
        /// <param name="provider">back-end metadata provider</param>
        /// <param name="sessionContext">session context of the back-end</param>
        /// <returns>list errors produced by the patch application</returns>
        public static PatchResult ApplyPatch(XElement patch, IMetadataProvider provider, ISessionContext sessionContext)
        {
            // Same as the overload below with no backup taken.
            return ApplyPatch(patch, provider, sessionContext, false);
        }
        public static PatchResult ApplyPatch(XElement patch, IMetadataProvider provider, ISessionContext sessionContext, bool backupDatabase)
        {
            PatchResult patchResult = new PatchResult();
            // Only the presence of the Exported attribute matters; its value is ignored.
            bool isExportedPatch = patch.Attribute("Exported") != null;
            XAttribute packageTypeAttr = patch.Attribute("PackageType");
            // PackageType must equal "full", compared case-insensitively.
            bool isFullPatch = packageTypeAttr != null && packageTypeAttr.Value.ToLower() == "full";

            // backup database only for non-validation patch
            if (backupDatabase)
            {
                try
                {
                    // If the backup fails, the method returns before any change is made, with one
                    // error and Completed left false.
                    BackupProduction(sessionContext);
                }
                catch (Exception ex)
                {
                    patchResult.Errors.Add("Unable to back up database due to: " + ex.Message);
                    return patchResult;
                }
            }

            // apply patch
            if (isFullPatch)
            {
                // full package needs to be applied atomically, this option is selected only if Upgrading Custom metadata when doing
                // an on-prem installation package by using the Config Upgrade utility.
                patchResult = ApplyPatchFullPackage(patch, provider, sessionContext);
            }
            else
            if (isExportedPatch)
            {
                // exported patch must do incremental Update first, Delete and Insert later for each BO
                patchResult = ApplyPatchExported(patch, provider, sessionContext);
            }
            else
            {
                // four steps for normal released patches
                patchResult = ApplyPatchNormal(patch, provider, sessionContext);
            }

            // If here then there were no failures, write application update record:
            List<string> warnings = WriteApplicationUpdateNotes(patch, sessionContext);
            // The update-notes record is written whatever the chosen path reported; problems
            // writing it are added as warnings.
            patchResult.Warnings.AddRange(warnings);
            patchResult.Completed = true;
            return patchResult;
        }

        /// <summary>
        /// Compare the system version, table version and schema version of an on-prem HEAT installation to the
        /// same version in the metadata migration patch file.  The version in the patch file must be same or greater than
        /// that of the installation to be migrated.
        /// </summary>
        public static void VersionCheck(XElement patch)
        {
            // Target must be present; every version string checked below comes from its
            // attributes.
            XElement target = patch.Element("Target");

            // The tenant's system version comes from the running application, not from the
            // package.
            string tenantSys = SaaS.WebUI.Global.ApplicationVersion;
            string packageSys = target.AttributeValue("SystemVersion");
            string generatedSys = target.AttributeValue("SystemTableVersion");
            string targetschemaversion = target.AttributeValue("SystemSchemaVersion");
            Version tenantVersion;
            // A string that cannot be parsed leaves the Version null, and the checks below treat
            // null as missing or invalid.
            VersionUtils.TryParse(tenantSys, out tenantVersion);  // cannot fail in on-prim
            Version packageVersion;
            VersionUtils.TryParse(packageSys, out packageVersion);
            Version requiredVersion;
            // The fixed minimum 723.0 is compared with the package's SystemTableVersion. For
            // example, a table version of 722.9 fails this check and 723.0 passes.
            VersionUtils.TryParse("723.0", out requiredVersion);
            Version tenantGenVersion;
            VersionUtils.TryParse(generatedSys, out tenantGenVersion);
            Version requiredSchemaVersion;
            VersionUtils.TryParse("1.0", out requiredSchemaVersion);
            Version tenantSchemaVersion;
            VersionUtils.TryParse(targetschemaversion, out tenantSchemaVersion);

            // Fails when any value is unparsable, when the tenant's system version is higher than
            // the package's (for example tenant 725.1 with package 725.0), or when the table or
            // schema version is below its fixed minimum.
            if (tenantVersion == null || packageVersion == null ||
                tenantVersion > packageVersion ||
                requiredVersion == null || tenantGenVersion == null ||
                requiredVersion > tenantGenVersion ||
                requiredSchemaVersion == null || tenantSchemaVersion == null ||
                requiredSchemaVersion > tenantSchemaVersion)
            {
                StringBuilder sb = new StringBuilder();
                if (tenantVersion == null || packageVersion == null || tenantVersion > packageVersion) // version lines
                {
                    if (tenantVersion == null)
                    {
                        if (tenantSys == null)
                            sb.Append("The system version is missing in the tenant to be patched.");
                        else
                            sb.AppendFormat("The system version in the tenant to be patched is [{0}] and is invalid.", tenantSys);
                    }
                    else
                    {
                        sb.AppendFormat("The system version in the tenant to be patched is [{0}] and is valid (parsed as [{1}]).", tenantSys, tenantVersion);
                    }
                    sb.AppendLine().AppendLine();

                    if (packageVersion == null)
                    {
                        if (packageSys == null)
                            sb.Append("The target system version is missing in the metadata patch document.");
                        else
                            sb.AppendFormat("The target system version in the metadata patch document is [{0}] and is invalid.", packageSys);
                    }
                    else
                    {
                        sb.AppendFormat("The target system version in the metadata patch document is [{0}] and is valid (parsed as [{1}]).", packageSys, packageVersion);
                    }
                    sb.AppendLine().AppendLine();

                    if (tenantVersion == null || packageVersion == null)
                    {
                        sb.Append("The system version should be present and valid in both the tenant to be patched and the metadata patch document.");
                    }
                    else
                    {
                        sb.Append("The source tenant system version (as in in the metadata patch document) should be equal to or higher than the target system version.");
                    }
                }

                if (requiredVersion == null || tenantGenVersion == null || requiredVersion > tenantGenVersion) // table version lines
                {
                    // A blank line separates this group of messages from any earlier one, so every
                    // failing group appears in a single exception message.
                    if (sb.Length != 0)
                    {
                        sb.AppendLine().AppendLine();
                    }

                    if (requiredVersion == null)
                    {
                        sb.AppendFormat("The target system table version in the tenant to be patched is [{0}] and is invalid.", "723.0");
                    }
                    else
                    {
                        sb.AppendFormat("The target system table version in the tenant to be patched is [{0}] and is valid (parsed as [{1}]).", "723.0", requiredVersion);
                    }
                    sb.AppendLine().AppendLine();

                    if (tenantGenVersion == null)
                    {
                        if (generatedSys == null)
                            sb.Append("The target system table version is missing in the metadata patch document.");
                        else
                            sb.AppendFormat("The target system table version in the metadata patch document is [{0}] and is invalid.", generatedSys);
                    }
                    else
                    {
                        sb.AppendFormat("The target system table version in the metadata patch document is [{0}] and is valid (parsed as [{1}]).", generatedSys, tenantGenVersion);
                    }
                    sb.AppendLine().AppendLine();

                    if (requiredVersion == null || tenantGenVersion == null)
                    {
                        sb.Append("The system table version should be present and valid in both the tenant to be patched and the metadata patch document.");
                    }
                    else
                    {
                        sb.Append("The system table version in the tenant to be patched should be equal to or smaller than the source system table version in the metadata patch document.");
                    }
                }

                if (requiredSchemaVersion == null || tenantSchemaVersion == null || requiredSchemaVersion > tenantSchemaVersion) // schema version lines
                {
                    if (sb.Length != 0)
                    {
                        sb.AppendLine().AppendLine();
                    }

                    if (requiredSchemaVersion == null)
                    {
                        sb.AppendFormat("The system schema version in the tenant to be patched is [{0}] and is invalid.", "1.0");
                    }
                    else
                    {
                        sb.AppendFormat("The system schema version in the tenant to be patched is [{0}] and is valid (parsed as [{1}]).", "1.0", requiredSchemaVersion);
                    }
                    sb.AppendLine().AppendLine();

                    if (tenantSchemaVersion == null)
                    {
                        if (targetschemaversion == null)
                            sb.Append("The target system schema version is missing in the metadata patch document.");
                        else
                            sb.AppendFormat("The target system schema version in the metadata patch document is [{0}] and is invalid.", targetschemaversion);
                    }
                    else
                    {
                        sb.AppendFormat("The target system schema version in the metadata patch document is [{0}] and is valid (parsed as [{1}]).", targetschemaversion, tenantSchemaVersion);
                    }
                    sb.AppendLine().AppendLine();

                    if (requiredSchemaVersion == null || tenantSchemaVersion == null)
                    {
                        sb.Append("The system schema version should be present and valid in both the tenant to be patched and the metadata patch document.");
                    }
                    else
                    {
                        sb.Append("The system schema version in the tenant to be patched should be equal to or smaller than the source system schema version in the metadata patch document.");
                    }
                }

                // Success means no exception; all failing checks are reported together in one
                // InvalidOperationException.
                throw new InvalidOperationException(sb.ToString());
            }
        }

        /// <summary>
        /// Reorders the children of the BusinessObjects group in place. Inserts are reordered only
        /// to collect group base names; their return value is discarded. The call for Updates
        /// returns the composite and group-base elements that were taken out of it.
        /// </summary>
        private static Tuple<List<XElement>, List<XElement>> OrderBusinessObjects(XElement bosEl)
        {
            //in case any of the new insert depends on the BO's that are being updated, first insert then udpate
            XElement insert = bosEl.Element("Inserts");

            // Shared by both calls, so a group base name found among the inserts also pulls the
            // matching base element out of the Updates.
            HashSet<string> groupBaseNames = new HashSet<string>();

            if (insert != null)
            {
                OrderBusinessObjectElements(insert, false, groupBaseNames);
            }

            XElement updates = bosEl.Element("Updates");

            if (updates != null)
            {
                return OrderBusinessObjectElements(updates, true, groupBaseNames);
            }

            // With no Updates element, nothing needs to be applied ahead of the rest of the group,
            // so both lists are empty.
            return new Tuple<List<XElement>, List<XElement>>(new List<XElement>(), new List<XElement>());
        }

        /// <summary>
        /// Arrange the BOs in the Update element so that the composite BOs are added to the first place and the audit BOs are added to the last place.
        /// This will fix the applying patch failure when those BOs are put to the wrong place. 
        /// </summary>
        /// <param name="elements">Either the Insert or the Update elelment.</param>
        /// <param name="updates">If Updates is true, the method may move BO elements after this Updates element if there is the corresponding group BO element in this Updates element.
        ///    If Updates is false, the method is going to move the composite BOs to the first place so that other BOs may use the fields defined in the composite BOs.
        /// </param>
        /// <param name="groupBaseNames">The group base names to locate the group BO.</param>
        private static Tuple<List<XElement>, List<XElement>> OrderBusinessObjectElements(XElement elements, bool updates, HashSet<string> groupBaseNames)
        {
            List<XElement> compositeElements = new List<XElement>();
            List<XElement> groupBaseElements = new List<XElement>();
            List<XElement> auditElements = new List<XElement>();
            List<XElement> groupMemberElements = new List<XElement>();

            foreach (XElement bo in elements.Elements())
            {
                // Each element is put in at most one bucket, checked in this order: an "Audit_"
                // prefix, then "_CompositeContract_", then any id not ending in '#'. Ids ending in
                // '#' that match neither pattern stay where they are.
                string id = bo.Id();
                if (id.StartsWith("Audit_"))
                {
                    auditElements.Add(bo);
                }
                else if (id.Contains("_CompositeContract_"))
                {
                    compositeElements.Add(bo);
                }
                else if (!id.EndsWith("#"))
                {
                    groupMemberElements.Add(bo);
                    // The group base name is the id up to and including its first '#':
                    // "CI#Computer" gives "CI#". An id without '#' gives an empty string, because
                    // IndexOf returns -1.
                    groupBaseNames.Add(id.Substring(0, id.IndexOf("#", StringComparison.InvariantCulture) + 1));
                }
            }

            foreach (XElement bo in compositeElements)
            {
                // Every composite element is detached. For Inserts it goes back in at the front.
                // For Updates it is not re-added and is returned to the caller instead.
                bo.Remove();
                if (!updates)
                {
                    elements.AddFirst(bo);
                }

            }

            foreach (XElement bo in groupMemberElements)
            {
                bo.Remove();
                // Group members go to the end in their original relative order, and audit elements
                // after them, so audit objects come after the objects they belong to.
                elements.Add(bo);
            }

            foreach (XElement bo in auditElements)
            {
                bo.Remove();
                elements.Add(bo);
            }

            if (updates)
            {
                // ToList takes a snapshot of the children, so elements can be removed while
                // iterating. Elements whose id is a group base name, such as "CI#", are taken out
                // of Updates and returned in Item2.
                foreach (XElement bo in elements.Elements().ToList())
                {
                    string id = bo.Id();
                    if (groupBaseNames.Contains(id))
                    {
                        bo.Remove();
                        groupBaseElements.Add(bo);
                    }
                }
            }

            // Item1 holds the detached composite elements and Item2 the group base elements.
            return new Tuple<List<XElement>, List<XElement>>(compositeElements, groupBaseElements);
        }

        /// <summary>
        /// Used when patching a tenant that is created by release upgrade like from 32p3->40p0 or 3.9.5_12->4.0.4
        /// </summary>
        public static PatchResult ApplyPatchExported(XElement patch, IMetadataProvider provider, ISessionContext sessionContext)
        {
            PatchResult result = new PatchResult();

            // The Differences element is assumed present; only its Updates child is checked for
            // null.
            XElement updatesEl = patch.Element("Differences").Element("Updates");

            if (updatesEl == null || !updatesEl.HasElements)
            {
                // With nothing to apply, the patch counts as completed with a warning.
                result.Warnings = new List<string> { "There is nothing to patch: patch element <Updates> not found in the patch" };
                result.Completed = true;
                return result;
            }

            bool needToCreateProject = false;
            bool ValidationRun = true;

            // When PatchContext is the validate marker, this is a validation run. ValidationRun
            // starts true and is cleared here, so in this method it means "not a validation run",
            // and after AddCloseProjectForPackage it means "a project record was written".
            // needToCreateProject becomes true only in a validation run, where it selects the
            // split changelog query below.
            if (((Dictionary<string, object>)((ISessionContextEx)sessionContext).AdditionalData()).ContainsKey(ChangeLogger.PatchContext)
                && ((Dictionary<string, object>)((ISessionContextEx)sessionContext).AdditionalData())[ChangeLogger.PatchContext].ToString() == ChangeLogger.PatchContextValidate)
            {
                ValidationRun = false;
                needToCreateProject = true;
            }

            string sourceTenantId = patch.Element("Source").AttributeValue("TenantID");
            // An id is created even when no project ends up being written; in that case it is not
            // used.
            string projId = ODB.NewGuid(sessionContext.ApplicationID());

            // Determine if project/change Id can be created: Patch is not from validation run
            if (ValidationRun)
            {
                ValidationRun = AddCloseProjectForPackage(patch, sessionContext, sourceTenantId, projId);
            }

            // Changelog data can be attached only to the concrete web session type; other session
            // contexts apply the patch without it.
            bool isWebUiSessionContext = sessionContext is SaaS.WebUI.SessionContext;

            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.Source, sourceTenantId, true);

                string packageName = patch.AttributeValue("Name");
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.PatchName, packageName, true);

                // If a project was written, changes are logged under it with a new transaction id;
                // otherwise they go under the default project id with transaction 0.
                if (ValidationRun)
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ProjId, projId, true);
                    int txId = ChangeLogger.GetNextChangeLogTxId(sessionContext);
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.TxId, txId, true);
                }
                else
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ProjId, ChangeLogger.DefaultProjId, true);
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.TxId, 0, true);
                }
            }

            int fromSeq = 0;
            int toSeq = 0;

            // The Seq of the first and last update elements bound the changelog lookup, so the
            // update elements are assumed to be in ascending Seq order. A missing Seq leaves the
            // bound at 0, and a non-numeric one makes int.Parse throw.
            string seqValue = updatesEl.Elements().First().AttributeValue("Seq");
            if (!string.IsNullOrEmpty(seqValue))
            {
                fromSeq = int.Parse(seqValue);
            }
            seqValue = updatesEl.Elements().Last().AttributeValue("Seq");
            if (!string.IsNullOrEmpty(seqValue))
            {
                toSeq = int.Parse(seqValue);
            }

            // We need to determine seqs alreay applied, and excluse them.
            // Why? Because exported patch is different than release patch.
            // When exported, later exports will include Update operations which were exported in earlier exports.
            // The definitions in exported patch itself have been uniqified by removing all unchanged attribute and
            // elements values, so updating the definition multiple times by the later exports won't cause harm.
            // But the second time we import the same exported patch, for example we use it as a backup for patching tenant, we
            // will see duplicated Update operations, which does cause harm.
            // We need to remove the repeatly applied Updates from the exported patch.
            // We need to do so for each seq group of update operaions in the patch to determine which have been applied
            // and delete repeats, where a group of update operations is applied together in first time and we know
            // before hands a group of update operations will never be split apart in later exports, because
            // later exports will take all updates or some of the updates based upon the timestamp and will not
            // split single update.  
            HashSet<string> appliedSet = new HashSet<string>();
            // Builds the set of Seq values already recorded in the changelog for this source
            // tenant within the range; the updates with those values are skipped later.
            using (Connection connection = new Connection(sessionContext))
            {
                if (!needToCreateProject)
                {
                    appliedSet = ChangeLogger.GetAppliedChangeLog(connection, sourceTenantId, fromSeq, toSeq);
                }
                else
                {
                    appliedSet = ChangeLogger.GetAppliedChangeLogSplitQuery(connection, sourceTenantId, fromSeq, toSeq);
                }
            }

            bool errorsOccurred = false;
            bool cpuUsageOn = false;
            var cpuAttr = patch.Attribute("CpuUsage");
            if (cpuAttr != null)
            {
                // bool.Parse accepts only "true" or "false" in any letter case; any other value
                // throws.
                cpuUsageOn = bool.Parse(cpuAttr.Value);
            }
            StringBuilder builder = new StringBuilder(1024);
            if (cpuUsageOn)
            {
                builder.Append("CPU Usage Info - ").Append(sourceTenantId).Append(':');
            }
            foreach (XElement update in updatesEl.Elements())
            {
                string seq = update.AttributeValue("Seq");
                // Used when DbRevision is missing. If the attribute is present but not a number,
                // TryParse sets the value to 0, not 541.
                int dbRevision = 541;

                string dbRevisionValue = update.AttributeValue("DbRevision");
                if (!string.IsNullOrEmpty(dbRevisionValue))
                {
                    int.TryParse(dbRevisionValue, out dbRevision);
                }

                if (isWebUiSessionContext)
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.SourceChangeId, seq, true);
                    string forSequences = update.AttributeValue("For");
                    if (!string.IsNullOrEmpty(forSequences))
                    {
                        ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.SourceSequences, forSequences, true);
                    }
                }

                using (IConnection keyLogConn = new Connection(sessionContext))
                {
                    // Runs a SELECT of the message on a separate connection, so the start of each
                    // sequence appears in the database's statement activity.
                    SqlEcho(keyLogConn, string.Format("ApplyGroupedActions::Source:{0} Sequence# {1}", sourceTenantId, seq));
                }

                // Set on every iteration, so the closing echo and the CPU summary below run
                // whenever at least one update element was processed.
                errorsOccurred = true;
                // CPU cycles used by this thread. The difference is divided by 1,000,000, so
                // 2,500,000,000 cycles for sequence 12 is logged as "12=2500,".
                ulong groupStart = Win32.GetCurrentThreadCycleTime();
                // Each update element becomes its own group with its own commit, so a failing
                // sequence does not roll back the others.
                PatchResult groupResult = ApplyGroupedActions(provider, sessionContext, new[] { update }, appliedSet, seq, dbRevision);
                result.Errors.AddRange(groupResult.Errors);
                result.Warnings.AddRange(groupResult.Warnings);
                if (cpuUsageOn)
                {
                    builder.Append(seq).Append('=').Append((Win32.GetCurrentThreadCycleTime() - groupStart) / 1000000).Append(',');
                }
            }

            if (errorsOccurred)
            {
                using (IConnection keyLogConn = new Connection(sessionContext))
                {
                    SqlEcho(keyLogConn, string.Format("End of ApplyGroupedAction::Source:{0}", sourceTenantId));
                }
                if (cpuUsageOn)
                {
                    // Removes the trailing comma from the last "seq=cycles," entry.
                    builder.Length--;
                    result.Warnings.Add(builder.ToString());
                }
            }

            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).ClearAdditionalData(true);
            }

            result.Completed = true;
            return result;
        }
        public static PatchResult ApplyPatchNormal(XElement patch, IMetadataProvider provider, ISessionContext sessionContext)
        {
            PatchResult result = new PatchResult();

            // Each entry is applied by its own ApplyGroupedActions call, in list order, and each
            // call commits separately.
            List<IEnumerable<XElement>> definitionGroups = new List<IEnumerable<XElement>>();
            XElement differences = patch.Element("Differences");
            XElement updatesEl = differences.Element("Updates");

            if (updatesEl == null || !updatesEl.HasElements)
            {
                result.Warnings = new List<string> { "There is nothing to patch: patch element <Updates> not found in the patch" };
                result.Completed = true;
                return result;
            }

            bool isWebUiSessionContext = sessionContext is SaaS.WebUI.SessionContext;

            if (isWebUiSessionContext)
            {
                XAttribute attribute = patch.Attribute("OpsConsole");
                // OpsConsole="true", in any letter case, records the changes as coming from the
                // ops console; otherwise, including when the attribute is missing, they are
                // recorded as a release upgrade.
                if ((attribute != null) ? (attribute.Value.ToLower() == "true") : false)
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.Source, ChangeLogger.OpsConsole, true);
                }
                else
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.Source, ChangeLogger.ReleaseUpgrade, true);
                }

                int txId = ChangeLogger.GetNextChangeLogTxId(sessionContext);
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.TxId, txId, true);

                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ReleaseUpgrade, true, true);
            }

            // Here ValidationRun is true for a validation run, the opposite of the flag in
            // ApplyPatchExported.
            bool ValidationRun = false;
            if (((Dictionary<string, object>)((ISessionContextEx)sessionContext).AdditionalData()).ContainsKey(ChangeLogger.PatchContext)
                && ((Dictionary<string, object>)((ISessionContextEx)sessionContext).AdditionalData())[ChangeLogger.PatchContext].ToString() == ChangeLogger.PatchContextValidate)
            {
                ValidationRun = true;
            }
            HashSet<string> appliedSet = new HashSet<string>();

            // Matches items at Updates/<group>/<operation>/<item> that carry a Seq attribute; the
            // first and last in document order bound the changelog lookup.
            IEnumerable<XElement> versionStampedUpdates = patch.XPathSelectElements(@"./Differences/Updates/*/*/*[@Seq]");
            if (versionStampedUpdates.Any())
            {
                // If no item carries Seq, appliedSet stays empty and nothing is skipped as already
                // applied.
                string fromVersion = versionStampedUpdates.First().Attribute("Seq").Value;
                string toVersion = versionStampedUpdates.Last().Attribute("Seq").Value;
                int fromSeq = 0;
                int toSeq = 0;
                if (!string.IsNullOrEmpty(fromVersion))
                {
                    fromSeq = int.Parse(fromVersion);
                }
                if (!string.IsNullOrEmpty(toVersion))
                {
                    toSeq = int.Parse(toVersion);
                }
                using (Connection connection = new Connection(sessionContext))
                {
                    if (!ValidationRun)
                    {
                        appliedSet = ChangeLogger.GetAppliedChangeLog(connection, ChangeLogger.ReleaseUpgrade, fromSeq, toSeq);
                    }
                    else
                    {
                        appliedSet = ChangeLogger.GetAppliedChangeLogSplitQuery(connection, ChangeLogger.ReleaseUpgrade, fromSeq, toSeq);
                    }
                }
            }

            foreach (string name in _patchOrder)
            {
                XElement groupEl = updatesEl.Element(name);
                // Business objects are handled specially: the session data describing new, updated
                // and deleted objects is set first, and then the group is reordered.
                if (groupEl != null && name == "BusinessObjects")
                {
                    if (isWebUiSessionContext)
                        SetAdditionalDataToSessionContext((SaaS.WebUI.SessionContext)sessionContext, groupEl, name);

                    // OrderBusinessObjects removes composite and group-base elements from
                    // groupEl's Updates, so they are not applied twice when groupEl itself is
                    // added below.
                    Tuple<List<XElement>, List<XElement>> groupElements = OrderBusinessObjects(groupEl);


                    if (groupElements.Item1.Any() || groupElements.Item2.Any())
                    {
                        // These elements are wrapped in a new BusinessObjects/Updates group that
                        // is added before the main business object group, so they are committed
                        // first.
                        XElement composites = new XElement("BusinessObjects");
                        XElement updates = new XElement("Updates");
                        if (groupElements.Item1.Any())
                        {
                            updates.Add(groupElements.Item1);
                        }
                        if (groupElements.Item2.Any())
                        {
                            updates.Add(groupElements.Item2);
                        }
                        composites.Add(updates);
                        definitionGroups.Add(new List<XElement> { composites });
                    }
                }

                if (groupEl != null && groupEl.HasElements)
                {
                    // The group as a whole is added in _patchOrder position; because of the block
                    // above, its extracted elements have already been applied by then.
                    definitionGroups.Add(new List<XElement> { groupEl });

                    if (isWebUiSessionContext)
                    {
                        // Only Rules, Grids and ValidationListDefinitions get session data here;
                        // BusinessObjects got it before ordering.
                        if (name == "Rules" || name == "Grids" || name == "ValidationListDefinitions")
                        {
                            SetAdditionalDataToSessionContext((SaaS.WebUI.SessionContext)sessionContext, groupEl, name);
                        }
                    }
                }
            }

            // Every name in _patchOrder plus the role-assignment group; elements with these names
            // are not leftovers.
            HashSet<string> roleAssignmentNodes = new HashSet<string>(_patchOrder) { "Bradalin_def_role_assignments" };

            // Any other group names are applied together in one call after all named groups, in
            // document order.
            IEnumerable<XElement> leftoverElements = updatesEl.Elements().Where(r => !roleAssignmentNodes.Contains(r.Name.ToString()));
            if (leftoverElements != null && leftoverElements.Any())
            {
                definitionGroups.Add(leftoverElements);
            }

            foreach (IEnumerable<XElement> definitionGroup in definitionGroups)
            {
                // Each group's errors and warnings are added to the overall result, and later
                // groups run even after a group reported errors.
                PatchResult groupResult = ApplyGroupedActions(provider, sessionContext, definitionGroup, appliedSet);
                result.Errors.AddRange(groupResult.Errors);
                result.Warnings.AddRange(groupResult.Warnings);
            }

            // Role assignments are applied in a separate call after every other group.
            XElement roleAssignmentUpdates = updatesEl.Element("Bradalin_def_role_assignments");
            if (roleAssignmentUpdates != null)
            {
                PatchResult groupResult = ApplyGroupedActions(provider, sessionContext, new[] { roleAssignmentUpdates }, appliedSet);
                result.Errors.AddRange(groupResult.Errors);
                result.Warnings.AddRange(groupResult.Warnings);
            }

            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).ClearAdditionalData(true);
            }

            // Completed is not set here; ApplyPatch sets it after writing the update notes.
            return result;
        }

        public static PatchResult ApplyPatchFullPackage(XElement patch, IMetadataProvider provider, ISessionContext sessionContext)
        {

            PatchResult result = new PatchResult();

            XElement updatesEl = patch.Element("Differences").Element("Updates");

            if (updatesEl == null || !updatesEl.HasElements)
            {
                result.Warnings = new List<string> { "There is nothing to patch: patch element <Updates> not found in the patch" };
                result.Completed = true;
                return result;
            }


            // A project is written unless this is a validation run; after the call below, the flag
            // also records whether the project insert succeeded.
            bool needToCreateProject = true;
            if (((Dictionary<string, object>)((ISessionContextEx)sessionContext).AdditionalData()).ContainsKey(ChangeLogger.PatchContext)
                && ((Dictionary<string, object>)((ISessionContextEx)sessionContext).AdditionalData())[ChangeLogger.PatchContext].ToString() == ChangeLogger.PatchContextValidate)
            {
                needToCreateProject = false;
            }

            string sourceTenantId = patch.Element("Source").AttributeValue("TenantID");
            string projId = ODB.NewGuid(sessionContext.ApplicationID());

            if (needToCreateProject)
            {
                needToCreateProject = AddCloseProjectForPackage(patch, sessionContext, sourceTenantId, projId);
            }

            bool isWebUiSessionContext = sessionContext is SaaS.WebUI.SessionContext;

            if (isWebUiSessionContext)
            {
                // Session data is built from the package's Replaces elements, because full
                // packages replace whole definitions.
                SetAdditionalDataToSessionContextForReplaces((SaaS.WebUI.SessionContext)sessionContext, updatesEl);
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.Source, sourceTenantId, true);
                if (needToCreateProject)
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ProjId, projId, true);
                    int txId = ChangeLogger.GetNextChangeLogTxId(sessionContext);
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.TxId, txId, true);
                }
                else
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ProjId, ChangeLogger.DefaultProjId, true);
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.TxId, 0, true);
                }
            }


            // Each direct child of Updates is applied as its own group and committed separately,
            // in document order.
            foreach (XElement update in updatesEl.Elements())
            {
                int dbRevision = 541;

                string dbRevisionValue = update.AttributeValue("DbRevision");
                if (!string.IsNullOrEmpty(dbRevisionValue))
                {
                    // A present but non-numeric DbRevision becomes 0; a missing one stays 541.
                    int.TryParse(dbRevisionValue, out dbRevision);
                }

                PatchResult groupResult = ApplyGroupedActions(provider, sessionContext, new[]
                        { update }, new HashSet<string>(), null, dbRevision);
                result.Errors.AddRange(groupResult.Errors);
                result.Warnings.AddRange(groupResult.Warnings);
            }

            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).ClearAdditionalData(true);
            }

            result.Completed = true;
            return result;
        }

        public static bool AddCloseProjectForPackage(XElement patch, ISessionContext sessionContext, string sourceTenantId, string projId)
        {
            string packageName = patch.AttributeValue("Name");
            string packageCreatedDate = patch.AttributeValue("TimeStamp");

            // Name - ProjId is 100 char long in Bradalin_ops_project table.
            string defaultDate = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            // Room left for the package name in the 100-character column, after the tenant id, the
            // date and two " // " separators of 4 characters each. With a 30-character tenant id:
            // 100 - (30 + 19 + 8) = 43, so a longer package name is cut to 43 characters and the
            // full name is exactly 100 characters.
            int trimLength = 100 - (sourceTenantId.Length + defaultDate.Length + 8);
            string packageConfigProjName = "";
            if (trimLength >= 0)
            {
                string trimmedPatcheName = "";
                if (packageName.Length > trimLength)
                {
                    trimmedPatcheName = packageName.Substring(0, trimLength);
                }
                else
                {
                    trimmedPatcheName = packageName;
                }

                packageConfigProjName = string.Format("{0} // {1} // {2}", trimmedPatcheName, sourceTenantId, defaultDate);
            }
            else
            {
                // When the tenant id alone exceeds the budget, "Pkg" replaces the package name and
                // the tenant id is shortened by the overflow plus 3. An 80-character id gives
                // trimLength -7 and keeps 80 - 7 - 3 = 70 characters: 3 + 4 + 70 + 4 + 19 = 100.
                packageConfigProjName = string.Format("{0} // {1} // {2}", "Pkg", sourceTenantId.Substring(0, sourceTenantId.Length + trimLength - 3), defaultDate);
            }

            try
            {
                // The description quotes the package's TimeStamp attribute exactly as written.
                AddProject(sessionContext, projId, packageConfigProjName, "Changes applied from package exported on " + packageCreatedDate);
                return true;
            }
            catch (Exception ex)
            {
                // A failed insert is only logged as a warning; the false result makes callers log
                // the changes under the default project.
                _logger.LogWarn((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Unable to add project to database for package - RecID:{0} Name:{1}", projId, packageConfigProjName));
            }
            return false;
        }
        private static void AddProject(ISessionContext sessionContext, string id, string name,
            string description)
        {
            // In a validation run nothing is written.
            if (ChangeLogger.GetSourceInfoFromSessionContext(sessionContext).PatchContext == ChangeLogger.PatchContextValidate)
            {
                return;
            }

            using (Connection connection = new Connection(sessionContext))
            {
                //insert the Event
                Insert insEvent = new Insert("Bradalin_ops_project");
                insEvent.Connection = connection;

                DateTime modDatetime = DateTime.UtcNow;
                insEvent.SetValue("RecId", id);
                insEvent.SetValue("CreatedBy", sessionContext.LoginID());
                insEvent.SetValue("CreatedDateTime", modDatetime);
                insEvent.SetValue("LastModBy", sessionContext.LoginID());
                insEvent.SetValue("LastModDateTime", modDatetime);
                insEvent.SetValue("Name", name);
                insEvent.SetValue("Description", description);
                // The project is stored as closed.
                insEvent.SetValue("IsOpen", false);
                insEvent.Execute();
            }
        }


        public static List<string> WriteApplicationUpdateNotes(XElement patch, ISessionContext sessionContext)
        {
            List<string> errors = new List<string>();

            // A validation run writes no notes and returns no warnings.
            if (ChangeLogger.GetSourceInfoFromSessionContext(sessionContext).PatchContext == ChangeLogger.PatchContextValidate)
            {
                return errors;
            }

            DateTime modDateTime = DateTime.UtcNow;
            XElement source = patch.Element("Source");
            XElement target = patch.Element("Target");

            string tenantSys = target.AttributeValue("SystemVersion");
            string generatedSys = target.AttributeValue("SystemTableVersion");
            string targetschemaversion = target.AttributeValue("SystemSchemaVersion");

            DateTime creation;
            DateTime patchMod;
            TimeZoneInfo creationTimeZoneInfo;
            TimeZoneInfo patchModTimeZoneInfo;

            string timeZone = patch.AttributeValue("TimeZone");
            // The package creation time is used only when both TimeStamp and a serialized
            // TimeZoneInfo are valid. The parsed time is read as a local-clock value and converted
            // into the package's time zone for display.
            if (DateTime.TryParse(patch.AttributeValue("TimeStamp"), out creation) && TryParseTimeZoneInfo(timeZone, out creationTimeZoneInfo))
            {
                DateTime creationUnspecified = DateTime.SpecifyKind(creation, DateTimeKind.Unspecified);
                creation = TimeZoneInfo.ConvertTime(creationUnspecified, TimeZoneInfo.Local, creationTimeZoneInfo);
                DateTime creationUTC = TimeZoneInfo.ConvertTime(creationUnspecified, TimeZoneInfo.Local, TimeZoneInfo.Utc);
            }
            else
            {
                // Otherwise the notes show the current local time and the local time zone.
                creation = DateTime.Now;
                creationTimeZoneInfo = TimeZoneInfo.Local;
            }

            XElement notes = patch.Element("Notes");
            if (notes == null || notes.Value.IsNullOrEmpty())
            {
                patchMod = DateTime.Now;
                patchModTimeZoneInfo = TimeZoneInfo.Local;
            }
            else
            {
                string notesTimeZone = notes.AttributeValue("TimeZone");
                // The applied time follows the same rules, using the Notes element's own TimeStamp
                // and TimeZone.
                if (DateTime.TryParse(notes.AttributeValue("TimeStamp"), out patchMod) && TryParseTimeZoneInfo(notesTimeZone, out patchModTimeZoneInfo))
                {
                    DateTime patchModUnspecified = DateTime.SpecifyKind(patchMod, DateTimeKind.Unspecified);
                    patchMod = TimeZoneInfo.ConvertTime(patchModUnspecified, TimeZoneInfo.Local, patchModTimeZoneInfo);
                    DateTime patchModifiedUTC = TimeZoneInfo.ConvertTime(patchModUnspecified, TimeZoneInfo.Local, TimeZoneInfo.Utc);
                }
                else
                {
                    patchMod = DateTime.Now;
                    patchModTimeZoneInfo = TimeZoneInfo.Local;
                }
            }

            // Builds a readable summary of the source and target hosts, tenants, users, roles and
            // versions, followed by both times and the server's local time zone.
            StringBuilder notesBuilder = new StringBuilder();
            notesBuilder.AppendLine("Applied Patch Built From:")
                .AppendLine("\tSource Metadata")
                .AppendFormat("\t\tHost: {0}", source.AttributeValue("Host")).AppendLine()
                .AppendFormat("\t\tTenant ID: {0}", source.AttributeValue("TenantID")).AppendLine()
                .AppendFormat("\t\tUser Name: {0}", source.AttributeValue("Username")).AppendLine()
                .AppendFormat("\t\tRole Name: {0}", source.AttributeValue("RoleName")).AppendLine()
                .AppendFormat("\t\tSystem Version: {0}", source.AttributeValue("SystemVersion")).AppendLine()
                .AppendFormat("\t\tSystem Table Version: {0}", source.AttributeValue("SystemTableVersion")).AppendLine()
                .AppendFormat("\t\tSystem Schema Version: {0}", source.AttributeValue("SystemSchemaVersion")).AppendLine()
                .AppendLine("\tTarget Metadata")
                .AppendFormat("\t\tHost: {0}", target.AttributeValue("Host")).AppendLine()
                .AppendFormat("\t\tTenant ID: {0}", target.AttributeValue("TenantID")).AppendLine()
                .AppendFormat("\t\tUser Name: {0}", target.AttributeValue("Username")).AppendLine()
                .AppendFormat("\t\tRole Name: {0}", target.AttributeValue("RoleName")).AppendLine()
                .AppendFormat("\t\tSystem Version: {0}", tenantSys).AppendLine()
                .AppendFormat("\t\tSystem Table Version: {0}", generatedSys).AppendLine()
                .AppendFormat("\t\tSystem Schema Version: {0}", targetschemaversion).AppendLine()
                .AppendFormat("Patch Created: {0} [{1}]", creation, creationTimeZoneInfo).AppendLine()
                .AppendFormat("Patch Applied: {0} [{1}]", patchMod, patchModTimeZoneInfo).AppendLine()
                .AppendFormat("Local Time Zone: {0}", TimeZoneInfo.Local);
            if (notes != null && notes.Value.IsNotNullOrEmpty())
            {
                // Free-text user notes are added only when the Notes element has text.
                notesBuilder.AppendLine().AppendLine().AppendLine("User Notes:").Append(notes.Value);
            }

            using (Connection connection = new Connection(sessionContext))
            {
                ObjectInsert insertNotes = new ObjectInsert(sessionContext)
                {
                    Connection = connection
                };
                insertNotes.AddTable("BRADALIN_Application_Update_Notes#");

                // Every application of a patch inserts a new notes row with a fresh RecId; earlier
                // rows are not changed.
                insertNotes.SetValue("RecId", ODB.NewGuid(sessionContext.ApplicationID()));
                insertNotes.SetValue("CreatedBy", sessionContext.LoginID());
                insertNotes.SetValue("CreatedDateTime", modDateTime);
                insertNotes.SetValue("LastModBy", sessionContext.LoginID());
                insertNotes.SetValue("LastModDateTime", DateTime.UtcNow);
                insertNotes.SetValue("Notes", notesBuilder.ToString());

                try
                {
                    // A failed insert is returned as a message and logged, not thrown; ApplyPatch
                    // adds it to the warnings.
                    insertNotes.Execute();
                }
                catch (Exception ex)
                {
                    errors.Add(string.Format("Error during patch notes insert: {0}", ex.ToString()));
                    _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, "Error during patch notes insert.");
                }
            }
            return errors;
        }

        private static void SetAdditionalDataToSessionContext(SaaS.WebUI.SessionContext sessionContext, XElement groups, string elName)
        {
            // Groups every child of the operation elements (Inserts, Updates, Deletes) by
            // operation name. A missing operation gives an empty sequence from the lookup, not an
            // error.
            var groupMap = groups.Elements().SelectMany(operation => operation.Elements(),
                (operation, operationPatch) => new { Name = operation.Name.ToString(), Patch = operationPatch }).ToLookup(o => o.Name, o => o.Patch);

            IEnumerable<XElement> inserts = groupMap["Inserts"];
            IEnumerable<XElement> updates = groupMap["Updates"];
            IEnumerable<XElement> deletes = groupMap["Deletes"];

            if (elName == "BusinessObjects")
            {
                Dictionary<string, TableMetaData> newObjects = new Dictionary<string, TableMetaData>();
                Dictionary<string, HashSet<string>> newFields = new Dictionary<string, HashSet<string>>();
                foreach (XElement insert in inserts)
                {
                    // New objects are converted to native TableMetaData. A second insert with the
                    // same TableRef makes Dictionary.Add throw.
                    TableMetaData tmd = (TableMetaData)MetadataStandardizer.StandardToNative(insert, sessionContext);
                    newObjects.Add(tmd.TableRef, tmd);
                    HashSet<string> fields = new HashSet<string>(tmd.Fields.Keys);
                    newFields.Add(tmd.TableRef, fields);
                }
                sessionContext.SetAdditionalData(elName, newObjects, true);
                HashSet<string> updatedObjects = new HashSet<string>();
                foreach (XElement update in updates)
                {
                    updatedObjects.Add(update.Id());
                    // For an updated object, only the fields the update inserts are recorded in
                    // NewFields, keyed by the object's id.
                    IEnumerable<XElement> fieldInserts = update.XPathSelectElements("./Updates/Fields/Inserts/Field");
                    if (fieldInserts.Any())
                    {
                        HashSet<string> fieldNames = new HashSet<string>(
                            fieldInserts.Select(r => r.Id()));
                        newFields.Add(update.Id(), fieldNames);
                    }
                }
                HashSet<string> deletedObjects = new HashSet<string>();
                foreach (XElement delete in deletes)
                {
                    deletedObjects.Add(delete.Id());
                }
                // Stored under "UpdateBusinessObjects", "NewFields" and "DeleteBusinessObjects";
                // the inserted objects were stored under "BusinessObjects".
                sessionContext.SetAdditionalData("Update" + elName, updatedObjects, true);
                sessionContext.SetAdditionalData("NewFields", newFields, true);
                sessionContext.SetAdditionalData("Delete" + elName, deletedObjects, true);
            }
            else if (elName == "ValidationListDefinitions")
            {
                Dictionary<string, ValidationListDefinition> newValidationListDefinitions = new Dictionary<string, ValidationListDefinition>();
                foreach (XElement insert in inserts)
                {
                    ValidationListDefinition newValidationListDefinition = (ValidationListDefinition)MetadataStandardizer.StandardToNative(insert, sessionContext);
                    newValidationListDefinitions.Add(newValidationListDefinition.RecId, newValidationListDefinition);
                }
                sessionContext.SetAdditionalData(elName, newValidationListDefinitions, true);
            }
            else if (elName == "Rules" || elName == "Grids")
            {
                // For rules and grids only ids are recorded, and inserts and updates go into the
                // same set.
                HashSet<string> newOrUpdated = new HashSet<string>();
                foreach (XElement insert in inserts)
                {
                    newOrUpdated.Add(insert.Id());
                }
                foreach (XElement update in updates)
                {
                    newOrUpdated.Add(update.Id());
                }
                sessionContext.SetAdditionalData(elName, newOrUpdated, true);
            }
        }

        private static void SetAdditionalDataToSessionContextForReplaces(SaaS.WebUI.SessionContext sessionContext, XElement updates)
        {
            // Takes the Replaces children of every group under Updates; each replaced element is
            // sorted by its metadata type.
            IEnumerable<XElement> replaces = updates.XPathSelectElements("./*/Replaces");
            Dictionary<string, TableMetaData> newObjects = new Dictionary<string, TableMetaData>();
            Dictionary<string, HashSet<string>> newFields = new Dictionary<string, HashSet<string>>();
            Dictionary<string, ValidationListDefinition> newValidationListDefinitions = new Dictionary<string, ValidationListDefinition>();
            HashSet<string> updatedGrids = new HashSet<string>();
            HashSet<string> updatedRules = new HashSet<string>();
            foreach (XElement replace in replaces.Elements())
            {
                MetadataType mdType = replace.MetadataType();
                switch (mdType)
                {
                    case MetadataType.BusinessObjectDefinition:
                        {
                            TableMetaData tmd = (TableMetaData)MetadataStandardizer.StandardToNative(replace, sessionContext);
                            string businessObject = tmd.TableRef;
                            // If the same business object is replaced more than once, the last
                            // definition and its field set win.
                            if (newObjects.ContainsKey(businessObject))
                            {
                                newObjects.Remove(businessObject);
                            }
                            HashSet<string> fields = new HashSet<string>(tmd.Fields.Keys);
                            if (newFields.ContainsKey(businessObject))
                            {
                                newFields.Remove(businessObject);
                            }
                            newObjects.Add(businessObject, tmd);
                            newFields.Add(businessObject, fields);
                        }
                        break;
                    case MetadataType.ValidationListDefinition:
                        {
                            ValidationListDefinition newValidationListDefinition = (ValidationListDefinition)MetadataStandardizer.StandardToNative(replace, sessionContext);
                            if (newValidationListDefinitions.ContainsKey(newValidationListDefinition.RecId))
                            {
                                newValidationListDefinitions.Remove(newValidationListDefinition.RecId);
                            }
                            newValidationListDefinitions.Add(newValidationListDefinition.RecId, newValidationListDefinition);
                        }
                        break;
                    case MetadataType.GridDefinition:
                        {
                            string id = replace.Id();
                            if (!updatedGrids.Contains(id))
                            {
                                updatedGrids.Add(id);
                            }
                        }
                        break;
                    case MetadataType.RuleDefinition:
                        {
                            string id = replace.Id();
                            if (!updatedRules.Contains(id))
                            {
                                updatedRules.Add(id);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            // All five keys are set every time, even when empty, which overwrites anything stored
            // under them earlier.
            sessionContext.SetAdditionalData("BusinessObjects", newObjects, true);
            sessionContext.SetAdditionalData("NewFields", newFields, true);
            sessionContext.SetAdditionalData("ValidationListDefinitions", newValidationListDefinitions, true);
            sessionContext.SetAdditionalData("Rules", updatedRules, true);
            sessionContext.SetAdditionalData("Grids", updatedGrids, true);
        }

        private static PatchResult ApplyGroupedActions(IMetadataProvider provider, ISessionContext sessionContext, IEnumerable<XElement> definitionGroup, HashSet<string> appliedSet, string seq = null, int dbRevision = 0)
        {
            // Collects the children of every operation element across all group elements in the
            // list, so a single call can cover several groups.
            var groupMap = definitionGroup.Elements().SelectMany(operation => operation.Elements(),
                    (operation, operationPatch) => new { Name = operation.Name.ToString(), Patch = operationPatch }).ToLookup(o => o.Name, o => o.Patch);

            IEnumerable<XElement> inserts = groupMap["Inserts"];

            IEnumerable<XElement> updates = groupMap["Updates"];

            IEnumerable<XElement> deletes = groupMap["Deletes"];

            IEnumerable<XElement> replaces = groupMap["Replaces"];

            // The order is fixed: deletes, then inserts, then updates, then replaces.
            return ApplyGroupedActions(provider, sessionContext, deletes, inserts, updates, replaces, appliedSet, seq, dbRevision);

        }

        private static PatchResult ApplyGroupedActions(IMetadataProvider provider, ISessionContext sessionContext, IEnumerable<XElement> deletes, IEnumerable<XElement> inserts, IEnumerable<XElement> updates, IEnumerable<XElement> replaces, HashSet<string> appliedSet, string seq = null, int dbRevision = 0)
        {
            PatchResult result = new PatchResult();
            // Text added to messages to name the sequence. It is replaced by IsSequenceApplied for
            // each item and set again before the commit.
            string seqFlag = !string.IsNullOrEmpty(seq) ? " for seq = " + seq : "";

            bool isWebUiSessionContext = sessionContext is SaaS.WebUI.SessionContext;

            IMetadataAccess accessor = provider.GetAccessor();
            IMetadataUpdate updater = provider.GetUpdater();


            // start changes for validation run
            bool ValidationRun;
            // Gets the schema-validator state left by the previous group and whether this is a
            // validation run; in a validation run, reads and writes go through the in-memory
            // validator.
            object sqlSchemaObject = ChangeLogger.GetPatchSqlSchemaObjectState(sessionContext, out ValidationRun);
            updater.InMemoryValidator = ValidationRun;
            accessor.InMemoryValidator = ValidationRun;
            // End changes for validation run

            List<TransactionalResult> transactionalResult = new List<TransactionalResult>();

            // DELETES
            foreach (XElement delete in deletes)
            {
                MetadataType mdType = delete.MetadataType();
                string nameElementValue = GetNameElementValueBusinessObjectName(delete);
                // An item whose sequence is already in appliedSet is skipped with a warning
                // instead of being deleted again.
                if (IsSequenceApplied(sessionContext, appliedSet, seq, delete, isWebUiSessionContext, out seqFlag))
                {
                    result.Warnings.Add(string.Format("Warning : Package with delete operation for {0} {1} with seq={2} is already applied.",
                        mdType, nameElementValue, seq));
                }
                else
                {
                    ApplyDeletion(sessionContext, delete, isWebUiSessionContext, ref seqFlag, updater, transactionalResult, ref sqlSchemaObject);
                }
            }

            // INSERTS
            foreach (XElement insert in inserts)
            {
                MetadataType mdType = insert.MetadataType();
                string nameElementValue = GetNameElementValueBusinessObjectName(insert);
                if (IsSequenceApplied(sessionContext, appliedSet, seq, insert, isWebUiSessionContext, out seqFlag))
                {
                    result.Warnings.Add(string.Format("Warning : Package with insert operation for {0} {1} with seq={2} is already applied.",
                        mdType, nameElementValue, seq));
                }
                else
                {
                    ApplyInsertion(sessionContext, dbRevision, insert, isWebUiSessionContext, ref seqFlag, updater, transactionalResult, ref sqlSchemaObject);

                }
            }

            // UPDATES
            foreach (XElement update in updates)
            {
                MetadataType mdType = update.MetadataType();
                string nameElementValue = GetNameElementValueBusinessObjectName(update);

                if (IsSequenceApplied(sessionContext, appliedSet, seq, update, isWebUiSessionContext, out seqFlag))
                {
                    result.Warnings.Add(string.Format("Warning : Package with update operation for {0} {1} with seq={2} is already applied.",
                        mdType, nameElementValue, seq));
                }
                else
                {
                    ApplyUpdate(sessionContext, dbRevision, update, isWebUiSessionContext, ref seqFlag, updater, transactionalResult, accessor, ref sqlSchemaObject);

                }
            }

            //REPLACES
            foreach (XElement replace in replaces)
            {
                // Replaces are never checked against appliedSet, and their messages use the
                // seqFlag left by the last check above.
                ApplyReplace(sessionContext, dbRevision, replace, isWebUiSessionContext, ref seqFlag, updater, transactionalResult, accessor, ref sqlSchemaObject);

            }

            // Reset to the group-level sequence for the commit messages below.
            seqFlag = string.IsNullOrEmpty(seq) ? "" : " for seq = " + seq;

            // Only a transactional updater has a commit step. Its results and any commit exception
            // are added to the results collected so far.
            if (updater is ITransactionalMetadataUpdate)
            {
                try
                {
                    // The validator state has passed through every operation above and is given to
                    // the commit, so the commit sees the schema changes the group made.
                    updater.ValidatorSqlSchemaState = sqlSchemaObject;
                    transactionalResult.AddRange((updater as ITransactionalMetadataUpdate).Commit());
                }
                catch (Exception ex)
                {
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError,
                       string.Format("Error during metadata commit operation{1}: {0}", ex.Message, seqFlag),
                        TransactionalCode.VerifyInternalState));

                    _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, "Error during commit of metadata patch operation.");

                    // The inner exception's message is added as a second error entry, since it
                    // often holds the underlying cause.
                    if (ex.InnerException != null)
                    {
                        transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError,
                       string.Format("Error during metadata commit operation{1}: {0}", ex.InnerException.Message, seqFlag),
                        TransactionalCode.VerifyInternalState));

                        _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, "Error during commit of metadata patch operation.");
                    }
                }
                sqlSchemaObject = updater.ValidatorSqlSchemaState;
            }

            // Stores the validator state in the session, so the next ApplyGroupedActions call
            // continues from this group's schema state.
            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, sqlSchemaObject, true);
            }

            foreach (TransactionalResult tr in transactionalResult)
            {
                // Only errors get a code prefix; warnings get none.
                string transactionalCode = tr.TransactionalResultType == TransactionalResult.TransactionalError ? tr.GetTransactionalCode() : string.Empty;

                if (!string.IsNullOrEmpty(transactionalCode))
                {
                    transactionalCode += ": ";
                }

                string message = string.Format("{0}{1} during metadata commit operation{2}: {3}", transactionalCode, tr.TransactionalResultType, seqFlag, tr.GetTransactionalMessage());
                // Errors and warnings from the updater and the commit end up in the matching list
                // of the group's result and in the log.
                if (tr.TransactionalResultType == TransactionalResult.TransactionalError)
                {
                    result.Errors.Add(message);
                    _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), tr.ExceptionInfo, "Error during commit of metadata patch operation.");
                }
                else
                {
                    result.Warnings.Add(message);
                    _logger.LogWarn((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), tr.ExceptionInfo, "Warning during commit of metadata patch operation.");
                }
            }


            return result;
        }

        private static void ApplyUpdate(ISessionContext sessionContext, int dbRevision, XElement update, bool isWebUiSessionContext, ref string seqFlag, IMetadataUpdate updater, List<TransactionalResult> transactionalResult, IMetadataAccess accessor, ref object sqlSchemaObject)
        {
            // Marks the session's changes as to be published.
            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ToPublish, true, true);
            }

            MetadataType mdType = update.MetadataType();
            string nameElementValue = GetNameElementValueBusinessObjectName(update);
            // These three types are sent to the updater exactly as the package states them, with
            // no merge against the stored definition.
            if (mdType == MetadataType.QuickActionDefinition
                || mdType == MetadataType.RoleAssignmentDefinition
                || mdType == MetadataType.BusinessObjectAuditDefinition)
            {
                try
                {
                    updater.ValidatorSqlSchemaState = sqlSchemaObject;
                    transactionalResult.AddRange(updater.Update(mdType, update));
                }
                catch (Exception ex)
                {
                    string dbgMessage = string.Format(" - " + update.Name);
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError,
                        string.Format("Error during metadata update operation{3}. MetadataType: {1}{4}, ID: {0}{5}; {2}",
                            update.Id(), mdType, ex.Message, seqFlag, dbgMessage, nameElementValue),
                            TransactionalCode.VerifyInternalState));
                    _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error during metadata update operation. " +
                        "MetadataType: {1}{2}, ID: {0}", update.Id(), mdType, dbgMessage));
                }
                sqlSchemaObject = updater.ValidatorSqlSchemaState;
            }
            else
            {

                String objRecId = update.Id();
                if (mdType == MetadataType.BusinessObjectField && update.Attribute("ObjectType") != null)
                {
                    // Field ids are made unique per business object by combining the ObjectType
                    // attribute with the field id.
                    objRecId = Meta.CreateId(update.Attribute("ObjectType").Value, objRecId);
                }

                accessor.ValidatorSqlSchemaState = sqlSchemaObject;

                // The current stored definition is needed because an update holds only
                // differences. A null or non-Just result becomes a warning and the item is
                // skipped, not failed.
                Option<XElement> originalPatch = accessor.Get(mdType, objRecId);
                if (originalPatch == null)
                {
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning,
                        string.Format("Warning during metadata update operation{3}. MetadataType: {1}, ID: {0}{4}; {2}",
                            update.Id(), mdType, "Item does not exist anymore.", seqFlag, nameElementValue)));
                    return;
                }
                else if (!(originalPatch is Just<XElement>))
                {
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning,
                        string.Format("Warning during metadata update operation{3}. MetadataType: {1}, ID: {0}{4}; {2}",
                            update.Id(), mdType, "Item does not exist.", seqFlag, nameElementValue)));
                    return;
                }

                try
                {
                    //Version Handling...Make copies, check differences and quiet differneces by coping from the current
                    new MetedataVersionUpgrade().UpgradeUpdate(update, dbRevision, sessionContext);

                    updater.ValidatorSqlSchemaState = sqlSchemaObject;

                    XElement originalPatchValue = ((Just<XElement>)originalPatch).Value;

                    List<string> warnings = new List<string>();
                    // Merges the update's differences into the stored definition to get the full
                    // new definition. Any merge warnings are combined into one warning below, and
                    // the merged definition is still saved.
                    XElement patchToUpdate = originalPatchValue.Patch(update, warnings);

                    if (warnings.Any())
                    {
                        StringBuilder warningsText = new StringBuilder();
                        foreach (string warning in warnings)
                        {
                            warningsText.AppendLine(warning);
                        }

                        transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning,
                            string.Format("Warning during metadata update operation{3}. MetadataType: {1}, ID: {0}{4}; {2}",
                            update.Id(), mdType, warningsText.ToString(), seqFlag, nameElementValue)));

                        _logger.LogWarn((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), string.Format("Warning during metadata update operation{2}. " +
                            "MetadataType: {1}, ID: {0}: {3}", update.Id(), mdType, seqFlag, warningsText.ToString()), "");
                    }

                    // The updater receives the full merged definition, not the difference element.
                    transactionalResult.AddRange(updater.Update(mdType, patchToUpdate));
                }
                catch (Exception ex)
                {
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError,
                        string.Format("Error during metadata update operation{3}. MetadataType: {1}, ID: {0}{4}; {2}",
                        update.Id(), mdType, ex.Message, seqFlag, nameElementValue), TransactionalCode.VerifyInternalState));
                    _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error during metadata update operation{2}. " +
                        "MetadataType: {1}, ID: {0}", update.Id(), mdType, seqFlag));
                }
                // Returns the validator state so the next operation in the group sees this change.
                sqlSchemaObject = updater.ValidatorSqlSchemaState;
            }
        }

        private static void ApplyReplace(ISessionContext sessionContext, int dbRevision, XElement replace, bool isWebUiSessionContext, ref string seqFlag, IMetadataUpdate updater, List<TransactionalResult> transactionalResult, IMetadataAccess accessor, ref object sqlSchemaObject)
        {
            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ToPublish, true, true);
            }

            MetadataType mdType = replace.MetadataType();
            bool targetExists = false;
            if (mdType == MetadataType.QuickActionDefinition)
            {
                string element = replace.Name.ToString();
                // Finds the business object that holds quick actions from the element name:
                // "CI.Computer" becomes "CI#Computer" and "Incident" becomes "Incident#". The
                // replace counts as an existing target only if a record with the element's id is
                // found in that object.
                string fullQuickActionName = element.Contains(".") ? element.Replace(".", "#") : element + "#";
                using (Connection connection = new Connection(sessionContext))
                {
                    BusinessObjectDefinition boDef = ChangeLogHelper.GetBusinessObjectDefinition(sessionContext, connection, fullQuickActionName);
                    if (boDef != null)
                    {
                        DataAccess da = new DataAccess();
                        if (da.Get(connection, boDef, replace.Id()) != null)
                        {
                            targetExists = true;
                        }
                    }
                }
            }
            else
            {
                String objRecId = replace.Id();
                if (mdType == MetadataType.BusinessObjectField && replace.Attribute("ObjectType") != null)
                {
                    objRecId = Meta.CreateId(replace.Attribute("ObjectType").Value, objRecId);
                }

                accessor.ValidatorSqlSchemaState = sqlSchemaObject;

                Option<XElement> originalPatch = accessor.Get(mdType, objRecId);
                // For every other type, the target exists when the accessor returns a Just value.
                targetExists = originalPatch != null && originalPatch is Just<XElement>;
            }

            updater.ValidatorSqlSchemaState = sqlSchemaObject;

            try
            {
                // A replace is not merged: the upgraded element is inserted when the target is
                // missing and sent whole as an update when it exists, so the stored definition is
                // overwritten completely.
                if (!targetExists)
                {
                    new MetedataVersionUpgrade().UpgradeInsert(replace, dbRevision, sessionContext);
                    transactionalResult.AddRange(updater.Insert(replace.MetadataType(), replace));
                }
                else
                {
                    new MetedataVersionUpgrade().UpgradeInsert(replace, dbRevision, sessionContext);
                    transactionalResult.AddRange(updater.Update(mdType, replace));
                }
            }
            catch (Exception ex)
            {
                string dbgMessage = mdType == MetadataType.QuickActionDefinition ? " - " + replace.Name : "";
                string nameElementValue = GetNameElementValueBusinessObjectName(replace);
                transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError, string.Format("Error during metadata replace operation{3}. MetadataType: {1}{4}, ID: {0}{5}; {2}"
                    , replace.Id(), mdType, ex.Message, seqFlag, dbgMessage, nameElementValue), TransactionalCode.VerifyInternalState));
                _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error during metadata replace operation. " +
                    "MetadataType: {1}{2}, ID: {0}", replace.Id(), mdType, dbgMessage));
            }
            sqlSchemaObject = updater.ValidatorSqlSchemaState;
        }

        private static bool IsSequenceApplied(ISessionContext sessionContext, HashSet<string> appliedSet, string seq, XElement update, bool isWebUiSessionContext, out string seqFlag)
        {
            // With a group-level seq (the exported path) that value applies to every item;
            // otherwise the item's own sequence is used.
            string inputSeq = seq;
            if (string.IsNullOrEmpty(seq))
            {
                inputSeq = update.Sequence();
                // if seq attribute or element is missing, fall back of applying
                if (string.IsNullOrEmpty(inputSeq))
                {
                    // An item without any sequence is never treated as applied, so it is always
                    // applied.
                    update.TrimAttribute("Seq");
                    seqFlag = "";
                    return false;
                }

            }

            // From here on, messages for this item name its sequence.
            seqFlag = " for seq = " + inputSeq;
            // if seq has already been applied, log warning and skip
            if (appliedSet.Contains(inputSeq))
            {
                return true;
            }

            // not applied yet, remove Seq to avoid affecting logging; when applying via cmdTxt, keep Seq for logging
            if (string.IsNullOrEmpty(seq))
            {
                if (isWebUiSessionContext)
                {
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.SourceChangeId, inputSeq, true);
                    string forSequences = update.ForSequences();
                    ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.SourceSequences, forSequences, true);
                }

                update.TrimAttribute("For");
            }
            return false;
        }

        private static void ApplyDeletion(ISessionContext sessionContext, XElement d, bool isWebUiSessionContext, ref string seqFlag, IMetadataUpdate updater, List<TransactionalResult> transactionalResult, ref object sqlSchemaObject)
        {
            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ToPublish, true, true);
            }
            MetadataType mdType = d.MetadataType();
            try
            {
                updater.ValidatorSqlSchemaState = sqlSchemaObject;
                if (mdType == MetadataType.QuickActionDefinition)
                {
                    // Quick actions are deleted with a key made of the element name and the id,
                    // joined by '/'.
                    transactionalResult.AddRange(updater.Delete(d.MetadataType(), d.Name + "/" + d.Id()));
                }
                else if (mdType == MetadataType.BusinessObjectField)
                {
                    string fieldId = d.Id();
                    if (d.Element("TableRef") != null)
                    {
                        // For fields, the id is made unique by the TableRef child element. This
                        // differs from updates and replaces, which use the ObjectType attribute.
                        fieldId = Meta.CreateId(d.Element("TableRef").Value, d.Id());
                    }

                    transactionalResult.AddRange(updater.Delete(d.MetadataType(), fieldId));
                }
                else
                {
                    transactionalResult.AddRange(updater.Delete(d.MetadataType(), d.Id()));
                }
            }
            catch (Exception ex)
            {
                string dbgMessage = d.MetadataType() == MetadataType.QuickActionDefinition ? " - " + d.Name : "";
                string nameElementValue = GetNameElementValueBusinessObjectName(d);
                transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError, string.Format("Error during metadata delete operation{3}. MetadataType: {1}" +
                    "{4}, ID: {0}{5}; {2}", d.Id(), d.MetadataType(), ex.Message, seqFlag, dbgMessage, nameElementValue), TransactionalCode.VerifyInternalState));
                _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error during metadata delete operation. " +
                    "MetadataType: {1}{2}, " +
                    "ID: {0}", d.Id(), d.MetadataType(), dbgMessage));
            }
            // Returns the validator state after the delete, as the other operations do.
            sqlSchemaObject = updater.ValidatorSqlSchemaState;
        }

        private static void ApplyInsertion(ISessionContext sessionContext, int dbRevision, XElement i, bool isWebUiSessionContext, ref string seqFlag, IMetadataUpdate updater, List<TransactionalResult> transactionalResult, ref object sqlSchemaObject)
        {
            if (isWebUiSessionContext)
            {
                ((SaaS.WebUI.SessionContext)sessionContext).SetAdditionalData(ChangeLogger.ToPublish, true, true);
            }
            try
            {
                updater.ValidatorSqlSchemaState = sqlSchemaObject;
                //Version Handling...Make copies, check differences and quiet differneces by coping from the current
                new MetedataVersionUpgrade().UpgradeInsert(i, dbRevision, sessionContext);

                transactionalResult.AddRange(updater.Insert(i.MetadataType(), i));
            }
            catch (Exception ex)
            {
                string dbgMessage = i.MetadataType() == MetadataType.QuickActionDefinition ? " - " + i.Name : "";
                string nameElementValue = GetNameElementValueBusinessObjectName(i);
                transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalError, string.Format("Error during metadata insert operation{3}. MetadataType: " +
                    "{1}{4}, ID: {0}{5}; {2}", i.Id(), i.MetadataType(), ex.Message, seqFlag, dbgMessage, nameElementValue), TransactionalCode.VerifyInternalState));
                _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error during metadata insert operation. " +
                    "MetadataType: " +
                    "{1}{2}, ID: {0}", i.Id(), i.MetadataType(), dbgMessage));
            }
            sqlSchemaObject = updater.ValidatorSqlSchemaState;
        }

        private static bool TryParseTimeZoneInfo(string timeZoneInfoString, out TimeZoneInfo timeZoneInfo)
        {
            try
            {
                // A null or malformed serialized string throws here, and that is reported as false
                // with a null zone.
                timeZoneInfo = TimeZoneInfo.FromSerializedString(timeZoneInfoString);
                return true;
            }
            catch
            {
                timeZoneInfo = null;
                return false;
            }
        }

        public static void BackupProduction(ISessionContext sessionContext)
        {
            // Placeholder shown in the fatal log entry if the real name was never computed.
            string backupFilename = "{not assigned}";
            string connectionString = ODB.GetConnectionParams(sessionContext).ConnectionString;
            SaaS.WebUI.Staging.ParsedConnectionString connStrArgs = new SaaS.WebUI.Staging.ParsedConnectionString(connectionString);
            // The file name is computed outside the try, so a failure to find a backup location
            // throws without the fatal log entry.
            backupFilename = BackupFilename(sessionContext, connStrArgs);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = conn.CreateCommand();
                    // Two hours, in seconds.
                    cmd.CommandTimeout = 60 * 60 * 2; // in seconds
                                                      // WITH COPY_ONLY means we can take our own backups without disturbing backup chain
                                                      // WITH COMPRESSION means our backup is the same number of Megabytes as our data (otherwise the database is written
                                                      //       out as zeroed out db pages first, possibly expanding to GB?).
                    cmd.CommandText = @"backup database @dbname to disk=@filename with COPY_ONLY, compression";
                    // The database name comes from the Initial Catalog of the tenant's own
                    // connection string, and both values are passed as parameters.
                    cmd.Parameters.AddWithValue("dbname", connStrArgs.InitialCatalog);
                    cmd.Parameters.AddWithValue("filename", backupFilename);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    // Logged as fatal and rethrown; ApplyPatch turns the exception into an error
                    // and makes no changes.
                    _logger.LogFatal((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Failed to backup production database to location {0}", backupFilename)); throw;
                }
            }
        }

        public static string BackupFilename(ISessionContext sessionContext)
        {
            // Passing null makes the fallback parse the session's connection string itself.
            return BackupFilename(sessionContext, null);   // check the connectionstring for dbname rather than assuming tenant name
        }

        public static string BackupFilename(ISessionContext sessionContext, SaaS.WebUI.Staging.ParsedConnectionString connStrArgs)
        {
            String applicationId = sessionContext.ApplicationID();

            string db_backup_path = null;
            try
            {
                // The configuration service's backup location is used first. If that call throws,
                // the directory of the database's most recent full backup is used.
                db_backup_path = ServiceFactory.GetService<IConfigServiceAPI>().ActiveTenantBackupLocation(applicationId);
            }
            catch (Exception)
            {
                db_backup_path = GetLastBackupLocation(sessionContext, connStrArgs);
            }
            // Neither source gave a directory, so no backup file name can be built.
            if (db_backup_path == null)
            {
                throw new Exception("No database backup location specified in configuration database. Please contact support.");
            }
            // Don't allow / \ : * ? " < > | in tenant name
            Path.GetInvalidFileNameChars().ForEach(ch => applicationId = applicationId.Replace(ch, '_'));
            // stamp the backup with the local date and time
            string db_backup_file = String.Format("{0}.{1:yyyy-MM-dd.HH-mm-ss}.bak", applicationId, DateTime.Now);
            return Path.Combine(db_backup_path, db_backup_file);
        }

        private static string GetLastBackupLocation(ISessionContext sessionContext, SaaS.WebUI.Staging.ParsedConnectionString connStrArgs)
        {
            string connstring = ODB.GetConnectionParams(sessionContext).ConnectionString;
            if (connStrArgs == null)
            {
                connStrArgs = new SaaS.WebUI.Staging.ParsedConnectionString(connstring);
            }
            using (SqlConnection conn = new SqlConnection(connstring))
            {
                Connection.OpenConnection(conn, sessionContext);
                SqlCommand cmd = conn.CreateCommand();
                // Reads SQL Server's backup history for full database backups ('D') of this
                // database, newest first.
                cmd.CommandText = @"select f.physical_device_name from msdb.dbo.backupmediafamily f, msdb.dbo.backupset b where b.media_set_id = f.media_set_id and b.database_name = @database and b.type = 'D' order by b.backup_finish_date desc";
                cmd.Parameters.AddWithValue("@database", connStrArgs.InitialCatalog);
                try
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // Only the newest row matters; its directory is used and the file name is
                        // dropped.
                        if (rdr.Read())
                            return Path.GetDirectoryName(rdr.GetString(0));
                        return null;
                    }
                }
                catch (SqlException)
                {
                    // A SqlException while querying gives null, so BackupFilename then throws its
                    // missing-location error. Failures while opening the connection are not caught
                    // here.
                    return null;
                }
            }
        }

        public static void PatchLog(string tenantId, List<PatchLog> logItems, ISessionContext sessionContext)
        {
            try
            {
                // Failures are only logged, so an unreachable configuration service never fails
                // the patch.
                ServiceFactory.GetService<IConfigServiceAPI>().PatchLog(tenantId, logItems.ToArray());
            }
            catch (Exception ex)
            {
                _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, "Failed to log metadata patch event to Central Config's patch log");
            }
        }

        #region Actions

        private static string[] ApplyFix_ProvisionNewReports(ISessionContext sessionContext, List<string> reportNames)
        {
            List<string> errors = new List<string>();

            string[] reports = reportNames.ToArray();
            try
            {
                // The reports named as command arguments are passed on unchanged; any failure
                // becomes a single error message.
                ServiceFactory.GetService<IConfigServiceAPI>().ProvisionTenantReports(sessionContext.ApplicationID(), false, reports);
            }
            catch (Exception ex)
            {
                string message = "Unable to provision new reports";
                errors.Add(message + " due to: " + ex.Message);
                _logger.LogError((SubSystemID.DATALAYER), LoggingContext.FromSessionContext(sessionContext), ex, message);
            }

            return errors.ToArray();
        }
        private static string[] ApplyFix_AddNewLanguage(ISessionContext sessionContext, List<string> languagePackIdList)
        {
            List<string> errors = new List<string>();
            foreach (string languagePackId in languagePackIdList)
            {
                // Each language pack is added on its own, and errors from every pack are returned
                // together.
                string[] partialErrors = SaaS.WebUI.LocalizationController.AddNewCultureForUpgrade(sessionContext, languagePackId);
                errors.AddRange(partialErrors);
            }
            return errors.ToArray();
        }

        private static string[] ApplyFix_SyncBO(ISessionContext sessionContext, List<string> args)
        {
            // At least the source and target business objects are needed.
            if (args.Count < 2)
            {
                return new string[] { "Invalid arguments - unable to Synchronize BOs" };
            }

            List<string> errors = new List<string>();

            // Quote characters are removed, although ParseCommand has usually removed them
            // already.
            string fromBo = args[0].Replace("\"", "");
            string toBo = args[1].Replace("\"", "");
            List<string> addFieldsFilter = new List<string>();
            List<string> removeFieldsFilter = new List<string>();
            // Arguments after the first two are field names: those after "df" go to the add filter
            // and those after "dr" to the remove filter, with "df" as the default. "SyncBO A# B#
            // f1 dr f2 df f3" adds [f1, f3] and removes [f2].
            string currentFilter = "df";
            for (int i = 2; i < args.Count; i++)
            {
                if (args[i] == "df" || args[i] == "dr")
                {
                    currentFilter = args[i];
                    continue;
                }

                if (currentFilter == "df")
                {
                    addFieldsFilter.Add(args[i]);
                }
                else if (currentFilter == "dr")
                {
                    removeFieldsFilter.Add(args[i]);
                }
            }

            SaaS.WebUI.AdminUI.Controllers.DDLResult errorResult = SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.MigrateBOMetadata(fromBo, toBo, sessionContext, addFieldsFilter, removeFieldsFilter);
            return errorResult.Errors.ToArray();
        }

        private static string[] ApplyFix_CreateSCAccessRecords(ISessionContext sessionContext, List<string> args)
        {
            // Command arguments are ignored. The migration gets a factory that builds a new
            // ExecuteAction each time it asks for one.
            return HEAT.ServiceCatalog.Models.Migration.AccessRights.MigrateToAccessRights(sessionContext, () => new global::DataLayer.ExecuteAction()).errorMessages.ToArray();
        }

        private static string[] ApplyFix_CreateDashboardDataDomain(ISessionContext sessionContext, List<string> args)
        {
            string tenantId = sessionContext.ApplicationID();
            // The dashboard module is looked up by its display name; when it is missing, a single
            // error is returned.
            var dashboardModule = SaaS.WebUI.NinjectUtils.Application.GetModule("Dashboard module");
            if (dashboardModule != null)
            {
                string newConnectionString = ODB.GetConnectionParams(tenantId)?.ConnectionString;

                if (string.IsNullOrEmpty(newConnectionString))
                {
                    // Try get the connection string from config db, if these info ConnectionString is empty because WebApp was on old version.
                    newConnectionString = ServiceFactory.GetService<IConfigServiceAPI>().GetTenant(tenantId).TenantRecord.DBConnectionString;
                }

                if (string.IsNullOrEmpty(newConnectionString))
                {
                    return new string[] { $"Connection string for tenant {tenantId} is empty" };
                }

                return dashboardModule.CreateOrUpgradeDataDomains(newConnectionString, tenantId);
            }
            else
            {
                return new string[] { "Dashboard module is not found" };
            }
        }

        private static Tuple<List<String>, List<String>> ApplyFix_CorrectLinkCategory(ISessionContext sessionContext, List<String> args)
        {
            IEnumerable<TableMetaData> tables;
            // Item1 collects warnings, including a note for every length change; Item2 collects
            // errors.
            Tuple<List<string>, List<string>> warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            using (Connection connection = new Connection(sessionContext))
            {
                // Need to process parent objects first because altering them will
                // propagate the modification to all extension objects.
                if (args.Count == 0)
                {
                    // With no arguments every business object is checked; otherwise only the named
                    // ones, and an unknown name becomes an error.
                    tables = Meta.Readonly.GetAll<TableMetaData>(sessionContext, connection);
                }
                else
                {
                    List<TableMetaData> tmpTables = new List<TableMetaData>();
                    foreach (String arg in args)
                    {
                        TableMetaData bo = Meta.Readonly.Get<TableMetaData>(arg, sessionContext, connection);
                        if (bo == null)
                        {
                            warnErr.Item2.Add("invalid arg: " + arg);
                        }
                        else
                        {
                            tmpTables.Add(bo);
                        }
                    }
                    tables = tmpTables;
                }

                // Remembers (table, column) pairs already altered, so several objects stored in
                // one physical table alter it only once.
                HashSet<Tuple<string, string>> alteredTableAndField = new HashSet<Tuple<string, string>>();
                Dictionary<string, List<string>> mctBos = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> nonMctBos = new Dictionary<string, List<string>>();
                foreach (TableMetaData table in tables)
                {
                    // To find the list of linked category fields, check FieldMetaData.Link if it is set, otherwise
                    // if the field name's suffix is "_Category", it is treated as a linked category field.
                    bool table_modified = false;
                    HashSet<Tuple<string, string>> mod_table_and_fields = new HashSet<Tuple<string, string>>();
                    // V_CFG and LINK_ENTITY objects are treated as extensions: their columns are
                    // not altered directly but changed through the composite path after the loop.
                    bool is_extension_table = (table.ObjectType == ObjectType.V_CFG || table.ObjectType == ObjectType.LINK_ENTITY);
                    bool is_mct_linked_business_object = table.ObjectType == ObjectType.V_CFG;
                    List<string> extension_linked_fields = new List<string>();
                    HashSet<string> linked_category_fields = new HashSet<string>();
                    foreach (KeyValuePair<string, FieldMetaData> fld_kv in table.Fields)
                    {
                        FieldMetaData fld = fld_kv.Value;
                        if (fld.IsLinkField())
                        {
                            if (fld.Link != null)
                            {
                                linked_category_fields.Add(fld.Link.LinkCategoryFieldRef);
                            }
                            else if (fld_kv.Key.EndsWith("_Category"))
                            {
                                linked_category_fields.Add(fld_kv.Key);
                            }
                        }
                    }

                    foreach (KeyValuePair<string, FieldMetaData> fld_kv in table.Fields)
                    {
                        // A category field shorter than 100 is raised to 100, so a length of 50
                        // produces "changed from 50 to 100"; fields of 100 or more are not
                        // touched.
                        if (linked_category_fields.Contains(fld_kv.Key) && fld_kv.Value.Length < 100)
                        {
                            table_modified = true;
                            if (!is_extension_table)
                            {
                                warnErr.Item1.Add(string.Format("Field {0} in table {1} changed from {2} to 100.", fld_kv.Key, table.TableRef, fld_kv.Value.Length));
                                // For a non-extension object the metadata length is changed on the
                                // loaded object, which is saved below.
                                fld_kv.Value.Length = 100;
                                mod_table_and_fields.Add(new Tuple<string, string>(table.TableName, fld_kv.Key));
                            }
                            else
                            {
                                extension_linked_fields.Add(fld_kv.Key);
                            }
                        }
                    }

                    if (table_modified)
                    {
                        if (!is_extension_table)
                        {
                            try
                            {
                                // A failed metadata save is recorded as an error, but the column
                                // alter below is still attempted.
                                Meta.Writable.Update(table, sessionContext, connection);
                            }
                            catch (Exception ex)
                            {
                                warnErr.Item2.Add("Error in modify BO " + table.TableRef + " : " + ex.Message);
                            }

                            foreach (Tuple<string, string> table_and_field in mod_table_and_fields)
                            {
                                if (!alteredTableAndField.Contains(table_and_field))
                                {
                                    DbCommand altCmd = connection.CreateCommand();
                                    // The column always becomes varchar(100) null, whatever its
                                    // previous type or nullability.
                                    altCmd.CommandText = string.Format("alter table {0} alter column {1} varchar(100) null", table_and_field.Item1, table_and_field.Item2);
                                    altCmd.CommandTimeout = 900;
                                    altCmd.CommandType = CommandType.Text;
                                    try
                                    {
                                        altCmd.ExecuteNonQuery();
                                        alteredTableAndField.Add(table_and_field);
                                    }
                                    catch (Exception ex)
                                    {
                                        warnErr.Item2.Add("Error in " + altCmd.CommandText + " : " + ex.Message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (is_mct_linked_business_object)
                            {
                                mctBos.Add(table.TableRef, extension_linked_fields);
                            }
                            else
                            {
                                nonMctBos.Add(table.TableRef, extension_linked_fields);
                            }
                        }
                    }
                }

                // Extension objects are processed after all base objects, V_CFG ones first; both
                // kinds use the same routine.
                foreach (string tableRef in mctBos.Keys)
                {
                    ProcessMctBoLinkCategory(warnErr, sessionContext, connection, tableRef, mctBos[tableRef]);
                }
                foreach (string tableRef in nonMctBos.Keys)
                {
                    ProcessMctBoLinkCategory(warnErr, sessionContext, connection, tableRef, nonMctBos[tableRef]);
                }

                return warnErr;
            }
        }

        private static void ProcessMctBoLinkCategory(Tuple<List<String>, List<String>> warnErr, ISessionContext sessionContext, IConnection connection,
            string tableRef, IEnumerable<string> fields)
        {
            // Works on an object rebuilt from JSON, not on the instance that Get returned, and
            // changes only that rebuilt copy.
            string oldJson = JsonObject.ObjectToJson(Meta.Readonly.Get<TableMetaData>(tableRef, sessionContext, connection));
            TableMetaData newTable = (TableMetaData)JsonObject.JsonToObject(typeof(TableMetaData), oldJson);

            foreach (string fld in fields)
            {
                // The indexer assumes each field exists; the names come from the same object's
                // field list, so they do.
                warnErr.Item1.Add(string.Format("Field {0} in table {1} changed from {2} to 100.", fld, tableRef, newTable.Fields[fld].Length));
                newTable.Fields[fld].Length = 100;
            }

            SaaS.WebUI.AdminUI.Controllers.CompositeTable juggler = new SaaS.WebUI.AdminUI.Controllers.CompositeTable(sessionContext, connection, true);
            SaaS.WebUI.AdminUI.Controllers.DDLResult ddlResult = new SaaS.WebUI.AdminUI.Controllers.DDLResult();

            // Applies the new lengths through the composite-table logic, with no renames, no
            // removed fields and only index syncing. Its errors and warnings are added to warnErr.
            juggler.ApplyChanges(newTable, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<FieldMetaData>(),
                DateTime.UtcNow, DateTime.UtcNow, ddlResult, new HashSet<string>(), DataLayer.DbMaintenance.DBMaintain.SyncIndexMethod.SyncIndexOnly);

            warnErr.Item2.AddRange(ddlResult.Errors);
            warnErr.Item1.AddRange(ddlResult.Warnings);
        }

        private static Tuple<List<string>, List<string>> ApplyFix_ReviewBoSchemaConsistency(ISessionContext sessionContext)
        {
            // Pairs of metadata type and SQL type name, as INFORMATION_SCHEMA.DATA_TYPE reports
            // it, that count as matching. Some metadata types accept several column types.
            HashSet<Tuple<DBDataType, String>> boToColCompatibilitySetKnown
                = new HashSet<Tuple<DBDataType, String>>()
                    {
                        new Tuple<DBDataType, String>(DBDataType.BINARY             , "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.BYTE_ARRAY         , "varbinary"    ),
                        new Tuple<DBDataType, String>(DBDataType.BYTE_ARRAY_CSM     , "varbinary"    ),
                        new Tuple<DBDataType, String>(DBDataType.CURRENCY           , "money"        ),
                        new Tuple<DBDataType, String>(DBDataType.DATE               , "datetime"     ),
                        new Tuple<DBDataType, String>(DBDataType.DATETIME           , "datetime"     ),
                        new Tuple<DBDataType, String>(DBDataType.DECIMAL            , "numeric"     ),
                        new Tuple<DBDataType, String>(DBDataType.DEPRECATE_Multi_Association, "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.FIXED_CHAR         , "char"         ),
                        new Tuple<DBDataType, String>(DBDataType.FIXED_NATIONAL_CHAR, "nchar"        ),
                        new Tuple<DBDataType, String>(DBDataType.NCHAR              , "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.NCHAR              , "ntext"        ),
                        new Tuple<DBDataType, String>(DBDataType.BOOLEAN            , "bit"          ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_IMPACT_CODE, "smallint"     ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_IMPACT_CODE, "int"          ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_URGENCY_CODE, "int"          ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_URGENCY_CODE, "numeric"      ),
                        new Tuple<DBDataType, String>(DBDataType.BIGINT             , "bigint"       ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_PRIORITY_CODE,"int"          ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_PRIORITY_CODE,"tinyint"      ),
                        new Tuple<DBDataType, String>(DBDataType.STREAM             , "varbinary"    ),
                        new Tuple<DBDataType, String>(DBDataType.TABLE_BINARY_LARGE_OBJECT, "text"       ),
                        new Tuple<DBDataType, String>(DBDataType.TABLE_CHAR_LARGE_OBJECT, "ntext"      ),
                        new Tuple<DBDataType, String>(DBDataType.TINYINT            , "smallint"     ),
                        new Tuple<DBDataType, String>(DBDataType.TINYINT            , "int"          ),
                        new Tuple<DBDataType, String>(DBDataType.TINYINT            , "numeric"      ),
                        new Tuple<DBDataType, String>(DBDataType.TINYINT            , "decimal"      ),
                        new Tuple<DBDataType, String>(DBDataType.TINYINT            , "bigint"       ),
                        new Tuple<DBDataType, String>(DBDataType.VARCHAR            , "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.VARCHAR            , "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.VERSION_STAMP      , "varchar"      ),

                        new Tuple<DBDataType, String>(DBDataType.UNSUPPORTED        , "ntext"        ),
                        new Tuple<DBDataType, String>(DBDataType.UNSUPPORTED        , "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.UNSUPPORTED        , "decimal"      ),
                        new Tuple<DBDataType, String>(DBDataType.UNSUPPORTED        , "char"         ),
                        new Tuple<DBDataType, String>(DBDataType.VARCHAR_MAX        , "text"         ),
                        new Tuple<DBDataType, String>(DBDataType.TIME               , "datetime"     ),
                        new Tuple<DBDataType, String>(DBDataType.TIMESTAMP          , "datetime"     ),
                        new Tuple<DBDataType, String>(DBDataType.SQLTYPE_DATE       , "datetime"     ),
                        new Tuple<DBDataType, String>(DBDataType.NVARCHAR           , "nchar"        ),
                        new Tuple<DBDataType, String>(DBDataType.NVARCHAR           , "ntext"        ),
                        new Tuple<DBDataType, String>(DBDataType.NVARCHAR           , "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_STATUS     , "ntext"        ),
                        new Tuple<DBDataType, String>(DBDataType.SERVICE_STATUS     , "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.GUID               , "uniqueidentifier"),
                };

            // Pairs that may still work, such as a national type stored in a non-national column;
            // these are reported as warnings instead of errors.
            HashSet<Tuple<DBDataType, String>> possiblyIncompatibleSetKnown
                = new HashSet<Tuple<DBDataType, String>>()
                    {
                        new Tuple<DBDataType, String>(DBDataType.FIXED_CHAR         , "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.FIXED_CHAR         , "nchar"        ),
                        new Tuple<DBDataType, String>(DBDataType.FIXED_NATIONAL_CHAR, "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.NCHAR              , "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.NCHAR              , "text"         ),
                        new Tuple<DBDataType, String>(DBDataType.BOOLEAN            , "int"          ),
                        new Tuple<DBDataType, String>(DBDataType.UNSUPPORTED        , "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.VARCHAR_MAX        , "varchar"      ),
                        new Tuple<DBDataType, String>(DBDataType.VARCHAR_MAX        , "nvarchar"     ),
                        new Tuple<DBDataType, String>(DBDataType.NVARCHAR           , "varchar"      ),
                };

            // Metadata types whose declared length must equal the column's character length.
            HashSet<DBDataType> strings = new HashSet<DBDataType>()
                {
                    DBDataType.UNSUPPORTED, DBDataType.NVARCHAR, DBDataType.TABLE_BINARY_LARGE_OBJECT, DBDataType.FIXED_CHAR,
                    DBDataType.FIXED_NATIONAL_CHAR, DBDataType.VARCHAR, DBDataType.DEPRECATE_Multi_Association, DBDataType.VERSION_STAMP,
                    DBDataType.BINARY, DBDataType.NCHAR,
                };


            Tuple<List<string>, List<string>> warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            // Language pack ids; each localizable field needs one column named with each id as
            // suffix.
            List<string> languageRecIds = SaaS.WebUI.LocalizationController.GetSupportedLanguagePackIds(sessionContext);

            using (Connection connection = new Connection(sessionContext))
            {
                IEnumerable<TableMetaData> boList = Meta.Readonly.GetAll<TableMetaData>(sessionContext, connection);

                // Every table and view column in the catalog, grouped by table or view name, with
                // names compared case-insensitively.
                Dictionary<String, Dictionary<String, MyField>> viewTableColumns = new Dictionary<string, Dictionary<string, MyField>>(StringComparer.InvariantCultureIgnoreCase);
                Query sqlColumnQuery = new Query(null)
                {
                    Connection = connection
                };
                sqlColumnQuery.AddTable("INFORMATION_SCHEMA.COLUMNS");
                sqlColumnQuery.AddFields("TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "IS_NULLABLE", "CHARACTER_MAXIMUM_LENGTH");
                sqlColumnQuery.AddOrderBy(r => r.tf["TABLE_NAME"]);
                foreach (Record r in sqlColumnQuery)
                {
                    string tableName = (string)r.tf["TABLE_NAME"];
                    string columnName = (string)r.tf["COLUMN_NAME"];
                    string dataType = (string)r.tf["DATA_TYPE"];
                    string isnullAble = (string)r.tf["IS_NULLABLE"];

                    // INFORMATION_SCHEMA reports "YES" or "NO".
                    bool isNullable = "yes" == isnullAble.ToLowerInvariant();

                    int? length = r.tf["CHARACTER_MAXIMUM_LENGTH"].FetchInt();

                    MyField myField = new MyField()
                    {
                        TableName = tableName,
                        ColumnName = columnName,
                        DataType = dataType,
                        IsNullable = isNullable,
                        Length = length.GetValueOrDefault()
                    };

                    if (!viewTableColumns.ContainsKey(tableName))
                    {
                        viewTableColumns.Add(tableName, new Dictionary<string, MyField>(StringComparer.InvariantCultureIgnoreCase));
                    }

                    viewTableColumns[tableName].Add(columnName, myField);
                }

                // Several business objects can share one table or view, so each name maps to a
                // list of field sets; the reverse check below looks in all of them.
                Dictionary<String, List<Dictionary<String, FieldMetaData>>> viewFieldsByCompositeContract = new Dictionary<string, List<Dictionary<string, FieldMetaData>>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (TableMetaData table in boList)
                {
                    String viewName = table.TableName;

                    if (!viewFieldsByCompositeContract.ContainsKey(viewName))
                    {
                        viewFieldsByCompositeContract.Add(viewName, new List<Dictionary<string, FieldMetaData>>());
                    }

                    viewFieldsByCompositeContract[viewName].Add(table.Fields);

                    if (!viewTableColumns.ContainsKey(viewName))
                    {
                        // A business object whose table or view is not in the catalog is an error,
                        // and its fields are not checked.
                        warnErr.Item2.Add(string.Format("BO {0} is missing its table/view {1}.", table.TableRef, table.TableName));
                    }
                    else
                    {
                        Dictionary<String, MyField> columns = viewTableColumns[viewName];

                        foreach (KeyValuePair<string, FieldMetaData> nameField in table.Fields)
                        {
                            FieldMetaData fld = nameField.Value;
                            // Fields that are not stored have no column and are skipped.
                            if (!fld.Stored)
                            {
                                continue;
                            }

                            if (!columns.ContainsKey(nameField.Key))
                            {
                                warnErr.Item2.Add(string.Format("BO {0} is missing column {1} in table/view {2}.", table.TableRef, nameField.Key, table.TableName));
                                continue;
                            }

                            if (fld.IsLocalizable)
                            {
                                foreach (string languageId in languageRecIds)
                                {
                                    String columName = nameField.Key + "_" + languageId;
                                    // A localizable field "Subject" with a language id "fr" needs
                                    // a column named "Subject_fr".
                                    if (!columns.ContainsKey(columName))
                                    {
                                        warnErr.Item2.Add(string.Format("BO {0} is missing column {1} in table/view {2}.", table.TableRef, nameField.Key + "_" + languageId, table.TableName));
                                    }
                                }
                            }

                            var fldDataType = fld.DataType;
                            var colDataType = columns[nameField.Key].DataType;
                            // An unknown type pair is an error; a pair listed as possibly
                            // incompatible is only a warning.
                            if (!boToColCompatibilitySetKnown.Contains(new Tuple<DBDataType, String>(fldDataType, colDataType)))
                            {
                                if (!possiblyIncompatibleSetKnown.Contains(new Tuple<DBDataType, String>(fldDataType, colDataType)))
                                {
                                    warnErr.Item2.Add(string.Format("Data Type: Field {0}({1}) in {2} does not match column {3}({4}) in table/view {5}."
                                        , nameField.Key, fldDataType, table.TableRef, columns[nameField.Key].TableName, colDataType, table.TableName));
                                }
                                else
                                {
                                    warnErr.Item1.Add(string.Format("Data Type: Field {0}({1}) in {2} may not match column {3}({4}) in table/view {5}."
                                        , nameField.Key, fldDataType, table.TableRef, columns[nameField.Key].TableName, colDataType, table.TableName));
                                }
                            }
                            int fldLength = fld.Length;
                            int colLength = columns[nameField.Key].Length;
                            // Lengths are compared for string types only. A VARCHAR field of 100
                            // on a varchar(50) column is an error.
                            if (strings.Contains(fldDataType) && fldLength != colLength)
                            {

                                warnErr.Item2.Add(string.Format("Field Length: {0}({1}) in BO {2} does not match column {3}({4}) in table/view {5}."
                                        , nameField.Key, fldLength, table.TableRef, columns[nameField.Key].TableName, colLength, table.TableName));
                            }
                        }
                    }
                }
                
                // Reverse check: a catalog table or view with no business object is only a
                // warning, while a column that no business object on it defines is an error.
                foreach (String tableOrView in viewTableColumns.Keys)
                {
                    if (!viewFieldsByCompositeContract.ContainsKey(tableOrView))
                    {
                        warnErr.Item1.Add(string.Format("Table/view {0} does not have BO defined.  It may be a system one.", tableOrView));
                    }
                    else
                    {
                        Dictionary<String, MyField> columns = viewTableColumns[tableOrView];
                        List<Dictionary<String, FieldMetaData>> fieldListsOfCompositeContract = viewFieldsByCompositeContract[tableOrView];
                        foreach (String column in columns.Keys)
                        {
                            if (!FieldExists(column, fieldListsOfCompositeContract))
                            {
                                // Only a name containing '_' can be a localized column; it is
                                // accepted when stripping a language suffix gives a defined field.
                                if (column.Contains("_"))
                                {
                                    String possibleField = GetLocalizedFieldFromColumn(column, languageRecIds);
                                    if (possibleField != null && FieldExists(possibleField, fieldListsOfCompositeContract))
                                    {
                                        continue;
                                    }
                                }
                                warnErr.Item2.Add(string.Format("Table/view {0} has field {1} that is not defined in BOs.", tableOrView, column));
                            }
                        }
                    }
                }
            }

            return warnErr;
        }

        private static String GetLocalizedFieldFromColumn(String columnName, List<String> cultures)
        {
            // Returns the column name without the first language suffix that matches: "Subject_fr"
            // with ["fr"] gives "Subject". Returns null when no language matches.
            foreach (String culture in cultures)
            {
                string sufix = "_" + culture;
                if (columnName.EndsWith(sufix))
                {
                    return columnName.Remove(columnName.Length - sufix.Length);
                }
            }
            return null;
        }

        private static bool FieldExists(String columnName, List<Dictionary<String, FieldMetaData>> bos)
        {
            // True when any of the business objects sharing the table defines the name; each
            // dictionary's own comparer decides letter case.
            foreach (Dictionary<String, FieldMetaData> bo in bos)
            {
                if (bo.ContainsKey(columnName))
                {
                    return true;
                }
            }
            return false;
        }

        private static Tuple<List<String>, List<String>> ApplyFix_SyncLocalizedFields(ISessionContext sessionContext, List<String> args)
        {
            List<TableMetaData> tables = new List<TableMetaData>();
            Tuple<List<string>, List<string>> warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            using (Connection connection = new Connection(sessionContext))
            {
                // With no arguments every business object is synced; otherwise only the named
                // ones, and an unknown name becomes an error.
                if (args.Count == 0)
                {
                    tables.AddRange(Meta.Readonly.GetAll<TableMetaData>(sessionContext, connection));
                }
                else
                {
                    foreach (String arg in args)
                    {
                        TableMetaData bo = Meta.Readonly.Get<TableMetaData>(arg, sessionContext, connection);
                        if (bo == null)
                        {
                            warnErr.Item2.Add("invalid arg: " + arg);
                        }
                        else
                        {
                            tables.Add(bo);
                        }
                    }
                }

                foreach (TableMetaData table in tables)
                {
                    // Each object is handled on its own, so a failure in one does not stop the
                    // others.
                    SyncLocalizedFields(table, sessionContext, connection, warnErr);
                }

                return warnErr;
            }
        }

        /// <summary>
        /// Sync/Update localized columns in BO's table
        /// </summary>
        /// <param name="table">BO metadata</param>
        /// <param name="sessionContext">current session context</param>
        /// <param name="connection">database connection</param>
        /// <param name="warnErr">list to save warning and errors if any</param>
        private static void SyncLocalizedFields(TableMetaData table, ISessionContext sessionContext, IConnection connection, Tuple<List<String>, List<String>> warnErr)
        {
            try
            {
                DataLayer.DbMaintenance.DBMaintain.SyncResult result = SaaS.WebUI.LocalizationController.SyncLocalizedFields(sessionContext, connection, table);
                // Warnings are always kept; the sync's errors are added only when it reports
                // failure.
                warnErr.Item1.AddRange(result.Warnings);
                if (!result.Ok)
                {
                    warnErr.Item2.AddRange(result.Errors);
                }
            }
            catch (Exception ex)
            {
                warnErr.Item2.Add("Error in localized fields sync operation for \"" + table.TableName + "\" : " + ex.Message);
            }
        }


        public static Tuple<List<string>, List<string>> ApplyFix_EnsurePasswordHashLength(ISessionContext sessionContext, List<string> args)
        {
            Tuple<List<string>, List<string>> warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            HashSet<string> tablesToCheck = null;
            // Optional filter of business object names, compared case-insensitively; with no
            // arguments every candidate object is checked.
            if (args != null && args.Count > 0)
            {
                tablesToCheck = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (string s in args)
                    if (!tablesToCheck.Contains(s))
                        tablesToCheck.Add(s);
            }

            // Pre-filter: objects whose stored definition text contains "Password" anywhere. The
            // real test is done per field below, by data type and the ComputeHash flag.
            string[] tablesWithPasswordFields = GetTableRefHavingPasswordDatatype(sessionContext);

            using (Connection conn = new Connection(sessionContext))
            {
                foreach (string tableRef in tablesWithPasswordFields)
                {
                    if (tablesToCheck != null && !tablesToCheck.Contains(tableRef))
                        continue;

                    // The writable copy is loaded because its field lengths may be changed and
                    // saved.
                    TableMetaData tmd = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext, conn);
                    // Objects of type REL_BUS_OBJ and LINK_ENTITY are never changed here.
                    if (tmd.ObjectType == ObjectType.REL_BUS_OBJ
                     || tmd.ObjectType == ObjectType.LINK_ENTITY)
                        continue;

                    EnsurePasswordHashLength(conn, sessionContext, tmd, warnErr);
                }

                return warnErr;
            }
        }

        public static string[] GetTableRefHavingPasswordDatatype(ISessionContext sessionContext)
        {
            List<string> tableRefs = new List<string>();

            string connectionString = ODB.GetConnectionParams(sessionContext).ConnectionString;
            using (DbConnection conn = DbProviderFactoryUtils.CreateConnection(ODB.GetConnectionParams(sessionContext)))
            {
                conn.Open();
                DbCommand cmd = conn.CreateCommand();
                // Matches on the serialized definition text, not on individual fields.
                cmd.CommandText = "SELECT TableRef FROM Bradalin_def_tables WHERE Definition LIKE '%Password%'";
                DbDataReader sqlReader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
                while (sqlReader.Read())
                {
                    tableRefs.Add(sqlReader.GetString(0));
                }
                conn.Close();
            }

            return tableRefs.ToArray();
        }

        /// <summary>
        /// Verify the password field length is sufficient for storing hash. Update if not.
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="sessionContext">SessionContext</param>
        /// <param name="tableMeta">BO metadata</param>
        /// <param name="warnErr">warning and error container</param>
        private static bool EnsurePasswordHashLength(IConnection connection, ISessionContext sessionContext, TableMetaData tableMeta, Tuple<List<string>, List<string>> warnErr)
        {
            // Minimum length a hashed field must have to hold a hash.
            int expected_length = PasswordField.GetDataLength();

            // Check BO length against schema length.
            SchemaTableInfo schema = SchemaQuery.GetTableSchema(connection, tableMeta);
            List<FieldMetaData> updatedFields = new List<FieldMetaData>();
            SchemaColumnInfo column;
            if (schema != null)
            {
                foreach (KeyValuePair<string, FieldMetaData> kvp in tableMeta.Fields)
                {
                    FieldMetaData fmd = kvp.Value;
                    // Only VARCHAR fields with ComputeHash set and with a column in the schema are
                    // considered.
                    if (fmd.DataType == DBDataType.VARCHAR && fmd.ComputeHash && schema.columns.TryGetValue(fmd.FieldName, out column))
                    {
                        // Only varchar and nvarchar columns give a length; any other column type
                        // leaves the metadata as it is.
                        if (column.sqlType == "nvarchar" || column.sqlType == "varchar")
                        {
                            if (column.length.HasValue && fmd.Length != column.length.Value)
                            {
                                fmd.Length = (int)column.length.Value;
                                updatedFields.Add(fmd);
                            }
                        }
                    }
                }
            }

            if (updatedFields.Count > 0)
            {
                try
                {
                    // The corrected lengths are saved first. A failure is reported as a warning
                    // and ends the method.
                    Meta.Writable.Update(tableMeta, sessionContext, connection);
                }
                catch (Exception ex)
                {
                    warnErr.Item1.Add(String.Format("Error in updating PasswordHash length for fields in BO '{0}'. {1}", tableMeta.TableRef, ex.Message));
                    return false;
                }
                // Reloads the saved definition, so the second pass and the final save work on the
                // stored version.
                tableMeta = Meta.Writable.Get<TableMetaData>(tableMeta.TableRef, sessionContext, connection);
                updatedFields.Clear();
            }

            // check BO against expected length
            foreach (KeyValuePair<string, FieldMetaData> kvp in tableMeta.Fields)
            {
                FieldMetaData fmd = kvp.Value;
                // Second pass: any hashed VARCHAR field still shorter than the expected length is
                // raised to it. If the expected length were 100, a field of 64 would become 100.
                if (fmd.DataType == DBDataType.VARCHAR && fmd.ComputeHash && fmd.Length < expected_length)
                    updatedFields.Add(fmd);
            }
            if (updatedFields.Count == 0)
            {
                // Nothing was short, so nothing is saved; false here does not mean failure.
                return false;
            }

            foreach (FieldMetaData fmd in updatedFields)
            {
                fmd.Length = expected_length;
                warnErr.Item1.Add(string.Format("Length of '{0}' in BO '{1}' is updated to {2}.", fmd.FieldName, tableMeta.TableRef, expected_length));
            }

            try
            {
                TableMetaData rootMeta = tableMeta;
                // For an event business object, the root object's LastModified is passed to the
                // save along with the object's own.
                if (tableMeta.ObjectType == ObjectType.EVENT_BUSINESS_OBJECT)
                {
                    rootMeta = Meta.Readonly.Get<TableMetaData>(tableMeta.GetRootTableRef(), sessionContext, connection);
                }
                SaaS.WebUI.AdminUI.Controllers.DDLResult result = SaaS.WebUI.AdminUI.Controllers.BusinessObjectCtrl.SaveBusinessObject(sessionContext,
                        tableMeta, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), tableMeta.LastModified, rootMeta.LastModified, false);
                if (!result.Ok)
                {
                    // Save errors and exceptions are reported as warnings (Item1), not errors, for
                    // this command.
                    warnErr.Item1.Add(String.Format("Error in updating PasswordHash length for fields in BO '{0}'. {1}", tableMeta.TableRef, String.Concat(result.Errors.ToArray())));
                }
                return result.Ok;
            }
            catch (Exception ex)
            {
                warnErr.Item1.Add(String.Format("Error in updating PasswordHash length for fields in BO '{0}'. {1}", tableMeta.TableRef, ex.Message));
            }
            return false;
        }

        private static Tuple<List<string>, List<string>> ApplyFix_CorrectAuditHistoryUserLength(ISessionContext sessionContext, List<string> args)
        {
            // The login id length that every AuditHistoryUser column should have.
            int loginIdLength = AuditHistoryTableMetadata.GetLoginLengthCache(sessionContext);
            IEnumerable<TableMetaData> tables;
            Tuple<List<string>, List<string>> warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            using (Connection connection = new Connection(sessionContext))
            {
                // Need to process parent objects first because altering them will
                // propagate the modification to all extension objects.
                if (args.Count == 0)
                {
                    tables = Meta.Readonly.GetAll<TableMetaData>(sessionContext, connection);
                }
                else
                {
                    List<TableMetaData> tmpTables = new List<TableMetaData>();
                    foreach (String arg in args)
                    {
                        // Named arguments must be audit objects; any other name is reported as an
                        // error and skipped.
                        if (!arg.StartsWith("Audit_"))
                        {
                            warnErr.Item2.Add("Not an Audit BO: " + arg);
                            continue;
                        }
                        TableMetaData bo = Meta.Readonly.Get<TableMetaData>(arg, sessionContext, connection);
                        if (bo == null)
                        {
                            warnErr.Item2.Add("invalid arg: " + arg);
                        }
                        else
                        {
                            tmpTables.Add(bo);
                        }
                    }
                    tables = tmpTables;
                }

                HashSet<string> altered = new HashSet<string>();
                foreach (TableMetaData table in tables)
                {
                    // When every object was loaded, the non-audit ones are filtered out here.
                    if (table.TableRef.StartsWith("Audit_"))
                    {
                        FixAuditHistoryUserLength(sessionContext, table, loginIdLength, connection, altered, warnErr);
                    }
                }
                return warnErr;
            }
        }

        private static void FixAuditHistoryUserLength(ISessionContext sessionContext, TableMetaData meta, int loginIdLength, IConnection connection, HashSet<string> altered, Tuple<List<String>, List<String>> warnErr)
        {
            // An audit object without an AuditHistoryUser field is left unchanged.
            if (!meta.Fields.ContainsKey("AuditHistoryUser"))
            {
                return;
            }

            bool modified = false;
            FieldMetaData field = meta.Fields["AuditHistoryUser"];

            // The original length is kept because it decides below whether existing values must be
            // cut before the column shrinks.
            int existing_length = field.Length;
            if (field.DataType != DBDataType.NVARCHAR)
            {
                field.DataType = DBDataType.NVARCHAR;
                modified = true;
            }

            if (field.Length != loginIdLength)
            {
                field.Length = loginIdLength;
                modified = true;
            }

            // If the type is already NVARCHAR and the length already equals the login length,
            // nothing is saved or altered.
            if (!modified)
            {
                return;
            }
            string sql = "";

            try
            {
                // A failed metadata save is reported as an error, but the column is still altered
                // below.
                Meta.Writable.Update(meta, sessionContext, connection);
                warnErr.Item1.Add("BO " + meta.TableRef + " corrected.");
            }
            catch (Exception ex)
            {
                warnErr.Item2.Add("Error in modifying BO " + meta.TableRef + " : " + ex.Message);
            }

            // Several audit objects can share one table; only the first one to reach this point
            // alters it.
            if (altered.Contains(meta.TableName))
            {
                return;
            }

            try
            {
                {
                    // When the column shrinks, existing values are cut first, so the alter does
                    // not fail on data that is too long. From 255 to 100, values longer than 100
                    // keep their first 100 characters.
                    if (existing_length > loginIdLength)
                    {
                        sql = string.Format("update {0} set {1} = substring({1}, 1, {2}) where Len({1}) > {2}", meta.TableName, "AuditHistoryUser", loginIdLength);
                        DbCommand cmd0 = connection.CreateCommand();

                        cmd0.CommandText = sql;
                        cmd0.CommandTimeout = 900;
                        cmd0.ExecuteNonQuery();
                    }
                    // The column keeps the nullability stated in the metadata.
                    string nul = field.Nullable ? "null" : "not null";
                    sql = string.Format("alter table {0} alter column {1} nvarchar({2}) {3}", meta.TableName
                        , "AuditHistoryUser", loginIdLength, nul);
                    DbCommand cmd = connection.CreateCommand();

                    cmd.CommandText = sql;
                    cmd.CommandTimeout = 900;
                    cmd.ExecuteNonQuery();
                }
                // The table is marked as altered only after every statement succeeded, so a failed
                // table is tried again by the next object that shares it.
                altered.Add(meta.TableName);
            }
            catch (Exception ex)
            {
                warnErr.Item2.Add("Error in executing " + sql + " : " + ex.Message);
            }
        }

        private static string[] ApplyFix_ReviewChangeLog(ISessionContext sessionContext, List<string> args)
        {
            // Without arguments there is nothing to review and no message is returned.
            if (args.Count == 0)
            {
                return new string[] { };
            }

            using (Connection connection = new Connection(sessionContext))
            {
                return MetaDBMaintain.RevisedChangeLog(connection, args);
            }
        }

        private static string[] ApplyFix_CorrectRelationship(ISessionContext sessionContext, List<string> args)
        {
            List<String> errors = new List<string>();
            IEnumerable<TableMetaData> tables;

            tables = Meta.Readonly.GetAll<TableMetaData>(sessionContext);

            // Groups business objects by parent name; first holds the group's audit object and
            // second holds its non-audit members.
            Dictionary<String, SaaS.WebUI.AdminUI.Controllers.Pair<TableMetaData, List<TableMetaData>>> boGroups = new Dictionary<string, SaaS.WebUI.AdminUI.Controllers.Pair<TableMetaData, List<TableMetaData>>>();

            foreach (TableMetaData meta in tables)
            {
                string parentRef = "";

                bool isAuditBo = false;
                if (meta.TableRef.StartsWith("Audit_"))
                {
                    // "Audit_Incident#" gives "Incident": the six-character "Audit_" prefix is
                    // removed and then the trailing '#'.
                    parentRef = meta.TableRef.Substring(6).TrimEnd('#');

                    isAuditBo = true;
                }
                else
                {
                    // For other objects the parent name is the text before the first '#':
                    // "Incident#" gives "Incident" and "CI#Computer" gives "CI". Every non-audit
                    // TableRef is expected to contain '#'.
                    parentRef = meta.TableRef.Substring(0, meta.TableRef.IndexOf('#'));
                }

                SaaS.WebUI.AdminUI.Controllers.Pair<TableMetaData, List<TableMetaData>> boGroup = null;
                boGroups.TryGetValue(parentRef, out boGroup);
                if (boGroup == null)
                {
                    boGroup = new SaaS.WebUI.AdminUI.Controllers.Pair<TableMetaData, List<TableMetaData>>(null, new List<TableMetaData>());
                    boGroups.Add(parentRef, boGroup);
                }
                if (isAuditBo)
                {
                    boGroup.first = meta;
                }
                else
                {
                    boGroup.second.Add(meta);
                }
            }

            foreach (String parentRef in boGroups.Keys)
            {
                SaaS.WebUI.AdminUI.Controllers.Pair<TableMetaData, List<TableMetaData>> boGroup = boGroups[parentRef];
                // Groups with no more than one member are skipped, so only a parent with
                // extensions is processed.
                if (boGroup.second.Count <= 1)
                    continue;

                // This is a parent BO with more than its own extensions.  We might need to fix it.
                if (boGroup.first == null)
                    continue;

                HashSet<String> refRelationshipsInAudit = new HashSet<string>();
                if (boGroup.first.Relationships == null)
                {
                    boGroup.first.Relationships = new Dictionary<string, RelationshipMetaData>();
                }
                else
                {
                    foreach (KeyValuePair<string, RelationshipMetaData> pair in boGroup.first.Relationships)
                    {
                        refRelationshipsInAudit.Add(pair.Key); // it may contain "CI#." type of relationship, ignore it
                    }
                }


                foreach (TableMetaData meta in boGroup.second)
                {
                    if (IsAudited(meta))
                    {
                        // The audit object's relationship key for a member is its TableRef
                        // followed by '.', for example "CI#Computer.".
                        string ref_ = meta.TableRef + ".";
                        if (!refRelationshipsInAudit.Contains(ref_))
                        {
                            // Only audited members missing that key get a relationship. The
                            // returned messages describe each addition, and ApplyCommandPatch
                            // reports them as warnings.
                            AuditHistoryMetadata.AddRelationship(meta, boGroup.first, false);
                            errors.Add("To add relationship for " + ref_ + " to " + boGroup.first.TableRef);
                        }
                    }
                }

                try
                {
                    // The audit object is saved even when no relationship was added to it.
                    Meta.Writable.Update(boGroup.first, sessionContext);
                }
                catch (Exception ex)
                {
                    errors.Add("Adding relationship for " + boGroup.first.TableRef + " ran into ERROR: " + ex.Message);
                }
            }
            return errors.ToArray();
        }
        private static bool IsAudited(TableMetaData baseTable)
        {
            // An object counts as audited only when its list of audited fields and relationships
            // is present and not empty.
            return baseTable.AuditedFieldsAndRelationships != null && baseTable.AuditedFieldsAndRelationships.Count > 0;
        }

        private static void ApplyFix_InitializeAspects(ISessionContext sessionContext)
        {
            // These aspect revision values can be found by executing this command: 
            // db.Bradalin_sys_aspect.find({"aspectName":"DataSchema"},{"revision":1})
            const string appname = "ObmeRex",
                         title = "HEAT Software",
                         name = "HEAT";
            // Release dates used as start and end times of the aspect history rows. Each row ends
            // where the next begins, and the last row has no end.
            DateTime dtVer20Y3R0 = new DateTime(2014, 11, 18),
                     dtVer20Y2R1 = new DateTime(2014, 6, 24),
                     dtVer20Y1R1 = new DateTime(2014, 2, 10),
                     dtVer13R3 = new DateTime(2013, 9, 27),
                     dtVer13R2 = new DateTime(2013, 6, 3),
                     dtVer12R4 = new DateTime(2012, 12, 7),
                     dtVer12R3 = new DateTime(2012, 8, 24),
                     dtVer12R2 = new DateTime(2012, 4, 24),
                     dtVer12R1 = new DateTime(2011, 12, 5),
                     dtVer7R1 = new DateTime(2011, 6, 5),
                     dtVer5R5 = new DateTime(2010, 10, 5);
            bool isVer20Y12 = false;
            List<Tuple<int, DateTime, DateTime?>> aspectVerHistory = new List<Tuple<int, DateTime, DateTime?>>();

            using (Connection connection = new Connection(sessionContext))
            {
                AspectQuery aspectQuery = new AspectQuery(connection);
                // Each detection value below probes for a table, view or column found only in
                // certain installations. The branches are tested from newest to oldest, and the
                // first match decides how many history rows are seeded.
                bool isVer5R5 = aspectQuery.IsTableExist("BRADALIN_Baseline"),
                     isVer7R1 = aspectQuery.IsTableExist("SoftwareLanguage");

                // ReadSqlInteger returns 0 on any failure or null result, so a missing column or
                // table makes these values 0.
                long tc1 = ReadSqlInteger(connection, "select count(*) from sys.objects where Type in ('U') and name in ('BRADALIN_Software', 'DeviceSubnet', 'DSMRequestType')"),
                     tc2 = ReadSqlInteger(connection, "select max_length from sys.columns where name = 'LastModBy' and object_id = object_id('Bradalin_def_hours_of_operation')"),
                     tc3 = ReadSqlInteger(connection, "select user_type_id from sys.columns where name = 'AttachmentSize' and object_id = object_id('Attachment')");
                bool tc5 = aspectQuery.IsTableExist("Bradalin_CompositeBase_Employee"),
                     tc6 = aspectQuery.IsViewExist("Employee"),
                     tc7 = aspectQuery.IsTableExist("Bradalin_CompositeBase_Vendor"),
                     tc8 = aspectQuery.IsViewExist("Vendor"),
                     tc9 = aspectQuery.IsTableExist("Bradalin_CompositeBase_Location"),
                     tc10 = aspectQuery.IsViewExist("Location"),
                     tc11 = aspectQuery.IsTableExist("MaterializedIncident"),
                     tc12 = aspectQuery.IsViewExist("SurveySessionSummaryView"),
                     tc13 = aspectQuery.IsTableExist("EmployeeLanguage"),
                     tc14 = aspectQuery.IsViewExist("Bradalin_ITFM_BudgetItem_ProratedView");

                // A newer installation matches an earlier branch and gets a shorter history; the
                // else branch at the end seeds every revision.
                if (tc13 && tc14)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                    isVer20Y12 = true;
                }
                else if (tc11 && tc12)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                    isVer20Y12 = true;
                }
                else if (tc9 && tc10)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                    isVer20Y12 = true;
                }
                else if (tc7 && tc8)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                    isVer20Y12 = true;
                }
                else if (tc5 && tc6)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                    isVer20Y12 = true;
                }
                else if (tc3 == 56)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201230, dtVer12R4, dtVer13R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                }
                else if (tc2 == 200)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201220, dtVer12R3, dtVer12R4));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201230, dtVer12R4, dtVer13R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                }
                else if (tc1 > 1)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201210, dtVer12R2, dtVer12R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201220, dtVer12R3, dtVer12R4));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201230, dtVer12R4, dtVer13R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                }
                else if (isVer7R1)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(182, dtVer12R1, dtVer12R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201210, dtVer12R2, dtVer12R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201220, dtVer12R3, dtVer12R4));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201230, dtVer12R4, dtVer13R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                }
                else if (isVer5R5)
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(170, dtVer7R1, dtVer12R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(182, dtVer12R1, dtVer12R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201210, dtVer12R2, dtVer12R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201220, dtVer12R3, dtVer12R4));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201230, dtVer12R4, dtVer13R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                }
                else
                {
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(160, dtVer5R5, dtVer7R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(170, dtVer7R1, dtVer12R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(182, dtVer12R1, dtVer12R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201210, dtVer12R2, dtVer12R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201220, dtVer12R3, dtVer12R4));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201230, dtVer12R4, dtVer13R2));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201310, dtVer13R2, dtVer13R3));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201320, dtVer13R3, dtVer20Y1R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201410, dtVer20Y1R1, dtVer20Y2R1));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201420, dtVer20Y2R1, dtVer20Y3R0));
                    aspectVerHistory.Add(new Tuple<int, DateTime, DateTime?>(201430, dtVer20Y3R0, null));
                }

                string user = sessionContext.LoginID();

                // insert the aspect history rows only if this tenant has no aspect revision yet.
                int? revision = aspectQuery.GetLastVersion(appname, name);
                // History rows are inserted only when no revision exists yet for this application
                // and aspect name, so running this again adds nothing.
                if (revision == null)
                {
                    foreach (var tuple in aspectVerHistory)
                    {
                        // insert a row into BRADALIN_Sys_Aspect
                        AspectUtilty.InsertAspect(connection, user, appname, title, name, "HEAT Service Management", tuple.Item1, tuple.Item2, tuple.Item3);
                    }
                }

                // Only the branches that set isVer20Y12 also get a CompositeObject aspect row, and
                // only when none exists yet.
                if (isVer20Y12)
                {
                    if (!aspectQuery.GetLastVersion(appname, "CompositeObject").HasValue)
                    {
                        // insert a row into BRADALIN_Sys_Aspect
                        AspectUtilty.InsertAspect(connection, user, appname, title, "CompositeObject"
                                                , "Composite Object", 1, dtVer13R2);
                    }
                }
            }
        }

        private static Tuple<List<string>, List<string>> ApplyFix_RemoveDuplicateViewInLayout(ISessionContext sessionContext, List<string> args)
        {
            Tuple<List<string>, List<string>> warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            // Without layout names there is nothing to do.
            if (!args.Any())
            {
                return warnErr;
            }

            using (Connection connection = new Connection(sessionContext))
            {
                foreach (string name in args)
                {
                    try
                    {
                        // Every layout is processed inside its own try, so a layout that fails to
                        // load or save is reported and the others continue.
                        LayoutMetaData layout = Meta.Writable.Get<LayoutMetaData>(name, sessionContext, connection);
                        // Maps a view's name and type to the index and view currently kept for
                        // that key.
                        Dictionary<KeyValuePair<string, LayoutViewType>, KeyValuePair<int, ViewMetaData>> views = new
                            Dictionary<KeyValuePair<string, LayoutViewType>, KeyValuePair<int, ViewMetaData>>();
                        List<int> ViewIdx = new List<int>();
                        for (int i = 0; i < layout.Views.Count; i++)
                        {
                            ViewMetaData view = layout.Views[i];
                            KeyValuePair<string, LayoutViewType> keyPair = new KeyValuePair<string, LayoutViewType>(view.Name, view.Type);

                            if (views.Keys.Contains(keyPair))
                            {
                                // For a duplicate, the richer view is kept. If the later one wins,
                                // the earlier index is queued for removal and the later view takes
                                // its place in the map; otherwise the later index is queued.
                                if (IsFirstViewToRemove(views[keyPair].Value, view))
                                {
                                    ViewIdx.Add(views[keyPair].Key);
                                    views.Remove(keyPair);
                                    views.Add(keyPair, new KeyValuePair<int, ViewMetaData>(i, view));

                                    warnErr.Item1.Add(string.Format(
                                        "The first view {0} in {1} layout is a duplicate one and is removed.",
                                        view.Name, name));
                                }
                                else
                                {
                                    ViewIdx.Add(i);
                                    warnErr.Item1.Add(string.Format(
                                        "The second view {0} in {1} layout is a duplicate one and is removed.",
                                        view.Name, name));
                                }
                            }
                            else
                            {
                                views.Add(keyPair, new KeyValuePair<int, ViewMetaData>(i, view));
                            }
                        }

                        if (ViewIdx.Any())
                        {
                            // Sorting and removing from the highest index down keeps the remaining
                            // indexes valid; for [2, 5], index 5 is removed before index 2.
                            ViewIdx.Sort();
                            for (int i = ViewIdx.Count - 1; i >= 0; i--)
                            {
                                int viewarrayIdx = ViewIdx[i];
                                layout.Views.RemoveAt(viewarrayIdx);
                            }

                            // The layout is saved only when at least one view was removed.
                            Meta.Writable.Update(layout, sessionContext, connection);
                        }
                    }
                    catch (Exception ex)
                    {
                        warnErr.Item2.Add("Unable to remove duplicate view for layout " + name + " due to " + ex.Message);
                    }
                }
            }

            return warnErr;
        }

        private static bool IsFirstViewToRemove(ViewMetaData first, ViewMetaData second)
        {
            int firstToolbarCount = first.Toolbar.Count;
            int secondToolbarCount = second.Toolbar.Count;
            // For form views the one with more child panels wins, and with equal panels the one
            // with more toolbar items. The second view is also cast to a form view, so both must
            // be form views here.
            if (first.GetType() == typeof(FormViewMetaData))
            {
                FormViewMetaData FormFirst = (FormViewMetaData)first;
                FormViewMetaData FormSecond = (FormViewMetaData)second;
                int firstPanelCount = FormFirst.ChildPanels.Count;
                int secondPanelCount = FormSecond.ChildPanels.Count;

                // True means the first view should be removed. First with 3 panels and second with
                // 4 gives true; equal panels and equal toolbars give false, so the first view is
                // kept.
                return secondPanelCount > firstPanelCount || (secondPanelCount == firstPanelCount && secondToolbarCount >
                    firstToolbarCount);
            }

            // For other view types only the toolbar item counts are compared, and a tie keeps the
            // first view.
            return secondToolbarCount > firstToolbarCount;
        }

        private static string[] ApplyFix_ValidateMemberFields(ISessionContext sessionContext, List<string> args)
        {
            List<string> errors = new List<string>();
            if (args.Count == 0)
            {
                // The group prefix is required; without it there would be nothing to compare.
                errors.Add("A group base object such as CI# must be specified in the paremeter of the cmdtxt package");
                return errors.ToArray();
            }
            IEnumerable<TableMetaData> tables = Meta.Readonly.GetAll<TableMetaData>(sessionContext);

            Dictionary<string, Dictionary<string, FieldMetaData>> objFieldMap = new Dictionary<string, Dictionary<string, FieldMetaData>>();
            HashSet<string> allFields = new HashSet<string>();
            HashSet<string> allAudits = new HashSet<string>();
            foreach (TableMetaData meta in tables)
            {
                // Prefix match on TableRef, so "CI#" selects "CI#" itself and every "CI#..."
                // member.
                if (meta.TableRef.StartsWith(args[0]))
                {
                    objFieldMap.Add(meta.TableRef, meta.Fields);
                    Dictionary<string, FieldMetaData>.KeyCollection fieldKeys = meta.Fields.Keys;
                    allFields.AddRange(fieldKeys);

                    if (meta.AuditedFieldsAndRelationships != null)
                    {
                        foreach (string auditField in meta.AuditedFieldsAndRelationships)
                        {
                            if (!string.IsNullOrEmpty(auditField) && !(auditField.Contains(".")))
                            {
                                allAudits.Add(auditField);
                            }
                        }
                    }
                }
            }

            foreach (String field in allFields)
            {
                Dictionary<string, HashSet<string>> fieldPropertyMap = new Dictionary<string, HashSet<string>>();
                HashSet<string> objList = new HashSet<string>();

                foreach (String objKey in objFieldMap.Keys)
                {
                    if (objFieldMap[objKey].Keys.Contains(field))
                    {
                        // Each member's definition of a field is summarized as "DataType/Length",
                        // for example "VARCHAR/100".
                        string multiAuditKey = objFieldMap[objKey][field].DataType.ToString() + "/"
                        + objFieldMap[objKey][field].Length.ToString();


                        if (!fieldPropertyMap.TryGetValue(multiAuditKey, out objList))
                        {
                            objList = new HashSet<string>();
                            fieldPropertyMap.Add(multiAuditKey, objList);
                        }

                        objList.Add(objKey);
                    }
                }

                // More than one summary for the same field name means the members disagree. The
                // message lists each summary with the members that use it, and ApplyCommandPatch
                // reports it as a warning.
                if (fieldPropertyMap.Keys.Count > 1)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(field).Append(": ");
                    foreach (String key in fieldPropertyMap.Keys)
                    {
                        builder.Append("\n\t").Append(key).Append(" {");
                        foreach (String obj in fieldPropertyMap[key])
                        {
                            builder.Append(obj).Append(",");
                        }
                        builder.Append("} ");
                    }
                    errors.Add(builder.ToString());
                }
            }

            return errors.ToArray();
        }
        /// <summary>
        /// Add any missing localization column to all of the tables.  If no argument is give then the given patch
        /// will not sync the columns.  It will only indicate which columns are missing.  To actually fix the problem, 
        /// you must pass toSync as an argument.
        /// </summary>
        private static Tuple<List<string>, List<string>> ApplyFix_SyncLocalizationColumns(ISessionContext sessionContext, List<string> args)
        {
            Boolean toSync = false;
            // Columns are added only when the first argument is "toSync" in any letter case;
            // otherwise the missing columns are only reported.
            if (args.Count > 0 && args[0].ToLowerInvariant() == "tosync")
            {
                toSync = true;
            }

            List<String> missingTables = new List<string>();
            List<String> missingErrors = new List<string>();

            IEnumerable<TableMetaData> tables = Meta.Readonly.GetAll<TableMetaData>(sessionContext);

            Dictionary<String, Dictionary<String, FieldMetaData>> fieldsByTable = new Dictionary<string, Dictionary<string, FieldMetaData>>();

            foreach (TableMetaData meta in tables)
            {
                // LINK_ENTITY objects are checked against their CompositeBase table, since they
                // have no table of their own.
                String tableName = meta.ObjectType == ObjectType.LINK_ENTITY ? meta.CompositeBase : meta.TableName;
                Dictionary<String, FieldMetaData> fieldsToCheck = new Dictionary<string, FieldMetaData>();
                if (!fieldsByTable.TryGetValue(tableName, out fieldsToCheck))
                {
                    fieldsToCheck = new Dictionary<string, FieldMetaData>();
                    fieldsByTable.Add(tableName, fieldsToCheck);
                }
                foreach (FieldMetaData fmd in meta.Fields.Values)
                {
                    // Only stored, localizable, non-contract fields need language columns. The
                    // first object defining a field name in a table supplies its definition.
                    if (fmd.IsLocalizable && fmd.Stored && !fmd.IsContractField && !fieldsToCheck.ContainsKey(fmd.FieldName))
                    {
                        fieldsToCheck.Add(fmd.FieldName, fmd);
                    }
                }
            }

            Dictionary<String, List<DBColumn>> missingLocalizedFieldsByTable = new Dictionary<string, List<DBColumn>>();
            using (Connection connection = new Connection(sessionContext))
            {
                HashSet<String> viewSet = new HashSet<string>();

                {
                    Query query = new Query(null)
                    {
                        Connection = connection
                    };
                    query.AddTable("sys.views");
                    query.AddFields("Name");
                    foreach (Record r in query)
                    {
                        // Views cannot get new columns, so their names are collected and skipped
                        // below.
                        viewSet.Add(r.tf["Name"].GetString());
                    }
                }

                List<String> languagePacks = LocalizationUtils.GetSupportedLanguagePacks(false, sessionContext, connection);

                foreach (String tableName in fieldsByTable.Keys)
                {
                    if (viewSet.Contains(tableName))
                    {
                        continue;
                    }

                    // A name with no table schema is skipped without any message.
                    SchemaTableInfo sti = SchemaQuery.GetTableSchema(connection, tableName);
                    if (sti == null)
                    {
                        continue;
                    }
                    Dictionary<String, FieldMetaData> localizedFieldsInBo = fieldsByTable[tableName];

                    if (localizedFieldsInBo.Any())
                    {
                        List<DBColumn> columnsToSync = new List<DBColumn>();
                        foreach (FieldMetaData fmd in localizedFieldsInBo.Values)
                        {
                            foreach (String language in languagePacks)
                            {
                                // Each missing column takes its type from the field's metadata,
                                // gets the localized column name for the language, and is made
                                // nullable so it can be added to a table that already has rows.
                                DBColumn column = DBDataTypeMetaData.FieldMetaDataToDBColumn(fmd);
                                column.Name = LocalizationUtils.GetLocalizedColumnName(fmd.FieldName, language);
                                column.Nullable = true;
                                if (!sti.columns.ContainsKey(column.Name))
                                {
                                    columnsToSync.Add(column);
                                }
                            }
                        }

                        if (columnsToSync.Any())
                        {
                            // Only tables with at least one missing column are recorded, so every
                            // list in this map is non-empty.
                            missingLocalizedFieldsByTable.Add(tableName, columnsToSync);
                        }
                    }
                }

                if (toSync)
                {
                    foreach (String tableName in missingLocalizedFieldsByTable.Keys)
                    {
                        foreach (DBColumn column in missingLocalizedFieldsByTable[tableName])
                        {
                            try
                            {
                                // Each column is added separately, and a failure is recorded
                                // without stopping the remaining columns.
                                DDL.AddColumn(connection, tableName, column);
                            }
                            catch (Exception ex)
                            {
                                missingErrors.Add("Failed to add the missing column " + column.Name + " to table " + tableName + " due to " + ex.Message);
                            }
                        }
                    }
                }
                else
                {
                    foreach (String tableName in missingLocalizedFieldsByTable.Keys)
                    {
                        List<DBColumn> columnsToSync = missingLocalizedFieldsByTable[tableName];
                        StringBuilder missingColumnNamesBuilder = new StringBuilder();

                        missingColumnNamesBuilder.Append(columnsToSync[0].Name);
                        for (int i = 1; i < columnsToSync.Count; i++)
                        {
                            missingColumnNamesBuilder.Append(",");
                            missingColumnNamesBuilder.Append(columnsToSync[i].Name);
                        }
                        // In report mode each table gives one message listing its missing columns,
                        // separated by commas; these become warnings.
                        missingTables.Add(String.Format("Missing localized column in table {0}: {1}", tableName, missingColumnNamesBuilder));
                    }
                }
            }

            return new Tuple<List<string>, List<string>>(missingTables, missingErrors);

        }
        #endregion

        #region Common helper methods

        private static long ReadSqlInteger(IConnection connection, string sql)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            try
            {
                // The scalar is converted through its string form, so "12" gives 12. A null
                // result, a non-integer value or a failing query gives 0, and callers cannot tell
                // that apart from a real count of zero.
                return Int64.Parse(cmd.ExecuteScalar().ToString());
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static object ReadSqlScalarValue(IConnection connection, string sql)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            try
            {
                // A failing query gives null instead of an exception.
                return cmd.ExecuteScalar();
            }
            catch (Exception)
            {
                return null;
            }
        }
        private static void SqlEcho(IConnection connection, string message)
        {
            // jump through hoops of executing 'SELECT ''message' style command (to avoid having a 5 parameter function ala StackTrace, fname, flinenum)
            ReadSqlScalarValue(connection, "SELECT '" + (message == null ? "" : message.Replace("'", "''")) + "'");
        }

        #endregion

        #region RebuildMetaDataIndex

        private static void ApplyFix_RebuildMetaDataIndex(ISessionContext sessionContext, bool ignoreMRIErrors)
        {
            using (Connection connection = new Connection(sessionContext))
            {
                try
                {
                    MetaDataReverseIndexContext context = new MetaDataReverseIndexContext(sessionContext, connection);
                    // The index is cleared before it is rebuilt. If the build then fails and the
                    // error is ignored, the index is left as far as the build got.
                    MetaDataReverseIndex.ClearIndex(context);
                    // Object-matching entries are added through the callback passed to the build.
                    MetaDataReverseIndex.BuildIndex(context, HEAT.ObjectMatching.Controllers.ObjectMatchingController.AddObjectMatchings);
                }
                catch
                {
                    if (!ignoreMRIErrors)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region ReComputeChangeLog

        /// <summary>
        /// Given a list of RecIds, this method will add the them to the ChangeLog and re-compute the whole thing.  
        /// This is used sometimes to fix a changelog that is known to be plain wrong.
        /// Note: User doesn't need to put source and seq unless they want to do harm to the changelog
        /// </summary>
        /// <param name="sessionContext">The SessionContext required to connect to the db</param>
        /// <param name="recIdList">A list of RecIds with format "tableName1.RecId1\ntableName2.RecId2\n"</param>
        private static string[] ApplyFix_ReComputeChangeLog(ISessionContext sessionContext, List<String> recIdList)
        {
            if (!recIdList.Any())
            {
                return new string[] { };
            }

            List<String> errors = new List<string>();

            using (Connection connection = new Connection(sessionContext))
            {
                // The whole recompute runs in one transaction, so it is either committed
                // completely or rolled back completely.
                ITransaction transaction = connection.StartTransaction();
                try
                {
                    ChangeLogger.ReComputeChangeLog(connection, recIdList);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    errors.Add("Failed to recompute change log for the given records: " + ex.Message);
                    // After a rollback the failure is returned as a message, which
                    // ApplyCommandPatch reports as a warning.
                    transaction.Rollback();
                }
            }

            return errors.ToArray();
        }
        #endregion

        #region MetadataPatch_ProtectInternalBosVisibilityAndEditAccess

        private static Tuple<List<String>, List<string>> ApplyFix_ProtectInternalBusinessObjectContent(ISessionContext sessionContext)
        {
            // Passes a permission record with an empty name, zero values and no permission flags
            // set.
            return UpdatePermissionsForProtectedBusinessObjects(sessionContext, new PermissionMetaData(string.Empty, 0, 0), "Unable to protect business object");
        }

        private static Tuple<List<String>, List<string>> ApplyFix_UnlockBusinessObjectAssociatedDefinitionsPermissions(ISessionContext sessionContext)
        {
            // Passes View, Create and Modify for dashboard parts, quick actions, searches,
            // validation lists and workflows.
            return UpdatePermissionsForProtectedBusinessObjects(
                sessionContext,
                new PermissionMetaData(string.Empty, 0, 0)
                {
                    DashboardParts = Permissions.View | Permissions.Create | Permissions.Modify,
                    QuickActions = Permissions.View | Permissions.Create | Permissions.Modify,
                    Searches = Permissions.View | Permissions.Create | Permissions.Modify,
                    ValidationLists = Permissions.View | Permissions.Create | Permissions.Modify,
                    Workflows = Permissions.View | Permissions.Create | Permissions.Modify
                },
                "Unable to unlock associated definition permissions for business object");
        }

        #endregion

        private static string GetNameElementValueBusinessObjectName(XElement xElement)
        {
            // Builds the text added to operation messages. A Name "Foo" and object type
            // "Incident#" give ", Name: Foo, BusinessObject: Incident#"; with only the object type
            // it is ", BusinessObject: Incident#".
            string nameElementValue = string.Empty;
            if (xElement != null)
            {
                try
                {
                    string objName = xElement.Element("Name")?.Value;
                    string objType = xElement.ObjectType();
                    if (!string.IsNullOrEmpty(objName))
                    {
                        nameElementValue = string.Format(", Name: {0}", objName);
                    }

                    if (!string.IsNullOrEmpty(objType))
                    {
                        nameElementValue = string.Format("{0}, BusinessObject: {1}", nameElementValue, objType);
                    }
                }
                catch (Exception)
                {
                    // Any failure while reading the element gives an empty suffix, so building a
                    // message never throws.
                    nameElementValue = string.Empty;
                }
            }

            return nameElementValue;
        }
    }
}
