/*
 * Serves a browser-based workflow editor from static helpers that share no mutable state. The
 * block loaders walk the block folder tree on disk, read each block's definition and language
 * files, and build the block list for a business object type, using HttpContext.Current to map
 * paths. Other helpers return starter XML for a new scenario and for a service-catalog trigger,
 * and insert a new workflow definition row followed by a change-log entry. The rest fill editor
 * dropdowns from reference tables, from table metadata (relationships, fields, operators by data
 * type) and from validation lists. The picker queries that take an IConnection run on the caller's
 * connection, while GetValidationData and the runbook and agent pickers open and dispose their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SaaS.Shared;
using System.IO;
using System.Web;
using SaaS.WebUI.MetadataServices;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using SaaS.WebUI.Exceptions;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;


namespace SaaS.WebUI.BPE
{

	public partial class WorkflowController
    {
        /// <summary>
        /// The block loaders below map the literal "~/BPE/blocks" path rather than these constants,
        /// so changing a constant alone does not move where blocks are read from.
        /// </summary>
        public const string editorPath = "/BPE";
        public const string blocksPath = "/BPE/blocks";

        // reference lists
        public const string TeamTable = "StandardUserTeam";
        public const string DepartmentTable = "Department";
        public const string UserTable = "Profile";
        public const string PriorityTable = "TaskPriority";
        public const string ContactGroupTable = "ContactGroup";
        public const string ScheduleTable = "ScheduleEntry";
        public const string LDAPTable = "Frs_ops_ldap_configuration";
        public const string DSMSyncTable = "SyncRequestType";
        public const string IntegrationTable = "Frs_def_integration";
        public const string IntegrationConnectionTable = "Frs_def_integration_connection";
        public const string WorkflowInstanceTable = "Frs_data_workflow_instance";
        public const string WorkflowHistoryTable = "Frs_data_workflow_history";
        /// <summary>
        /// GetDefInstances compares the business object type against this name with "#" appended,
        /// so the type strings it receives carry that suffix.
        /// </summary>
        public const string ServiceReqTable = "ServiceReq";
        public const string ServiceReqFulfillmentPlanTable = "ServiceReqFulfillmentPlan";

        // Expression Function Strings
        private const string PROMPT_EXPRESSION_FUNCTION = @"%FunctionName:""Prompt""%";

        // HEAT IT Ops 
        public const string QuameniaAutomationRunbooks = "DALLELIX_Automation_Runbooks";
        public const string QuameniaAutomationAgents = "DALLELIX_Automation_Agents";

        #region load editor and blocks
        /// <summary>
        /// Reads bpe_language.xml from the mapped ~/BPE folder line by line and joins the lines
        /// with no separator, so "a" and "b" on two lines become "ab"; returns an empty string when
        /// the file does not exist.
        /// </summary>
        private static string getEditorLabels()
        {
            string editorLabelFile = System.IO.Path.Combine(HttpContext.Current.Server.MapPath("~/BPE"),"bpe_language.xml");
            string returnString = "";
            if (System.IO.File.Exists(editorLabelFile))
            {
                string line = "";
                StreamReader reader = File.OpenText(editorLabelFile);
                while ((line = reader.ReadLine()) != null)
                {
                    returnString += line;
                }
            }
            return returnString;
        }

        /// <summary>
        /// Builds the newest version of one block from blockFolder, whose subfolders are its
        /// versions, and returns null when there are no version folders, when the definition or
        /// language file is missing, or when the definition is blank. When the language text
        /// carries a "[new=N]" marker, an older version is also built and appended straight to
        /// blockList, so it lands just before the returned block once GetBlocks adds it.
        /// </summary>
        private static WorkflowBlock createWorkflowBlock(string BOType, string blockFolder, string groupFolder, ref List<WorkflowBlock> blockList)
        {
            // Version folders are the subfolders matched by the four-question-mark wildcard; any
            // other subfolder of a block is ignored.
            string[] versionFolders = Directory.GetDirectories(blockFolder, "????");
            if (versionFolders.Length > 0)
            {
                // After sorting, the last entry is treated as the current version, which holds
                // when version folder names are zero-padded to the same width, e.g. 0001, 0002,
                // 0010 puts 0010 last.
                Array.Sort(versionFolders);
                var withBlock = versionFolders;
                String blockName = System.IO.Path.GetFileName(blockFolder);
                String blockFullVersion = (String)withBlock.GetValue(withBlock.Length - 1);

                String blockVersion = System.IO.Path.GetFileName(blockFullVersion);
                // A definition named for the business object type wins over the shared one: for
                // block "notify" and type "X", notify_X.xml is used when present, otherwise
                // notify.xml.
                String xmlPath = System.IO.Path.Combine(blockFullVersion,blockName + "_" + BOType + ".xml");
                // if there is no type-specific xml configuration, use a common xml file
                String commonXmlPath = System.IO.Path.Combine(blockFullVersion,blockName + ".xml");
                String languagePath = System.IO.Path.Combine(blockFullVersion,blockName + "_language.xml");

                String groupName = System.IO.Path.GetFileName(groupFolder);

                string parentGroup = "";
                string relativeGroup = groupName;

                // A group sitting directly under the blocks root has no parent group; for a deeper
                // group only the immediate parent folder name is kept, so folder blocks/a/b gives
                // ParentGroup "a" and relativeGroup "a/b" for the icon URL.
                if (!HttpContext.Current.Server.MapPath("~/BPE/blocks").Equals(System.IO.Path.GetDirectoryName(groupFolder)))
                {
                    parentGroup = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(groupFolder));
                    relativeGroup = parentGroup + "/" + relativeGroup;
                }

                if (System.IO.File.Exists(xmlPath))
                    commonXmlPath = xmlPath;
                // Both the definition file and the language file are required; if either is absent
                // the block is skipped by returning null.
                if (System.IO.File.Exists(commonXmlPath) && System.IO.File.Exists(languagePath))
                {
                    String xmlFileContent = string.Empty;
                    String labelFileContent = string.Empty;
                    String line = string.Empty;
                    StreamReader reader = File.OpenText(commonXmlPath);
                    while ((line = reader.ReadLine()) != null)
                    {
                        xmlFileContent += line;
                    }
                    // A definition that is empty or only whitespace drops the block before its
                    // language file is read.
                    if (xmlFileContent.Trim().Length < 1)
                        return null;
                    reader = File.OpenText(languagePath);
                    while ((line = reader.ReadLine()) != null)
                    {
                        labelFileContent += line;
                    }

                    string matchBlockFullType = string.Empty;
                    // The marker counts back from the newest version: with folders 0001, 0002,
                    // 0003 and "[new=1]", the parsed 1 gives index 3-1-1 = 1, i.e. 0002. A
                    // non-numeric N makes int.Parse throw, and an N at or beyond the version count
                    // makes GetValue throw.
                    if (labelFileContent.Contains("[new="))
                    {
                        int versionStart = labelFileContent.IndexOf("[new=") + 5;
                        int versionId = int.Parse(labelFileContent.Substring(versionStart, labelFileContent.IndexOf("]", versionStart) - versionStart));
                        String matchBlock = (String)withBlock.GetValue(withBlock.Length - 1 - versionId);
                        String matchBlockVersion = System.IO.Path.GetFileName(matchBlock);
                        String matchXmlPath = System.IO.Path.Combine(matchBlock, blockName + "_" + BOType + ".xml");
                        String matchCommonXmlPath = System.IO.Path.Combine(matchBlock, blockName + ".xml");
                        if (System.IO.File.Exists(matchXmlPath))
                            matchCommonXmlPath = matchXmlPath;
                        String matchLanguagePath = System.IO.Path.Combine(matchBlock, blockName + "_language.xml");

                        if (System.IO.File.Exists(matchCommonXmlPath) && System.IO.File.Exists(matchLanguagePath))
                        {
                            String matchXmlContent = "";
                            StreamReader matchReader = File.OpenText(matchCommonXmlPath);
                            while ((line = matchReader.ReadLine()) != null)
                            {
                                matchXmlContent += line;
                            }
                            // A blank definition in the older version returns null for the whole
                            // call, so neither the older nor the newest version is added.
                            if (matchXmlContent.Trim().Length < 1)
                                return null;

                            String matchLabelContent = "";
                            matchReader = File.OpenText(matchLanguagePath);
                            while ((line = matchReader.ReadLine()) != null)
                            {
                                matchLabelContent += line;
                            }

                            WorkflowBlock matchedBlock = new WorkflowBlock();
                            matchedBlock.Type = blockName;
                            matchedBlock.Version = matchBlockVersion;
                            // The icon URL is relative to the editor page and built from group
                            // path, block, version and the _16.png file name, e.g.
                            // ../BPE/blocks/a/b/notify/0002/notify_16.png.
                            matchedBlock.IconPath = "../BPE/blocks/" + relativeGroup + "/" + blockName + "/" + matchBlockVersion + "/" + blockName + "_16.png";
                            matchedBlock.XML = matchXmlContent;
                            matchedBlock.Labels = matchLabelContent;
                            matchedBlock.Group = groupName;
                            matchedBlock.ParentGroup = parentGroup;
                            // The older version keeps the plain block name as its Type and is
                            // added here rather than returned, because the method returns only one
                            // block.
                            blockList.Add(matchedBlock);

                            // Once an older version is loaded, the newest block's Type becomes
                            // block name plus its own version folder name, e.g. "notify0003", so
                            // the two entries get different Type values.
                            matchBlockFullType = blockName + blockVersion;
                        }
                    }

                    WorkflowBlock newBlock = new WorkflowBlock();
                    newBlock.Type = String.IsNullOrEmpty(matchBlockFullType) ? blockName : matchBlockFullType;
                    newBlock.Version = blockVersion;
                    newBlock.IconPath = "../BPE/blocks/" + relativeGroup + "/" + blockName + "/" + blockVersion + "/" + blockName + "_16.png";
                    newBlock.XML = xmlFileContent;
                    newBlock.Labels = labelFileContent;
                    newBlock.Group = groupName;
                    newBlock.ParentGroup = parentGroup;

                    return newBlock;
                }
            }
            return null;
        }
        /// <summary>
        /// Loads blocks for the business object type starting at the mapped blocks root; needs a
        /// current HTTP request to map the path.
        /// </summary>
        public static List<WorkflowBlock> GetBlocks(string BOType)
        {
            return GetBlocks(BOType, HttpContext.Current.Server.MapPath("~/BPE/blocks"));
        }

        /// <summary>
        /// Bundles the block list with the session's language pack and the editor label text into
        /// one config for the editor.
        /// </summary>
        public static EditorConfig GetBlocks(string BOType, ISessionContext SessionContext)
        {
            EditorConfig config = new EditorConfig();
            config.blocks = GetBlocks(BOType, HttpContext.Current.Server.MapPath("~/BPE/blocks"));
            config.locale = SessionContext.LanguagePack();
            config.editorLabels = getEditorLabels();

            return config;
        }
        /// <summary>
        /// Walks currentFolder recursively: a subfolder containing group.xml is a group and is
        /// descended into, and any other subfolder is treated as a block whose group is
        /// currentFolder. Entries keep directory enumeration order, with any older block version
        /// placed just before its newest version.
        /// </summary>
        public static List<WorkflowBlock> GetBlocks(String BOType, string currentFolder)
        {
            List<WorkflowBlock> returnList = new List<WorkflowBlock>();
            string[] dirEntries = Directory.GetDirectories(currentFolder);
            foreach (string blockFolder in dirEntries)
            {
                // A folder with group.xml is never itself read as a block, even if it holds
                // version folders.
                if (System.IO.File.Exists(System.IO.Path.Combine(blockFolder, "group.xml")))
                {
                    returnList.AddRange(GetBlocks(BOType, blockFolder));
                }
                else
                {
                    WorkflowBlock curBlock = createWorkflowBlock(BOType, blockFolder, currentFolder, ref returnList);
                    if (curBlock != null)
                    {
                        returnList.Add(curBlock);
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Returns a fixed trigger definition that starts on condition when a record is created or
        /// updated, ANDing three checks: fulfillment plan type equal to Workflow,
        /// RequestOfferingWFTrigger equal to Ready, and the plan's WorkflowId equal to scenarioId.
        /// Only {0} is substituted and the trigger id is the same on every call; any other brace
        /// added to the template would make string.Format throw.
        /// </summary>
        public static string GetServiceCatalogTrigger(string scenarioId)
        {
            return string.Format("<?xml version='1.0' encoding='utf-16le' ?><BPETrigger xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><id>1805C41BF5424F1CA7BDF13A561EF9F5</id><type>trigger</type><title/><layout><x>0</x><y>0</y></layout><blockProperties><property><name>starttype_block</name><groups><group><param><value>Condition</value><name>starttype</name></param></group></groups></property><property><name>contextblock</name><groups><group><param><value>yes</value><name>created</name></param><param><value>yes</value><name>updated</name></param><param><value></value><name>deleted</name></param></group></groups></property><property><name>logical</name><groups><group><param><value>AND</value><name>cond</name></param></group></groups></property><property><name>trigger</name><groups><group><param><value>ServiceReqFulfillmentPlan.Workflow</value><name>childObjectName</name></param><param><value>ServiceReqFulfillmentPlanAssociatedServiceReq</value><name>relationshipName</name></param><param><value>ServiceReqFulfillmentPlanType</value><name>field</name></param><param><value>Equal to</value><name>operator</name></param><param><value>Workflow</value><name>value</name></param></group><group><param><value>RequestOfferingWFTrigger</value><name>field</name></param><param><value>Equal to</value><name>operator</name></param><param><value>Ready</value><name>value</name></param></group><group><param><value>ServiceReqFulfillmentPlan.Workflow</value><name>childObjectName</name></param><param><value>ServiceReqFulfillmentPlanAssociatedServiceReq</value><name>relationshipName</name></param><param><value>WorkflowId</value><name>field</name></param><param><value>Equal to</value><name>operator</name></param><param><value>{0}</value><name>value</name></param></group></groups></property><property><name>executiontime_start_block</name><groups><group><param><value></value><name>executiontime_start</name></param></group></groups></property><property><name>executiontime_end_block</name><groups><group><param><value>No end date</value><name>executiontime_end</name></param></group><group><param><value>       </value><name>executiontime_end</name></param><param><value>10</value><name>endnumber_count</name></param></group><group><param><value>End by</value><name>executiontime_end</name></param><param><value></value><name>enddate</name></param></group></groups></property><property><name>recurrence_block_daily</name><groups><group><param><value>Daily</value><name>recurrence</name></param></group></groups></property><property><name>recurrence_block_weekly</name><groups><group><param><value>       </value><name>recurrence</name></param></group></groups></property><property><name>weekly</name><groups><group><param><value></value><name>weekly_sunday</name></param></group><group><param><value></value><name>weekly_monday</name></param></group><group><param><value></value><name>weekly_tuesday</name></param></group><group><param><value></value><name>weekly_wednesday</name></param></group><group><param><value></value><name>weekly_thursday</name></param></group><group><param><value></value><name>weekly_friday</name></param></group><group><param><value></value><name>weekly_saturday</name></param></group></groups></property><property><name>recurrence_block_monthly</name><groups><group><param><value>       </value><name>recurrence</name></param></group></groups></property><property><name>day_of_month</name><groups><group><param><value></value><name>day_of_month_number</name></param></group></groups></property></blockProperties><exits/></BPETrigger>", scenarioId);
        }

        /// <summary>
        /// Builds a new scenario holding only a start block with one "ok" exit; the scenario id and
        /// start block id are fresh GUIDs with dashes removed and upper-cased (32 hex characters
        /// each), the exit id is fixed, and busObjectType becomes the context value.
        /// </summary>
        public static string GetWorkflowDefinitionWithStartBlock(string busObjectType)
        {
            return string.Format("<?xml version='1.0' encoding='utf-16le' ?><scenario xmlns='http://bridera.com/saas/workflow/Bpe_workflow.xsd'><id>{0}</id><title>new scenario</title><context><category>businessObjectType</category><value>{1}</value></context><scenarioProperties/><blocks><block><id>{2}</id><type>start</type><title/><layout><x>28</x><y>45</y></layout><blockProperties/><exits><exit><title>ok</title><id>3fbd5931-ff2c-4bf0-a940-4398f1a81da2</id><layout><x>10</x><y>20</y></layout><links/><condition/></exit></exits></block></blocks></scenario>",
                                 Guid.NewGuid().ToString().Replace("-", "").ToUpper(), busObjectType, Guid.NewGuid().ToString().Replace("-", "").ToUpper());
        }

        /// <summary>
        /// For exactly "ServiceReq#" the result is the false-flag overload's list followed by the
        /// true-flag overload's list; every other type gets only the false-flag list.
        /// </summary>
        public static List<WorkflowDefInstances> GetDefInstances(string BOType, string BORecId, string ExcludeWorkflowId, ISessionContext context)
        {
            if ( BOType == ServiceReqTable + "#" )
            {
                var res = GetDefInstances( BOType, BORecId, ExcludeWorkflowId, context, false );
                res.AddRange( GetDefInstances( BOType, BORecId, ExcludeWorkflowId, context, true ) );
                return res;
            }
            return GetDefInstances( BOType, BORecId, ExcludeWorkflowId, context, false );
        }
		#endregion

		#region member picker
		/// <summary>
		/// Picker pattern shared by the methods below: select RecId and one name column from the
		/// table aliased "t", order by that name, and map each row to a DropdownItem. The caller's
		/// connection is used and not closed here, and an empty table yields an empty list.
		/// </summary>
		public static List<DropdownItem> GetSchedules(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table(ScheduleTable, "t", null, null, null));
            q.AddFields("t.RecId", "t.Name");
            q.AddOrderBy(r => r.tf["t.Name"]);

            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.Name"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }
        /// <summary>
        /// The item name comes from the SyncRequestType column, which is also the sort key.
        /// </summary>
        public static List<DropdownItem> GetDSMSyncRequests(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table(DSMSyncTable, "t", null, null, null));
            q.AddFields("t.RecId", "t.SyncRequestType");
            q.AddOrderBy(r => r.tf["t.SyncRequestType"]);

            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.SyncRequestType"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }
        /// <summary>
        /// Team names come from the Team column.
        /// </summary>
        public static List<DropdownItem> GetTeams(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table(TeamTable, "t", null, null, null));
            q.AddFields("t.RecId", "t.Team");
            q.AddOrderBy(r => r.tf["t.Team"]);

            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.Team"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }

        /// <summary>
        /// Department names come from the DepartmentName column.
        /// </summary>
        public static List<DropdownItem> GetDepartments(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table(DepartmentTable, "t", null, null, null));
            q.AddFields("t.RecId", "t.DepartmentName");
            q.AddOrderBy(r => r.tf["t.DepartmentName"]);


            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.DepartmentName"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }

        /// <summary>
        /// Ordering is by the Priority text column, so the list is alphabetical rather than by any
        /// numeric rank.
        /// </summary>
        public static List<DropdownItem> GetPriorities(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table(PriorityTable, "t", null, null, null));
            q.AddFields("t.RecId", "t.Priority");
            q.AddOrderBy(r => r.tf["t.Priority"]);

            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.Priority"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }

        /// <summary>
        /// Contact group names come from the Name column.
        /// </summary>
        public static List<DropdownItem> GetContactGroups(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table(ContactGroupTable, "t", null, null, null));
            q.AddFields("t.RecId", "t.Name");
            q.AddOrderBy(r => r.tf["t.Name"]);

            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.Name"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }

        /// <summary>
        /// Reads hours-of-operation rows, with a blank entry ahead of them.
        /// </summary>
        public static List<DropdownItem> GetHops(IConnection conn)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            Query q = new Query(null);
            q.Connection = conn;
            q.AddTable(new QuerySyntax.Table("Frs_def_hours_of_operation", "t", null, null, null));
            q.AddFields("t.RecId", "t.Name");
            q.AddOrderBy(r => r.tf["t.Name"]);
            // The blank item goes first, so the list always has one more entry than the table has
            // rows and is never empty.
            returnList.Add(new DropdownItem { RecId = string.Empty, Name = string.Empty });
            foreach (Record r in q)
            {
                DropdownItem item = new DropdownItem();
                item.RecId = r.tf["t.RecId"].GetString();
                item.Name = r.tf["t.Name"].GetString();
                returnList.Add(item);
            }
            return returnList;
        }

        #endregion

        /// <summary>
        /// Returns a list with one blank item, so a dropdown built from it still has an entry to
        /// select.
        /// </summary>
        public static List<DropdownItem> GetEmptyList()
        {
            var returnList = new List<DropdownItem> { new DropdownItem { RecId = string.Empty, Name = string.Empty } };
            return returnList;
        }

        /// <summary>
        /// True only when Vendor# metadata exists and has a field whose key is exactly "Name"; the
        /// match is case-sensitive.
        /// </summary>
        public static bool IsVendorCurrent(ISessionContext sessionContext)
        {
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>( "Vendor#", sessionContext );

            if( table == null )
            {
                // Can't find the table
                // Returning false instead of throwing so the menu item can be hidden
                return false;
            }

            foreach( var item in table.Fields )
            {
                if( item.Key.Equals( "Name" ) )
                {
                    // Found the Name field
                    return true;
                }
            }

            // Could not find the field... hide the menu item
            return false;
        }

        /// <summary>
        /// Convenience overload that passes false and then true as the two extra flags of the
        /// five-argument overload.
        /// </summary>
        public static List<DropdownItem> GetQuickActions(string actionType, string BOType, ISessionContext context)
        {
            return GetQuickActions(actionType, BOType, context, false, true);
        }

        #region Integration

        /// <summary>
        /// Inserts the definition row with the caller's id, name and definition text, then writes a
        /// change log; the id is returned unchanged. The two timestamps come from separate
        /// DateTime.UtcNow calls, so they can differ slightly.
        /// </summary>
        public static string NewScenario( string id, string name, string def, ISessionContext context, IConnection conn )
        {
            Insert insert = new Insert( "Frs_def_workflow_definition" );
            insert.Connection = conn;
            insert.SetValue( "Name", name );
            insert.SetValue( "Details", def );
            insert.SetValue( "RecId", id );
            insert.SetValue( "CreatedDateTime", DateTime.UtcNow );
            insert.SetValue( "LastModDateTime", DateTime.UtcNow );
            insert.Execute();
            //ChangeLog
            DataLayer.DataAccess da = new DataLayer.DataAccess();
            // The change-log check runs after the insert so the new row can be read back as the
            // log's new XML.
            var clog = ChangeLogHelper.IsChangeLogRequired( context, "insert", id, "Frs_def_workflow_definition#", false );
            if( clog.ToLog )
            {
                clog.NewXml = da.Get( conn, clog.Bo, clog.ObjectId );
            }

            // LogChangeLog is called whether or not ToLog is set; NewXml is filled only when it
            // is.
            ChangeLogger.LogChangeLog( context, conn, clog );
            
            return id;
        }

		#endregion

		#region condition

		/// <summary>
		/// Maps a metadata data type name to the operators the condition editor offers and returns
		/// them as items whose RecId and Name are both the operator text. Any type not in the map,
		/// including an empty string, gets the text operators, e.g. "Int1" gives only Equal to and
		/// Not equal to, while "Guid" would get the seven text operators.
		/// </summary>
		public static List<DropdownItem> GetOperatorsForType(string fieldType)
        {
            Dictionary<string, List<String>> dict = new Dictionary<string, List<String>>();

            List<String> stringOp = new List<String>();
            stringOp.Add("Equal to");
            stringOp.Add("Not equal to");
            stringOp.Add("Begins with");
            stringOp.Add("Contains");
            stringOp.Add("Does not contain");
            stringOp.Add("Is Empty");
            stringOp.Add("Is not empty");

            List<String> numOp = new List<String>();
            numOp.Add("Equal to");
            numOp.Add("Not equal to");
            numOp.Add("Greater than");
            numOp.Add("Less than");
            numOp.Add("Greater or Equal");
            numOp.Add("Less or Equal");

            List<String> dateTimeOp = new List<String>();
            dateTimeOp.Add("Greater than");
            dateTimeOp.Add("Less than");

            List<String> boolOp = new List<String>();
            boolOp.Add("Equal to");
            boolOp.Add("Not equal to");


            List<String> currencyOp = new List<String>();
            currencyOp.Add("Equal to");
            currencyOp.Add("Not equal to");
            currencyOp.Add("Greater than");
            currencyOp.Add("Less than");
            currencyOp.Add("Greater or Equal");
            currencyOp.Add("Less or Equal");

            dict.Add("Text", stringOp);
            dict.Add("LongText", stringOp);
            // DateTime offers only Greater than and Less than, while Date uses the full numeric
            // list including equality.
            dict.Add("DateTime", dateTimeOp);
            dict.Add("Date", numOp);
            dict.Add("Int8", numOp);
            dict.Add("Int16", numOp);
            dict.Add("Int32", numOp);
            dict.Add("Int64", numOp);
            dict.Add("Decimal", numOp);
            dict.Add("Double", numOp);
            dict.Add("Number", numOp);
            dict.Add("Int1", boolOp);
            dict.Add("Currency", currencyOp);

            List<String> fieldOpList;
            if (!dict.TryGetValue(fieldType, out fieldOpList))
            {
                fieldOpList = stringOp;
            }

            List<DropdownItem> returnList = new List<DropdownItem>();
            foreach (var item in fieldOpList)
            {
                returnList.Add(new DropdownItem { RecId = item, Name = item });
            }
            return returnList;
        }
        /// <summary>
        /// Looks up the field's data type in the table metadata and defers to GetOperatorsForType.
        /// A blank or whitespace field name yields an empty list, while a name not found among the
        /// fields falls back to "Text" and so to the text operators.
        /// </summary>
        public static List<DropdownItem> GetOperators(string BOType, string Field, ISessionContext context)
        {
            // Make sure they entered a valid field string 
            if (string.IsNullOrEmpty(Field.Trim()))
                return new List<DropdownItem>();

            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(BOType, context);
            IReadOnlyDictionary<String, IFieldMetaData> fields = table.Fields;
            IFieldMetaData field;
            string fieldType = "Text";
            if (fields.TryGetValue(Field, out field))
            {
                fieldType = field.DataType.ToString();
            }
            return GetOperatorsForType(fieldType);
        }
        #endregion

        #region filter

        /// <summary>
        /// Resolves a relationship's designer name to the table part of its key, the text before
        /// the first ".", e.g. key "A#B.Rel" gives "A#B". It searches the table's own
        /// relationships, then its parent table's, and returns parentBO itself when neither
        /// matches; a null or empty name returns null.
        /// </summary>
        public static string getBOForRelationship(string parentBO, string relatonshipName, ISessionContext context)
        {
            if (String.IsNullOrEmpty(relatonshipName))
            {
                return null;
            }

            ITableMetaData parentTable = Meta.Readonly.Get<ITableMetaData>(parentBO, context);
            foreach( var item in parentTable.Relationships )
            {
                if( item.Value.DesignerName.Equals( relatonshipName ) )
                {
                    return item.Key.Remove( item.Key.IndexOf( "." ) );
                }
            }

            //child BO may use the relationships of the parent
            ITableMetaData pTable = parentTable.GetParentTable( context );
            if( pTable != null )
            {
                foreach( var item in pTable.Relationships )
               {
                    if( item.Value.DesignerName.Equals( relatonshipName ) )
                    {
                        return item.Key.Remove( item.Key.IndexOf( "." ) );
                    }
                }
            }

            return parentBO;
        }
        /// <summary>
        /// Lists relationships of parentBO whose key starts with targetBO, sorted by display name.
        /// An empty targetBO matches every key, so all relationships are returned.
        /// </summary>
        public static List<DropdownItem> getRelationshipsForBO(string parentBO, string targetBO, ISessionContext context)
        {
            //Ensure targetBO uses # rather than ., otherwise Key would go wrong: relationship name might be empty
            //This validation shouldn't be required as the Key validation is done later on, however we keep it for safety for the time being:
            if (targetBO == null) //In case targetBO was left empty 
            {
                targetBO = string.Empty;
            }
            // A dotted type is rewritten to the "#" form before matching, e.g. "Profile.Employee"
            // becomes "Profile#Employee"; a value that already has "#" is left as is.
            if (!String.IsNullOrEmpty(targetBO) && !targetBO.Contains("#"))
            {
                targetBO = targetBO.Replace(".", "#");
            }

            List<DropdownItem> returnList = new List<DropdownItem>();
            ITableMetaData parentTable = Meta.Readonly.Get<ITableMetaData>(parentBO, context);

            string filter = string.Empty; //Group or Task

            // Employee targets are redirected to whatever table the identity store reports as the
            // current user table.
            if (targetBO.Equals("Profile#Employee") || targetBO.Equals("Profile.Employee"))
            {
                IdentityStore identityStore = new IdentityStore(context); 
                targetBO = identityStore.CurrentUserTableRef;
            }
            else if (targetBO.Contains("Task#,"))
            {
                string[] splitter = targetBO.Split(',');
                targetBO = splitter[1]; // Get the next value which is the desired Business object type
                filter = splitter[0] + "."; // Get the first value which is the specific filtered to filter by
            }
            foreach( var item in parentTable.Relationships )
            {
                if( item.Key.StartsWith( targetBO ) )
                {
                    returnList.Add( new DropdownItem()
                   {
                        RecId = item.Value.DesignerName,
                        Name = item.Value.DisplayName
                   } );
                }
            }
            // If no relationships were found then this task is an orphan so we have to look
            // for the relationships in the current user table to give them some value
            if (!string.IsNullOrEmpty(filter) && returnList.Count == 0)
            {
                foreach (var item in parentTable.Relationships)
                {
                    if (item.Key.StartsWith(filter))
                    {
                        returnList.Add(new DropdownItem()
                        {
                            RecId = item.Value.DesignerName,
                            Name = item.Value.DisplayName
                        });
                    }
                }
            }
            if (returnList.Count > 1)
            {
                returnList.Sort(CompareDropdownByName);
            }
            return returnList;
        }

        /// <summary>
        /// Case-insensitive, culture-invariant ordering by display name.
        /// </summary>
        private static int CompareDropdownByName(DropdownItem a, DropdownItem b)
        {
            return String.Compare(a.Name, b.Name, true, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists relationships whose key starts with targetBO, using the designer name for both
        /// RecId and Name, first from parentBO and then from its group table when that reference is
        /// not equal to parentTable. The result is not sorted and not de-duplicated, so a
        /// relationship present in both tables appears twice.
        /// </summary>
        public static List<DropdownItem> getRelationshipsForGroupBO(string parentBO, string targetBO, ISessionContext context)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            ITableMetaData parentTable = Meta.Readonly.Get<ITableMetaData>(parentBO, context);
            foreach (var item in parentTable.Relationships)
            {
                if (item.Key.StartsWith(targetBO))
                {
                    returnList.Add(new DropdownItem()
                   {
                        RecId = item.Value.DesignerName,
                        Name = item.Value.DesignerName
                   });
                }
            }

            var ownerGroupTable = parentTable.GetGroupTableRef();
            if( !ownerGroupTable.Equals( parentTable ) )
            {
                foreach( var item in Meta.Readonly.Get<ITableMetaData>( ownerGroupTable, context ).Relationships )
                {
                    if( item.Key.StartsWith( targetBO ) )
                    {
                        returnList.Add( new DropdownItem()
                       {
                            RecId = item.Value.DesignerName,
                            Name = item.Value.DesignerName
                       } );
                    }
                }
            }

            return returnList;
        }
        /// <summary>
        /// Builds editor metadata for a business object. With reltables, each one-cardinality
        /// relationship whose target table is among the table's related table refs adds that table
        /// with its fields sorted. The relations argument selects "none", "one" (one-cardinality
        /// only) or "all" relationships, from both the table and its parent table; any other value
        /// adds none. With fields, the table's own fields are added.
        /// </summary>
        public static BusinessObjectMetaData GetBOMetaData(String BOType, bool fields, bool reltables, String relations, ISessionContext context)
        {
            BusinessObjectMetaData bo = new BusinessObjectMetaData();
            bo.Relationships = new List<RelationshipType>();
            bo.RelatedTables = new List<RelatedTables>();
            bo.LifeCycle = new LifeCycle();
            bo.Fields = new List<FieldType>();


            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(BOType, context);

            if (reltables)
            {
                foreach (var item in table.Relationships)
                {
                    IReadOnlyDictionary<String, IFieldMetaData> childFields;
                    // The related table is the key text before its first ".", e.g. "A#B.Rel" gives
                    // "A#B".
                    string relatedObj = item.Key.Remove(item.Key.IndexOf("."));
                    if (item.Value.ThereCardinality.ToString().Equals("One") && table.GetRelatedTableRefs().ContainsValue(relatedObj))
                    {
                        List<FieldType> childFieldsList = new List<FieldType>();
                        childFields = Meta.Readonly.Get<ITableMetaData>(relatedObj, context).Fields;
                        foreach (var field in childFields)
                        {
                            childFieldsList.Add(new FieldType { n = field.Value.DisplayName, i = field.Value.FieldName, r = field.Value.Nullable, t = field.Value.DataType.ToString(), l = field.Value.Length });
                        }

                        childFieldsList.Sort(CompareFieldType);

                        bo.RelatedTables.Add(
                            new RelatedTables
                            {
                                n = item.Key,
                                t = relatedObj,
                                fields = childFieldsList
                            }
                        );
                    }
                }
            }

            if (!relations.Equals("none"))
            {
                foreach (var item in table.Relationships)
                {
                    if ((relations.Equals("one") && item.Value.ThereCardinality.ToString().Equals("One")) ||
                        relations.Equals("all"))
                    {
                        // The type value is the key with all dots removed, e.g. "A#B.Rel" becomes
                        // "A#BRel".
                        bo.Relationships.Add(new RelationshipType { n = item.Value.DesignerName, t = item.Value.DisplayName, type = item.Key.Replace(".", ""), dir = item.Value.LinkTableName });
                    }
                }
                // Need to handle the case where this is a child and also include the relationships in the parent table
                ITableMetaData pTable = table.GetParentTable( context );
                if( pTable != null )
                {
                    foreach( var item in pTable.Relationships )
                    {
                        if( ( relations.Equals( "one" ) && item.Value.ThereCardinality.ToString().Equals( "One" ) ) ||
                            relations.Equals( "all" ) )
                        {
                            bo.Relationships.Add( new RelationshipType { n = item.Value.DesignerName, t = item.Value.DisplayName, type = item.Key.Replace( ".", "" ), dir = item.Value.LinkTableName } );
                        }
                    }

                }
            }

            if (fields)
            {
                IReadOnlyDictionary<String, IFieldMetaData> fieldsMeta = table.Fields;
                foreach (var item in fieldsMeta)
                {
                    bo.Fields.Add(new FieldType { n = item.Value.DisplayName, i = item.Value.FieldName, r = item.Value.Nullable, t = item.Value.DataType.ToString(), l = item.Value.Length });
                }
            }

            // Fields and relationships are both ordered by display name, case-insensitively and
            // culture-invariantly.
            bo.Fields.Sort(CompareFieldType);
            if (bo.Relationships.Count > 1)
            {
                bo.Relationships.Sort(CompareRelationshipType);
            }

            return bo;
        }

        private static int CompareFieldType(FieldType a, FieldType b)
        {
            return String.Compare(a.n, b.n, true, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int CompareRelationshipType(RelationshipType a, RelationshipType b)
        {
            return String.Compare(a.n, b.n, true, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the fields whose data type name occurs as a substring of fieldType, so one call
        /// can ask for several types, e.g. "Int32,Decimal". Because it is a substring test, asking
        /// for "DateTime" also returns Date fields and "LongText" also returns Text fields.
        /// </summary>
        public static BusinessObjectMetaData GetBOFieldsByDataType(String BOType, String fieldType, ISessionContext context)
        {
            BusinessObjectMetaData bo = new BusinessObjectMetaData();
            bo.Fields = new List<FieldType>();

            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(BOType, context);

            IReadOnlyDictionary<String, IFieldMetaData> fieldsMeta = table.Fields;
            foreach (var item in fieldsMeta)
            {
                if (fieldType.Contains(item.Value.DataType.ToString()))
                {
                    bo.Fields.Add(new FieldType { n = item.Value.DisplayName, i = item.Value.FieldName, r = item.Value.Nullable, t = item.Value.DataType.ToString(), l = item.Value.Length });
                }
            }
            bo.Fields.Sort(CompareFieldType);
            return bo;
        }
        #endregion

        /// <summary>
        /// Returns the entries of a named validation list as pairs of store value then display
        /// value, ordered by display value, optionally filtered by the list's condition with
        /// constraintValue supplied for its "(other)" field.
        /// </summary>
        public static List<String[]> GetValidationData(ISessionContext sessionContext, string validationListName, string constraintValue)
        {
            List<String[]> returnData = new List<String[]>();

            ValidationListRuntimeDefinition vldef = MetadataUtils.ValidationListDefinitionToRuntime(MetadataUtils.GetValidationListByName(validationListName, sessionContext), sessionContext);
            ObjectField displayField;
            ObjectQuery vlQuery = new ObjectQuery(sessionContext);
            displayField = vlQuery.AddField(vldef.TableRef, vldef.DisplayField);
            ObjectField storeField = vlQuery.AddField(vldef.TableRef, vldef.StoreField);

            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(vldef.TableRef, sessionContext);
            // When either field is recalculated on load, the primary key is added so each record
            // stays a separate row; only otherwise is Distinct set, which collapses duplicate
            // value pairs.
            if ((table.CalculatedRules.ContainsKey(vldef.DisplayField) && table.CalculatedRules[vldef.DisplayField].RecalculateOnLoad)
                || (table.CalculatedRules.ContainsKey(vldef.StoreField) && table.CalculatedRules[vldef.StoreField].RecalculateOnLoad))
            {
                vlQuery.AddField(table.TableRef, table.PrimaryKeyFieldRef);
            }
            else
            {
                vlQuery.Distinct = true;
            }

            // We are ordering the results by the display field - we need to do this as when the workflow visualizes the nodes the order returned by
            // the query below is retained and we need the list sorted by the display field

            vlQuery.AddOrderBy(r => r.of[displayField]);

            // check replacer, and add appropriate condition.
            if (vldef.Condition != null && !string.IsNullOrEmpty(constraintValue))
            {
                DataModel om = new DataModel();
                DataObject boentry;
                
                om.Objects = new SerializableDictionary<string, DataObject>();
                ITableMetaData rtable = Meta.Readonly.Get<ITableMetaData>(vldef.TableRef, sessionContext);
                // The same key is passed to ObjectFieldResolver below, so the two must stay in
                // step for the condition to read the constraint value.
                om.Objects[string.Empty] = boentry = new DataObject(rtable) { RecordId = string.Empty };
                bool validConstraint = true, hasConstraint = false;
                foreach (var f in vldef.Condition.FieldRefs)
                {
                    var f1 = f;
                    if (f1.StartsWith("(other)"))
                    {
                        // A second "(other)" reference cancels the filter entirely, so the query
                        // then runs unfiltered rather than failing.
                        if (hasConstraint)
                        {
                            validConstraint = false;
                            break;
                        }
                        // Strips the seven-character "(other)" prefix, e.g. "(other)Status" sets
                        // field "Status" to constraintValue.
                        f1 = f1.Substring(7);
                        boentry.Values[f1] = constraintValue;
                        hasConstraint = true;
                    }
                }
                // With no "(other)" references the condition is still applied, evaluated against
                // the blank in-memory record.
                if (validConstraint)
                {
                    Expression<Func<Record, bool>> filterByCondition = ExpressionToSQL.GetSQLExpression<bool>(vldef.Condition,
                                                                                                 new QueryFieldResolver(null, vlQuery.FirstTable.TableKey), new ObjectFieldResolver(om, string.Empty), sessionContext);
                    vlQuery.AddWhere(filterByCondition);
                }
            }

            // The connection lives only for this block, so the query must be fully enumerated
            // inside it.
            using (Connection dbConn = new Connection(sessionContext))
            {
                vlQuery.Connection = dbConn;
                foreach (Record r in vlQuery)
                {
                    try
                    {
                        string myValue = r.original_of[storeField].GetString();

                        returnData.Add(new String[] { myValue, r.of[displayField].GetString() });
                    }
                    catch( Exception ex )
                    {
                        // A row read failure on a field whose query name contains "Employee" is
                        // turned into a user-facing message about recalculate-on-load and list
                        // validity, keeping the original exception as inner; every other failure
                        // is rethrown unchanged.
                        if (displayField != null && displayField.GetQueryName() != null && displayField.GetQueryName().Contains("Employee"))
                        {
                            throw new UserInterfaceException (S._E("Please check the following:\n" +
                                string.Format("* Calculation Rule of \"{0}\" - make sure \"Also Recalculate On Load\" is not checked.", displayField.GetQueryName()) +
                                string.Format("\n* Validation list \"{0}\" - make sure it is valid.", validationListName)),
                                ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            return returnData;
        }

        #region Quamenia IT Ops Picker Lists
        /// <summary>
        /// Lists runbooks by RunbookID and RunbookName on a connection opened and disposed here.
        /// </summary>
        public static List<DropdownItem> GetRunbookCatalogItems(ISessionContext context)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            using (Connection dbConn = new Connection(context))
            {
                Query q = new Query(null);
                q.Connection = dbConn;
                q.AddTable(new QuerySyntax.Table(QuameniaAutomationRunbooks, "t", null, null, null));
                q.AddFields("t.RunbookID", "t.RunbookName");
                q.AddOrderBy(r => r.tf["t.RunbookName"]);

                foreach (Record r in q)
                {
                    DropdownItem item = new DropdownItem();
                    item.RecId = r.tf["t.RunbookID"].GetString();
                    item.Name = r.tf["t.RunbookName"].GetString();
                    returnList.Add(item);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Lists automation agents by AgentID and AgentName on a connection opened and disposed
        /// here.
        /// </summary>
        public static List<DropdownItem> GetAutomationAgents(ISessionContext context)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            using (Connection dbConn = new Connection(context))
            {
                Query q = new Query(null);
                q.Connection = dbConn;
                q.AddTable(new QuerySyntax.Table(QuameniaAutomationAgents, "t", null, null, null));
                q.AddFields("t.AgentID", "t.AgentName");
                q.AddOrderBy(r => r.tf["t.AgentName"]);

                foreach (Record r in q)
                {
                    DropdownItem item = new DropdownItem();
                    item.RecId = r.tf["t.AgentID"].GetString();
                    item.Name = r.tf["t.AgentName"].GetString();
                    returnList.Add(item);
                }
            }
            return returnList;
        }
        #endregion

        /// <summary>
        /// Returns null when the table metadata or its validated fields are missing, and an empty
        /// list when the field is not validated or no list data comes back. Otherwise each data row
        /// becomes an item with RecId from column 2 and Name from column 1. The field is matched by
        /// display name, as in isValidated.
        /// </summary>
        public static List<DropdownItem> GetValidatedFieldValue(string BusinessObject, string fields, ISessionContext context)
        {
            List<DropdownItem> returnList = new List<DropdownItem>();
            var metadata = Meta.Readonly.Get<ITableMetaData>(BusinessObject, context);
            if (metadata == null || metadata.ValidatedFields == null)
            {
                return null;
            }

            if (isValidated(BusinessObject, fields, context))
            {
                ValidationListClientDataContainer allItems = ValidationListDataController.GetValidationListDataWithoutCondition(BusinessObject, fields, "%", string.Empty, context);
                if (allItems != null)
                {
                    foreach (var obj in allItems.Data)
                    {
                        returnList.Add(new DropdownItem() { RecId = obj[2].ToString(), Name = obj[1].ToString() });
                    }
                }

                else
                {
                    return returnList;
                }
            }
            else
            {
                return returnList;
            }
            return returnList;
        }

        /// <summary>
        /// True only when a field's display name equals field and that field is validated; the
        /// first display-name match decides. Text containing "_Valid" anywhere, checked
        /// case-sensitively, is always rejected, e.g. "Status_Valid" returns false, and no matching
        /// field also returns false.
        /// </summary>
        public static bool isValidated(string objectId, String field, ISessionContext context)
        {
            string regExpPattern = "(?:_Valid)";

            var metadata = Meta.Readonly.Get<ITableMetaData>(objectId, context);
            foreach (var item in metadata.Fields)
            {
                if (item.Value.DisplayName == field)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(field, regExpPattern))
                    {
                        return false;
                    }
                    else if (item.Value.IsValidatedField())
                    {
                        return true;
                    }
                    else return false;

                }
            }
            return false;
        }
    }
}
