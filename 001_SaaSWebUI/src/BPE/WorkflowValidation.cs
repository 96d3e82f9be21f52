/*
 * Validates a workflow scenario XML against block definitions stored as folders on disk. GetBlocks
 * walks the blocks folder tree and deserializes the newest version folder of each block into a
 * table keyed by block type. ValidateScenario reads the scenario and, under a lock, replaces the
 * shared static blockConfig with a fresh table for the scenario's business-object type. It then
 * runs scenario-wide checks (start block count, incoming links, fork merges) and, for each block,
 * property checks against its definition and exit checks. ValidateBlock reads blockConfig, so it
 * only sees definitions after ValidateScenario has filled that table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

namespace SaaS.WebUI.BPE
{
    public partial class WorkflowValidation
    {
        public const string editorPath = "/BPE";
        /// <summary>
        /// Root of the block definition tree, relative to the web application; it gets a "~" prefix
        /// and is mapped to a physical folder before use.
        /// </summary>
        public const string blocksPath = "/BPE/blocks";
        /// <summary>
        /// Shared by every request: ValidateScenario replaces this table and ValidateBlock reads
        /// it. Keys are block types, either a plain folder name or a folder name plus version when
        /// an older version is kept alongside. Values are BlockConfig entries.
        /// </summary>
        private static Hashtable blockConfig = new Hashtable();
        /// <summary>
        /// Guards the replace-then-read sequence on blockConfig in ValidateScenario, so one
        /// validation cannot swap the table while another is still using it.
        /// </summary>
        private static readonly object blockConfigLock = new object();

        /// <summary>
        /// Needs a live HttpContext to map the blocks root to a disk path, so it only works while a
        /// web request is being handled.
        /// </summary>
        public static Hashtable GetBlocks(string BOType)
        {
            return GetBlocks(BOType, HttpContext.Current.Server.MapPath("~" + blocksPath));
        }

        /// <summary>
        /// Recursive walk: a subfolder that holds group.xml is a group and is searched again, and
        /// any other subfolder is a block folder. Hashtable.Add throws on an existing key, so block
        /// type keys must be unique across all groups and nesting levels.
        /// </summary>
        public static Hashtable GetBlocks(string BOType, string currentFolder)
        {
            Hashtable blockList = new Hashtable();
            string[] subFolders = Directory.GetDirectories(currentFolder);

            foreach (string subFolder in subFolders)
            {
                if (File.Exists(Path.Combine(subFolder, "group.xml")))
                {
                    Hashtable subHash = GetBlocks(BOType, subFolder);

                    foreach (object key in subHash.Keys)
                    {
                        // Merges the group's blocks into this level's table; a block name already
                        // present at this level makes Add throw.
                        blockList.Add(key, subHash[key]);
                    }
                }
                else
                {
                    // blockList goes by ref so createWorkflowBlock can add an older version's
                    // entry itself, before the newest version is added on the next line under its
                    // own key.
                    BlockConfig block = createWorkflowBlock(BOType, subFolder, currentFolder, ref blockList);

                    if (block != null)
                    {
                        blockList.Add(block.Type, block);
                    }
                }
            }
            return blockList;
        }

        /// <summary>
        /// Builds the BlockConfig for one block folder from its newest version subfolder. It
        /// returns null when there is no version folder, no definition or language file, or a
        /// whitespace-only definition, and GetBlocks then skips the block.
        /// </summary>
        private static BlockConfig createWorkflowBlock(string BOType, string blockFolder, string groupFolder, ref Hashtable blockList)
        {
            // Version folders are subfolders matching the "????" wildcard. After the string sort,
            // the last one counts as newest, so names such as 0001, 0002 and 0010 sort in numeric
            // order only because they are zero-padded.
            string[] versionFolders = Directory.GetDirectories(blockFolder, "????");
            if (versionFolders.Length == 0)
            {
                return null;
            }
            else
            {
                Array.Sort(versionFolders);
            }
            string blockName = Path.GetFileName(blockFolder);
            string lastVersionFolder = (string)versionFolders.GetValue(versionFolders.Length - 1);
            string lastVersion = Path.GetFileName(lastVersionFolder);

            // A business-object-specific definition overrides the generic one. For block "notify"
            // and BOType "Task", notify_Task.xml is used if it exists, otherwise notify.xml.
            string boFile = Path.Combine(lastVersionFolder, blockName + "_" + BOType + ".xml");
            string xmlFile = Path.Combine(lastVersionFolder, blockName + ".xml");
            string langFile = Path.Combine(lastVersionFolder, blockName + "_language.xml");

            string groupName = Path.GetFileName(groupFolder);
            if (!HttpContext.Current.Server.MapPath("~" + blocksPath).Equals(Path.GetDirectoryName(groupFolder)))
            {
                groupName = Path.GetFileName(Path.GetDirectoryName(groupFolder)) + "/" + groupName;
            }

            if (File.Exists(boFile))
            {
                xmlFile = boFile;
            }

            // Both the definition and the language file must exist. The language file is read only
            // to look for the version marker below.
            if (File.Exists(xmlFile) && File.Exists(langFile))
            {
                StreamReader xmlReader = File.OpenText(xmlFile);
                string xml = xmlReader.ReadToEnd();
                xmlReader.Close();
                if (xml.Trim().Length < 1)
                {
                    return null;
                }

                xmlReader = File.OpenText(langFile);

                string temp = String.Empty;
                string lang = String.Empty;

                // Lines are joined without separators, so the marker is found only if it sits on
                // one line.
                while ((temp = xmlReader.ReadLine()) != null)
                {
                    lang += temp;
                }
                xmlReader.Close();

                //new version support
                string prevBlockName = string.Empty;
                // A "[new=N]" marker in the newest language file keeps an older version available:
                // N counts back from the newest folder. With folders 0001, 0002 and 0003 and
                // "[new=1]", the index is 3 - 1 - 1 = 1, which is 0002. N must parse as an integer
                // and be less than the folder count, or int.Parse or GetValue throws.
                if (lang.Contains("[new="))
                {
                    int s1 = lang.IndexOf("[new=") + 5;
                    int s2 = int.Parse(lang.Substring(s1, lang.IndexOf("]", s1) - s1));

                    string prevVersionFolder = (string)versionFolders.GetValue(versionFolders.Length - 1 - s2);
                    string prevVersion = Path.GetFileName(prevVersionFolder);

                    // The same override rule as for the newest version: the
                    // business-object-specific file wins when present.
                    string prevBoFile = Path.Combine(prevVersionFolder, blockName + "_" + BOType + ".xml");
                    string prevXmlFile = Path.Combine(prevVersionFolder, blockName + ".xml");

                    if (File.Exists(prevBoFile))
                    {
                        prevXmlFile = prevBoFile;
                    }

                    string prevLangFile = Path.Combine(prevVersionFolder, blockName + "_language.xml");
                    if (File.Exists(prevXmlFile) && File.Exists(prevLangFile))
                    {
                        string xml1 = File.ReadAllText(prevXmlFile);

                        // The older definition is registered only when its trimmed text is longer
                        // than one character. prevBlockName is still set below whenever both older
                        // files exist.
                        if (xml1.Trim().Length > 1)
                        {
                            StringReader stringReader1 = new StringReader(xml1);
                            XmlSerializer serializer1 = new XmlSerializer(typeof(block));
                            XmlTextReader reader1 = new XmlTextReader(stringReader1);

                            block prevBlock = (block)serializer1.Deserialize(reader1);

                            // The older version takes the plain block name as its key, so
                            // scenarios that use the unversioned type keep validating against it.
                            // Add throws if another block already used that name.
                            blockList.Add(blockName, new BlockConfig()
                            {
                                Type = blockName,
                                Version = prevVersion,
                                XML = prevBlock
                            });
                        }

                        // The newest version then gets a versioned key, for example "notify" with
                        // newest folder 0003 becomes "notify0003".
                        prevBlockName = blockName + lastVersion;
                    }
                }

                StringReader stringReader = new StringReader(xml);
                XmlSerializer serializer = new XmlSerializer(typeof(block));
                XmlTextReader reader = new XmlTextReader(stringReader);

                block blockConfig = (block)serializer.Deserialize(reader);

                // Without a marker, the newest version is keyed by the plain block name. Version
                // is always the newest folder name, even when the key carries the version.
                return new BlockConfig()
                {
                    Type = string.IsNullOrEmpty(prevBlockName) ? blockName : prevBlockName,
                    Version = lastVersion,
                    XML = blockConfig
                };
            }

            return null;
        }

        /// <summary>
        /// Replaces every dot with '#' and ensures at least one '#' is present. "Task.WorkOrder"
        /// becomes "Task#WorkOrder", and "Task" becomes "Task#".
        /// </summary>
        public static string BOPreparation(string source)
        {
            string result = source.Replace(".", "#");
            if (!result.Contains("#"))
            {
                result += "#";
            }

            return result;
        }

        public static int getErrorCode(string scenarioXML)
        {
            int result = 0; //Error

            return result;
        }

        /// <summary>
        /// Builds the message from details with a fixed prefix; scenarioXML is not read.
        /// </summary>
        public static string getErrorMessage(string scenarioXML, string details)
        {
            string message = "Type mismatch: " + details;

            return message;
        }

        public static string getMissedMessage(string scenarioXML, string details)
        {
            string message = "Param missed: " + details;

            return message;
        }

        public static string getResultMessage(string details)
        {
            string result = "Result: " + details;

            return result;
        }

        /// <summary>
        /// Linear search returning the first block whose id matches, or null. It expects
        /// scenario.blocks.block to be non-null, which ValidateScenario checks before any
        /// validation runs.
        /// </summary>
        public static XMLBlock getBlockById(scenario scenario, string id)
        {
            for (int i = 0; i < scenario.blocks.block.Length; i++)
            {
                if (scenario.blocks.block[i].id.Equals(id))
                {
                    return scenario.blocks.block[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Finds forks whose branches merge without a join block. For every exit linking to more
        /// than one block, it collects all blocks reachable from each distinct target and reports
        /// any block reachable from two different targets. Example: an exit links to B and C, and
        /// both lead to D with no join in between, so D is reported with "Join block required".
        /// </summary>
        public static List<ValidationResult> checkJoin(scenario scenario)
        {
            List<ValidationResult> scenarioErrors = new List<ValidationResult>();

            for (int i = 0; i < scenario.blocks.block.Length; i++)
            {
                if (scenario.blocks.block[i].exits != null && scenario.blocks.block[i].exits.exit != null)
                {
                    for (int j = 0; j < scenario.blocks.block[i].exits.exit.Length; j++)
                    {
                        if (scenario.blocks.block[i].exits.exit[j].links != null && scenario.blocks.block[i].exits.exit[j].links.link != null && scenario.blocks.block[i].exits.exit[j].links.link.Length > 1)
                        {
                            Hashtable linkedBlocks = new Hashtable();

                            for (int k = 0; k < scenario.blocks.block[i].exits.exit[j].links.link.Length; k++)
                            {
                                string blockId = scenario.blocks.block[i].exits.exit[j].links.link[k].blockId;
                                // A target linked twice from the same exit is explored only once,
                                // because it already has a key.
                                if (!linkedBlocks.ContainsKey(blockId))
                                {
                                    linkedBlocks.Add(blockId, new List<string>());
                                    // Each branch list starts with the branch's own id, so a
                                    // branch that leads into another branch's start also counts as
                                    // a merge.
                                    checkJoinBlock(blockId, (List<string>)linkedBlocks[blockId], scenario);
                                }
                            }

                            List<string> errorBlocks = new List<string>();
                            List<string> errorProcessedBlocks = new List<string>();

                            foreach (string key in linkedBlocks.Keys)
                            {
                                foreach (string blockId in (List<string>)linkedBlocks[key])
                                {
                                    foreach (string keyNext in linkedBlocks.Keys)
                                    {
                                        // errorProcessedBlocks lets each branch report at most one
                                        // overlap per fork, and errorBlocks stops the same merged
                                        // block from being reported twice for the same fork.
                                        if (!key.Equals(keyNext) && ((List<string>)linkedBlocks[keyNext]).Contains(blockId) && !errorProcessedBlocks.Contains(key))
                                        {
                                            errorProcessedBlocks.Add(key);
                                            if (!errorBlocks.Contains(blockId))
                                            {
                                                errorBlocks.Add(blockId);
                                                List<string> blocksWithIssues = new List<string>();
                                                blocksWithIssues.Add(blockId);
                                                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Join block required", blocks = blocksWithIssues });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return scenarioErrors;
        }

        /// <summary>
        /// Depth-first collection of block ids reachable from blockId into linkedBlocks. It stops
        /// at unknown ids, at ids already collected (so cycles end), and at join blocks, which are
        /// not added themselves. This lets paths that pass through a join block stay apart.
        /// </summary>
        private static void checkJoinBlock(string blockId, List<string> linkedBlocks, scenario scenario)
        {
            XMLBlock currentBlock = getBlockById(scenario, blockId);

            if (currentBlock != null && !linkedBlocks.Contains(blockId) && !currentBlock.type.Equals("join"))
            {
                linkedBlocks.Add(blockId);

                if (currentBlock.exits != null && currentBlock.exits.exit != null)
                {
                    for (int i = 0; i < currentBlock.exits.exit.Length; i++)
                    {
                        if (currentBlock.exits.exit[i].links != null && currentBlock.exits.exit[i].links.link != null)
                        {
                            for (int j = 0; j < currentBlock.exits.exit[i].links.link.Length; j++)
                            {
                                checkJoinBlock(currentBlock.exits.exit[i].links.link[j].blockId, linkedBlocks, scenario);
                            }
                        }
                    }
                }
            }
        }

        public static List<ValidationResult> checkLoops(scenario scenario)
        {
            List<ValidationResult> scenarioErrors = new List<ValidationResult>();

            return scenarioErrors;
        }

        /// <summary>
        /// Gathers every link target in the scenario, then checks incoming links per block. A start
        /// block with an incoming link is an error. Any other block, stop blocks included, with no
        /// incoming link gets warning code 11 "Disconnected segment found".
        /// </summary>
        public static List<ValidationResult> checkedLinkage(scenario scenario)
        {
            //collect all links

            List<ValidationResult> scenarioErrors = new List<ValidationResult>();
            List<string> links = new List<string>();

            for (int i = 0; i < scenario.blocks.block.Length; i++)
            {
                if (scenario.blocks.block[i].exits != null && scenario.blocks.block[i].exits.exit != null)
                {
                    for (int j = 0; j < scenario.blocks.block[i].exits.exit.Length; j++)
                    {
                        if (scenario.blocks.block[i].exits.exit[j].links != null && scenario.blocks.block[i].exits.exit[j].links.link != null)
                        {
                            for (int k = 0; k < scenario.blocks.block[i].exits.exit[j].links.link.Length; k++)
                            {
                                links.Add(scenario.blocks.block[i].exits.exit[j].links.link[k].blockId);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < scenario.blocks.block.Length; i++)
            {
                if (scenario.blocks.block[i].type.Equals("start"))
                {
                    if (links.Contains(scenario.blocks.block[i].id))
                    {
                        scenarioErrors.Add(new ValidationResult() { errorCode = 0, blockID = scenario.blocks.block[i].id, errorType = "Error", Message = "Incoming Start block link found." });
                    }
                }
                else
                {

                    if (!links.Contains(scenario.blocks.block[i].id))
                    {

                        List<string> blocks = new List<string>();

                        blocks.Add(scenario.blocks.block[i].id);

                        scenarioErrors.Add(new ValidationResult() { errorCode = 11, blocks = blocks, errorType = "Warning", Message = "Disconnected segment found." });
                    }
                }
            }
            return scenarioErrors;
        }

		/// <summary>
		/// True only for an invokeworkflow block whose "workflow_prop" property has
		/// "waitforcompletion" set to "yes" in its first group. The first waitforcompletion
		/// parameter found decides the result, and that property is expected to have at least one
		/// group.
		/// </summary>
		private static bool WaitForWorkflow(XMLBlock block)
		{
			if (block.type.Equals("invokeworkflow"))
	        {
				if (block.blockProperties.property == null)
				{
					return false;
				}
				foreach (XMLblockProperty XMLblockProperty in block.blockProperties.property)
				{
					if ((XMLblockProperty != null) && (XMLblockProperty.name.Equals("workflow_prop")))
					{
						foreach (XMLGroupParams XMLGroupParams in XMLblockProperty.groups.group[0].param)
						{
							if (XMLGroupParams.name.Equals("waitforcompletion"))
							{
								return ((!string.IsNullOrEmpty(XMLGroupParams.value)) && (XMLGroupParams.value.Equals("yes")));
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// For each exit with links, every link to a block id missing from the scenario gives error
		/// 12. Each exit with no links gives error 13 "not handled", tagged with the exit id.
		/// </summary>
		public static List<ValidationResult> ValidateBlockExits(XMLBlock block, scenario scenario)
        {
            List<ValidationResult> scenarioErrors = new List<ValidationResult>();
            if (block.exits != null && block.exits.exit != null)
            {
                for (int i = 0; i < block.exits.exit.Length; i++)
                {
                    if (block.exits.exit[i].links != null && block.exits.exit[i].links.link != null && block.exits.exit[i].links.link.Length > 0)
                    {
                        for (int j = 0; j < block.exits.exit[i].links.link.Length; j++)
                        {
                            if (getBlockById(scenario, block.exits.exit[i].links.link[j].blockId) == null)
                            {
                                scenarioErrors.Add(new ValidationResult() { errorCode = 12, blockID = block.id, errorType = "Error", Message = "Link to nonexistent block found." });
                            }
                        }
                    }
                    else
                    {
						// An unlinked exit is excused only when all three hold: the block is
						// invokeworkflow, the exit is titled "started", and the block waits for
						// the called workflow to finish.
						if (!block.type.Equals("invokeworkflow") ||
							!block.exits.exit[i].title.Equals("started") || !WaitForWorkflow(block))
						{
							scenarioErrors.Add(new ValidationResult() { errorCode = 13, blockID = block.id, errorType = "Error", Message = "Block exit '" + block.exits.exit[i].title + "' not handled.", exit = block.exits.exit[i].id });
						}
                    }
                }
            }

            return scenarioErrors;
        }

        /// <summary>
        /// Returns 0 for any type other than advancedtask. For advancedtask it returns 1 to 4 from
        /// two settings: 1 means neither WorkOrder task item nor catalog, 2 means catalog only, 3
        /// means WorkOrder only, and 4 means both. An advancedtask with no properties gives 1. One
        /// with no TaskCatalog parameter falls through to 0.
        /// </summary>
        public static int ValidateAdvancedTaskBlock(XMLBlock block)
        {
            if (block.type.Equals("advancedtask"))
            {
                string taskItem = String.Empty;
                string taskCatalog = String.Empty;

                if (block.blockProperties.property == null)
                {
                    return 1;
                }

                // Property order matters: taskitemblock must come before taskcatalogblock, because
                // the result is decided as soon as TaskCatalog is read. If the order is reversed,
                // taskItem is still empty and the result is 1 or 2.
                foreach (XMLblockProperty prop in block.blockProperties.property)
                {
                    if (prop != null && prop.name.Equals("taskitemblock"))
                    {
                        foreach (XMLGroupParams param in prop.groups.group[0].param)
                        {
                            if (param.name.Equals("taskitem"))
                            {
                                taskItem = param.value;
                                break;
                            }
                        }
                    }
                    else if (prop != null && prop.name.Equals("taskcatalogblock"))
                    {
                        foreach (XMLGroupParams param in prop.groups.group[0].param)
                        {
                            if (param.name.Equals("TaskCatalog"))
                            {
                                taskCatalog = param.value;
                                if (!taskItem.Equals("Task.WorkOrder") && !taskCatalog.Equals("yes"))
                                {
                                    return 1;
                                }
                                else if (!taskItem.Equals("Task.WorkOrder") && taskCatalog.Equals("yes"))
                                {
                                    return 2;
                                }
                                else if (taskItem.Equals("Task.WorkOrder") && !taskCatalog.Equals("yes"))
                                {
                                    return 3;
                                }
                                else if (taskItem.Equals("Task.WorkOrder") && taskCatalog.Equals("yes"))
                                {
                                    return 4;
                                }
                                else
                                {
                                    return 1;
                                }
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Compares one block's properties and parameters with its configured definition from
        /// blockConfig. It reports duplicates, missing entries, empty required values and values
        /// outside the allowed list, then checks any quick action reference through
        /// ValidateQuickAction. Every result ends up stamped with this block's id.
        /// </summary>
        public static List<ValidationResult> ValidateBlock(XMLBlock block, string BOType, DataLayer.IConnection conn)
        {
            // These types may have no properties without the "Block is not configured" error.
            List<string> blocksWithoutProperties = new List<string>() { "start", "stop", "join" };

            // Maps a block type to the quick action kind passed to ValidateQuickAction; plain
            // "quickaction" blocks pass the "_QA_" value.
            Hashtable quickActionBlocks = new Hashtable();
            quickActionBlocks.Add("notification", "SendEmail");
            quickActionBlocks.Add("create", "InsertChildObject");
            quickActionBlocks.Add("createnew", "TemplateItem");
            quickActionBlocks.Add("update", "UpdateObject");
            quickActionBlocks.Add("wscall", "WebService");
            quickActionBlocks.Add("exception", "SendEmail");
            quickActionBlocks.Add("advancedtask", "InsertChildObject");
            quickActionBlocks.Add("quickaction", "_QA_"); //special case

            int taskValidationResult = ValidateAdvancedTaskBlock(block);
            // Parameters that carry metadata get their required check only while this flag is
            // true. For advancedtask it is reset at each "serviceblock" definition property in the
            // loop below.
            bool tryMetadataValidation = taskValidationResult > 0 || block.type.Equals("archiveforsearch");
            int serviceProperties = 0;

            List<ValidationResult> scenarioErrors = new List<ValidationResult>();

            if (blockConfig.ContainsKey(block.type))
            {
                block configuredBlock = ((BlockConfig)blockConfig[block.type]).XML;

                if (block.blockProperties != null && block.blockProperties.property != null)
                {
                    foreach (ConfigProperty confProp in configuredBlock.blockproperties.property)
                    {
                        // serviceblock definitions are counted in order, and only the one whose
                        // position equals the task result turns metadata checks on. With result 2,
                        // the first serviceblock sets false, the second sets true, and a third
                        // would set false again. Later non-service properties keep the last value.
                        if (taskValidationResult > 0 && confProp != null && confProp.name.Equals("serviceblock"))
                        {
                            serviceProperties++;

                            if (serviceProperties != taskValidationResult)
                            {
                                tryMetadataValidation = false;
                            }
                            else
                            {
                                tryMetadataValidation = true;
                            }
                        }

                        // The flag is inverted: true means this definition property has not been
                        // matched yet. The first match clears it, and any later match with the
                        // same name is a duplicate.
                        bool blockPropertyFound = true;

                        foreach (XMLblockProperty blockProp in block.blockProperties.property)
                        {
                            if (confProp != null && confProp.name.Equals(blockProp.name))
                            {
                                if (!blockPropertyFound)
                                {
                                    scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Duplicate property '" + confProp.name + "'", property = confProp.name });
                                }
                                else
                                {
                                    blockPropertyFound = false;

                                    //if block properties groups not found or groups length does not match
                                    if (confProp.multiple == null || !confProp.multiple.Equals("yes"))
                                    {
                                        // A non-repeating property must have exactly as many
                                        // groups as its definition. The two listed block types are
                                        // excused from the error. continue moves on to the next
                                        // block property, so the parameters of this one are not
                                        // checked.
                                        if (blockProp.groups == null || blockProp.groups.group == null || confProp.group == null || confProp.group.Length != blockProp.groups.group.Length)
                                        {
                                            if (!block.type.Equals("vote0007") && !block.type.Equals("QuameniaAutomation"))
                                            {
                                                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Block property '" + confProp.name + "' contains wrong groups definition", property = confProp.name });
                                            }
                                            continue;
                                        }
                                    }

                                    int propertyGroupNo = confProp.group == null ? 0 : confProp.group.Length;
                                    // For a repeating property (multiple="yes"), every group the
                                    // block has is checked against the definition's first group. A
                                    // definition with one group and a block with three groups
                                    // gives three passes against group 0. With no definition
                                    // groups, there are no passes.
                                    if (confProp.multiple != null && confProp.multiple.Equals("yes") && propertyGroupNo > 0)
                                    {
                                        propertyGroupNo = blockProp.groups.group.Length;
                                    }
                                    for (int k = 0; k < propertyGroupNo; k++)
                                    {
                                        XMLPropertyGroup blockPropGroups = blockProp.groups.group[k];
                                        ConfigGroup confPropGroups = confProp.group[0];
                                        if (confProp.multiple == null || !confProp.multiple.Equals("yes"))
                                        {
                                            confPropGroups = confProp.group[k];
                                        }

                                        if (confPropGroups.param != null)
                                        {
                                            foreach (ConfigParam confParam in confPropGroups.param)
                                            {
                                                // Same inverted flag as for properties. A second
                                                // match gives error 16, and no match at all gives
                                                // error 19 after the loop.
                                                bool blockParamFound = true;
                                                foreach (XMLGroupParams param in blockPropGroups.param)
                                                {
                                                    if (confParam != null && confParam.name.Equals(param.name))
                                                    {
                                                        if (!blockParamFound)
                                                        {
                                                            scenarioErrors.Add(new ValidationResult() { errorCode = 16, errorType = "Error", Message = "Block property '" + confProp.name + "' contains duplicate parameter '" + confParam.name + "'", property = confProp.name, param = confParam.name });
                                                        }
                                                        else
                                                        {
                                                            blockParamFound = false;

                                                            //check for empty required field
                                                            if (confParam.metadata == null && confParam.value != null)
                                                            {
                                                                List<string> blockValues = new List<string>();
                                                                if (confParam.value != null)
                                                                {
                                                                    blockValues.AddRange(confParam.value);
                                                                }
                                                                //required filed shoud not be empty
                                                                if (param.value == null || param.value.Trim().Equals(""))
                                                                {
                                                                    if (confParam.required != null)
                                                                    {
                                                                        scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Parameter '" + confParam.name + "' in block property '" + confProp.name + "' is required", property = confProp.name, param = confParam.name });
                                                                    }
                                                                }
                                                                else
                                                                    //check for valid value
                                                                    if (!blockValues.Contains(param.value) && !confParam.input.Equals("radio"))
                                                                    {
                                                                        scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Parameter '" + confParam.name + "' in block property '" + confProp.name + "' has wrong value '" + param.value + "'", property = confProp.name, param = confParam.name });
                                                                    }
                                                            }
                                                            else
                                                            {
                                                                //check for empty required field
                                                                if (confParam.metadata != null && tryMetadataValidation)
                                                                {
                                                                    if (param.value == null || param.value.Trim().Equals(""))
                                                                    {
                                                                        if (confParam.required != null)
                                                                        {
                                                                            scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Parameter '" + confParam.name + "' in block property '" + confProp.name + "' is required", property = confProp.name, param = confParam.name });
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // Any matched parameter whose value uses the
                                                            // deprecated CurrentUserName() function gets an
                                                            // error, whatever else was checked.
                                                            if (param.value != null && param.value.Contains("$(CurrentUserName())"))
                                                            {
                                                                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Function 'CurrentUserName' has been deprecated. Use instead CurrentLoginId().", property = confProp.name, param = confParam.name });
                                                            }
                                                        }
                                                    }
                                                }
                                                if (blockParamFound)
                                                {
                                                    scenarioErrors.Add(new ValidationResult() { errorCode = 19, errorType = "Error", Message = "Block property '" + confProp.name + "' does not contain parameter '" + confParam.name + "'", property = confProp.name, param = confParam.name });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A definition property that the block lacks is an error. spacer-nonIE and
                        // five optional properties of the "vote" block type are excused.
                        if (blockPropertyFound)
                        {
                            /**
                             * 
                             * updatetemplate->spacer-nonIE missing is okay
                             * 
                             **/

                            if (!confProp.name.Equals("spacer-nonIE"))
                            {
                                if (block.type.Equals("vote") && (confProp.name.Equals("isgroupfromprofile") || confProp.name.Equals("groupfromprofileblock") || confProp.name.Equals("noapproverrules") || confProp.name.Equals("hop") || confProp.name.Equals("hopFieldBlock")))
                                {
                                    continue;
                                }
                                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Block property '" + confProp.name + "' not found", property = confProp.name });

                            }
                        }
                    }
                }
                else
                {
                    // The block has no properties at all. Only start, stop and join may be like
                    // this.
                    if (!blocksWithoutProperties.Contains(block.type))
                    {
                        scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Block is not configured." });
                    }
                }

                if (quickActionBlocks.ContainsKey(block.type))
                {
                    if (block.blockProperties != null && block.blockProperties.property != null)
                    {
                        for (int i = 0; i < block.blockProperties.property.Length; i++)
                        {
                            // Only a QuickAction property whose first parameter in its first group
                            // is QAID is checked. That QAID value, the BO type and the mapped kind
                            // go to ValidateQuickAction.
                            if (block.blockProperties.property[i].name.Equals("QuickAction") && block.blockProperties.property[i].groups.group[0].param[0].name.Equals("QAID"))
                            {
                                scenarioErrors.AddRange(ValidateQuickAction(block.blockProperties.property[i].groups.group[0].param[0].value, BOType, (string)quickActionBlocks[block.type], conn));
                            }
                        }
                    }
                }
            }
            else
            {
                // The block type has no key in blockConfig, for example when its folder has no
                // version or definition for this BO type.
                scenarioErrors.Add(new ValidationResult() { errorCode = 22, errorType = "Error", Message = "Cannot find configuration for '" + block.type + "' block" });
            }

            // All results, including those from ValidateQuickAction, get this block's id,
            // replacing any id they already had.
            foreach (ValidationResult result in scenarioErrors)
            {
                result.blockID = block.id;
            }

            return scenarioErrors;
        }

        /// <summary>
        /// Counts start blocks. Zero gives "Start block not found", and two or more gives one "More
        /// than one Start block found" error.
        /// </summary>
        public static List<ValidationResult> ValidateStartBlock(scenario scenario)
        {
            List<ValidationResult> scenarioErrors = new List<ValidationResult>();

            int startBlocks = 0;

            for (int i = 0; i < scenario.blocks.block.Length; i++)
            {
                if (scenario.blocks.block[i].type.Equals("start"))
                {
                    startBlocks++;
                }
            }

            if (startBlocks < 1)
            {
                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Start block not found." });
            }

            if (startBlocks > 1)
            {
                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "More than one Start block found." });
            }

            return scenarioErrors;
        }

        /// <summary>
        /// Entry point: parses the scenario, reloads block definitions from disk for the scenario's
        /// BO type, and collects every scenario-wide and per-block result into one list. Malformed
        /// XML makes Deserialize throw, and this method does not catch it.
        /// </summary>
        public static List<ValidationResult> ValidateScenario(string scenarioXML, DataLayer.IConnection conn)
        {
            List<ValidationResult> scenarioErrors = new List<ValidationResult>();

            // the designer's scenario carries its namespace, which the scenario class is read without
            scenarioXML = scenarioXML.Replace("xmlns", "_");
            StringReader stringReader = new StringReader(scenarioXML);
            XmlSerializer serializer = new XmlSerializer(typeof(scenario));
            XmlTextReader reader = new XmlTextReader(stringReader);
            // With no resolver, external resources referenced by the XML are not fetched while it
            // is parsed.
            reader.XmlResolver = null;

            scenario connfiguredScenario = (scenario)serializer.Deserialize(reader);

            // Every later check indexes scenario.blocks.block, so validation runs only when there
            // is at least one block.
            if (connfiguredScenario.blocks != null && connfiguredScenario.blocks.block != null && connfiguredScenario.blocks.block.Length > 0)
            {
                lock (blockConfigLock)
                {
                    // Block definitions are read from disk again on every validation, using
                    // context.value as the BO type that selects BO-specific files. The new table
                    // must be in place before ValidateBlock runs below.
                    blockConfig = WorkflowValidation.GetBlocks(connfiguredScenario.context.value);

                    scenarioErrors.AddRange(WorkflowValidation.ValidateStartBlock(connfiguredScenario));
                    scenarioErrors.AddRange(WorkflowValidation.checkedLinkage(connfiguredScenario));
                    scenarioErrors.AddRange(WorkflowValidation.checkJoin(connfiguredScenario));
                    scenarioErrors.AddRange(WorkflowValidation.checkLoops(connfiguredScenario));

                    // Per-block checks run in scenario order: property checks first, then exit
                    // checks, so each block's results stay grouped.
                    for (int i = 0; i < connfiguredScenario.blocks.block.Length; i++)
                    {
                        scenarioErrors.AddRange(WorkflowValidation.ValidateBlock(connfiguredScenario.blocks.block[i], connfiguredScenario.context.value, conn));
                        scenarioErrors.AddRange(WorkflowValidation.ValidateBlockExits(connfiguredScenario.blocks.block[i], connfiguredScenario));
                    }
                }
            }
            else
            {
                scenarioErrors.Add(new ValidationResult() { errorCode = 0, errorType = "Error", Message = "Scenario is empty" });
            }

            return scenarioErrors;
        }
    }
}
