/*
 * Serves a configuration-item map editor through script-enabled web methods. GetCIMap walks
 * relationships down and then up from a root CI and returns one XML document of blocks and
 * relations. GetCITree returns the same neighbourhood as nested tree nodes, and SaveCIMap applies
 * add and remove actions posted back as XML. During one GetCIMap call, buildMapLevel and
 * buildBlockXML share a CIMapXml accumulator and a list of visited CI ids, so the order of the
 * down and up passes decides which pass emits each block. ServiceMapService and
 * ServiceMapController do the actual lookups and writes.
 */
namespace SaaS.WebUI.CIMap
{
    using Microsoft.AspNetCore.Http;
    using SaaS.WebUI.Services;
    using SaaS.WebUI.ServiceAPI;
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Web.Services;
    using System.Xml;
    using DataLayer;
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class CIEditor : AppWebService
    {
        public  CIEditor() : base()
        {
        }

        public CIEditor(HttpContext httpContext) : base(httpContext)
        {
        }

        /// <summary>
        /// Appends one level of neighbours of CIId to CIMapXml, then recurses into each newly seen
        /// neighbour until curLevel reaches maxLevel. CIList is the shared visited list, with the
        /// root at index 0. A relation is written for every link found, but a block and a deeper
        /// call happen only the first time a CI is seen. Example: GetCIMap passes curLevel 1, so
        /// LimitLevels 3 fetches neighbours at depths 1 and 2, while LimitLevels 1 adds nothing
        /// beyond the root.
        /// </summary>
        public void buildMapLevel(string CIId, string Direction, List<string> CIList, List<CIRelation> CIRelationsList, int curLevel, int maxLevel, CIMapXml CIMapXml)
        {
            if (curLevel < maxLevel)
            {
                
                List<ObjectIDLinkIDName> nextLevelList;
                // The value up follows parent links; any other value, including down, follows
                // related links.
                if (Direction.Equals("up"))
                {
                    nextLevelList = ServiceMapService.GetParentItemsSimple(CIId, this.SessionContext);
                }
                else
                {
                    nextLevelList = ServiceMapService.GetRelatedItemsSimple(CIId, this.SessionContext);
                }
                foreach (ObjectIDLinkIDName item in nextLevelList)
                {
                    string id1 = CIId;
                    string id2 = item.ObjectID; // the other CI id
                    // Links back to the root are skipped at every depth, so no relation to the
                    // root is written from deeper levels and the root never reappears as a
                    // neighbour.
                    if (CIList.Count != 0 && CIList[0] == id2) // do not show the parent CI in the ci tree
                    {
                        continue;
                    }
                    // Relations keep a parent-to-child orientation: in the up pass the neighbour
                    // is the parent, in the down pass the current CI is.
                    if (Direction.Equals("up"))
                    {
                        CIMapXml.relations += "<relation><id>" + SecurityElement.Escape(item.LinkID) + "</id><type>" + SecurityElement.Escape(item.LinkName) + "</type><parentBlockId>" + SecurityElement.Escape(id2) + "</parentBlockId><childBlockId>" + SecurityElement.Escape(id1) + "</childBlockId><properties></properties></relation>";

                    }
                    else
                    {
                        CIMapXml.relations += "<relation><id>" + SecurityElement.Escape(item.LinkID) + "</id><type>" + SecurityElement.Escape(item.LinkName) + "</type><parentBlockId>" + SecurityElement.Escape(id1) + "</parentBlockId><childBlockId>" + SecurityElement.Escape(id2) + "</childBlockId><properties></properties></relation>";

                    }
                    //make sure the relationship w/ the other CI gets loaded if needed only once
                    if (!CIList.Contains(item.ObjectID))
                    {
                        //create nodes for the other CIs recursively and mark hasChildren
                        if (item.AdditionalFields.Count == 5)
                        {
                            // With five additional fields, index 3 is the subtype and index 4 the
                            // display name. A null subtype is replaced by an empty string so
                            // ToString does not throw.
                            if (item.AdditionalFields[3] == null)
                            {
                                item.AdditionalFields[3] = "";
                            }
                            CIMapXml.nodes += buildBlockXML(item.ObjectID, item.AdditionalFields[0].ToString(), item.AdditionalFields[3].ToString(), item.AdditionalFields[1].ToString(), item.IncidentCount, item.ChangeCount, item.ProblemCount, item.AdditionalFields[4].ToString());
                        }
                        else
                        {
                            // With any other field count, index 3 is used as the display name and
                            // the subtype is left empty; indices 0 and 1 supply type and title in
                            // both branches.
                            CIMapXml.nodes += buildBlockXML(item.ObjectID, item.AdditionalFields[0].ToString(), "", item.AdditionalFields[1].ToString(), item.IncidentCount, item.ChangeCount, item.ProblemCount, item.AdditionalFields[3].ToString());
                        }
                        // The id is recorded before recursing, so a cycle back to this CI stops at
                        // the Contains check instead of recursing again.
                        CIList.Add(item.ObjectID);
                        buildMapLevel(item.ObjectID, Direction, CIList, CIRelationsList, curLevel + 1, maxLevel, CIMapXml);

                    }
                }
            }
        }

        /// <summary>
        /// Builds one block element by concatenation, escaping each text value with
        /// SecurityElement.Escape; the three counts are integers and are written unescaped. Every
        /// block gets the fixed layout position 1,1, so all blocks start at the same coordinates.
        /// </summary>
        private string buildBlockXML(string id, string type, string subtype, string title, int incidentCount, int changeCount, int problemCount, string displayName)
        {
            return "<block>"
              + "<id>" + SecurityElement.Escape(id) + "</id>"
              + "<type>" + SecurityElement.Escape(type) + "</type>"
              + "<displayName>" + SecurityElement.Escape(displayName) + "</displayName>"
              + "<subtype>" + SecurityElement.Escape(subtype) + "</subtype>"
              + "<title>" + SecurityElement.Escape(title) + "</title>"
              + "<layout><x>1</x><y>1</y></layout>"
              + "<blockProperties><property><name>IncidentCount</name><value>" + incidentCount + "</value></property>"
              + "<property><name>ChangeCount</name><value>" + changeCount + "</value></property>"
              + "<property><name>ProblemCount</name><value>" + problemCount + "</value></property></blockProperties>"
              + "</block>";
        }

        /// <summary>
        /// Return Associated Incidents
        /// </summary>
        [WebMethod()]
        public List<AssociatedObject> GetCIAssociatedIncidents(string recID, int topRecords)
        {
            // SessionAssert runs before any lookup; 500 is the value every web method in this
            // class passes to it.
            this.SessionAssert(500);
            return ServiceMapService.GetCIAssociatedIncidentsImpl(this.SessionContext, recID, topRecords);
        }

        /// <summary>
        /// Return Associated Changes
        /// </summary>
        [WebMethod()]
        public List<AssociatedObject> GetCIAssociatedChanges(string recID, int topRecords)
        {
            this.SessionAssert(500);
            return ServiceMapService.GetCIAssociatedChangesImpl(this.SessionContext, recID, topRecords);
        }

        /// <summary>
        /// Return Associated Problems
        /// </summary>
        [WebMethod()]
        public List<AssociatedObject> GetCIAssociatedProblems(string recID, int topRecords)
        {
            this.SessionAssert(500);
            return ServiceMapService.GetCIAssociatedProblemsImpl(this.SessionContext, recID, topRecords);
        }

        /// <summary>
        /// Return the entire CIMap as XML.
        /// </summary>
        [WebMethod(Description = "Get CIMap")]
        public string GetCIMap(string rootCIId, int LimitLevels)
        {
            // Out-of-range depths are clamped: a LimitLevels of zero, a negative value or anything
            // above 500 becomes 500, so recursion always has an upper bound.
            int maxLevels = 500;

            this.SessionAssert(500);
            if (LimitLevels < 1 || LimitLevels > maxLevels)
            {
                LimitLevels = maxLevels;
            }
            CIMapXml mapXml = new CIMapXml();
            List<string> CIList = new List<string>();
            List<CIRelation> CIRelationsList = new List<CIRelation>();
            CIItem rootCI;
            // The connection is used only to load the root and is disposed before the recursive
            // passes, which pass the session context instead.
            using (Connection conn = new Connection(this.SessionContext))
            {
                rootCI = ServiceMapController.GetCIById(rootCIId, conn, this.SessionContext);
            }
            if (rootCI != null)
            {
                // The root's incident, change and problem counts use relationship metadata from
                // the CI# table; a relationship name missing from Rel2 passes null to
                // GetCiRelatedItemCount.
                ITableMetaData ciMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>("CI#", this.SessionContext);
                mapXml.nodes += buildBlockXML(rootCI.RecId, rootCI.Type, rootCI.Subtype, rootCI.Name,
                    ServiceMapService.GetCiRelatedItemCount(this.SessionContext, "CI#", ciMeta.Rel2.ContainsKey("GroupAssociatesIncident") ? ciMeta.Rel2["GroupAssociatesIncident"] : null, rootCI.RecId),
                    ServiceMapService.GetCiRelatedItemCount(this.SessionContext, "CI#", ciMeta.Rel2.ContainsKey("GroupAssociatedChange") ? ciMeta.Rel2["GroupAssociatedChange"] : null, rootCI.RecId),
                    ServiceMapService.GetCiRelatedItemCount(this.SessionContext, "CI#", ciMeta.Rel2.ContainsKey("GroupAssociatesProblem") ? ciMeta.Rel2["GroupAssociatesProblem"] : null, rootCI.RecId),
                    rootCI.DisplayName);
                // The root must sit at index 0 of CIList, because buildMapLevel compares against
                // that entry to skip links back to the root.
                CIList.Add(rootCI.RecId);
                // The down pass runs first and shares CIList with the up pass. A CI reached going
                // down gets its block from that pass and is not expanded again going up, though
                // its up relations are still written.
                buildMapLevel(rootCIId, "down", CIList, CIRelationsList, 1, LimitLevels, mapXml);
                buildMapLevel(rootCIId, "up", CIList, CIRelationsList, 1, LimitLevels, mapXml);

            }
            // If the root id is not found, the blocks and relations sections are empty but the
            // envelope is still returned. The CIMapXml fields start null, and concatenating null
            // in C# yields an empty string.
            string mapXMLout = @"<?xml version=""1.0"" encoding=""utf-8""?><cimap xmlns=""http://cimap.example/saas/cimap/cimap.xsd""><id></id><title></title>" +
            "<context><category></category><value></value></context><cimapProperties></cimapProperties><blocks>" +
            mapXml.nodes + "</blocks><relations>" + mapXml.relations + "</relations></cimap>";
            return mapXMLout;
        }

        //recursive WebMethod
        /// <summary>
        /// Returns a list of nodes in TreeNode format with expansion lines stemming from the specified root node. Does not build a tree.
        /// Instead of concatenating links, build a new node for every link. This allows us to have the same tree control for both 
        /// Link Explorer and CIMap.
        /// It is recommended you do not place the CIMap builder inside a <UpdatePanel></UpdatePanel>.
        /// </summary>
        [WebMethod(Description = "Get CITree Implementation")]
        public List<TreeNode> GetCITreeImpl(string rootCIId, int LimitLevels, string Direction) {
            // Starts with an empty ancestor set, so cycle detection covers only the path from this
            // root downward.
            return GetCITreeImpl(rootCIId, LimitLevels, Direction, new HashSet<string>());
        }

        /// <summary>
        /// Returns null once the level budget is spent, and that null becomes the children of the
        /// nodes one level deeper. ancestors holds the CIs on the current path: the id is added on
        /// entry and removed on exit. A CI may therefore appear under several branches, but a link
        /// back to an ancestor produces a node with null children. Example: if A links to B and B
        /// links back to A, A's list holds B, and B's list holds an A node with no children.
        /// </summary>
        private List<TreeNode> GetCITreeImpl(string rootCIId, int LimitLevels, string Direction, HashSet<string> ancestors) {
            if (LimitLevels <= 0) {
                return null;
            }

            List<TreeNode> nodeList = new List<TreeNode>();
            ancestors.Add(rootCIId);

            // SessionAssert runs on every recursive call, once per expanded node.
            this.SessionAssert(500);
            List<ObjectIDLinkIDName> nextLevelList;
            if (Direction.Equals("up")) {
                nextLevelList = ServiceMapService.GetParentItemsSimple(rootCIId, this.SessionContext);
            }
            else {
                nextLevelList = ServiceMapService.GetRelatedItemsSimple(rootCIId, this.SessionContext);
            }
            // A node is built for every link, including several links to the same CI, and its
            // counts come straight from the link item. AdditionalFields supplies type at index 0,
            // name at 1, description at 2 and subtype at 3, and nulls become empty strings.
            foreach (ObjectIDLinkIDName item in nextLevelList) {
                nodeList.Add(new TreeNode() {
                    text = item.AdditionalFields[1] != null ? item.AdditionalFields[1].ToString() : "",//display name
                    ci_attributes = new TreeNodeAttributes() {
                        objectType = item.AdditionalFields[0] != null ? item.AdditionalFields[0].ToString() : "",
                        objectId = item.ObjectID,
                        objectName = item.AdditionalFields[1] != null ? item.AdditionalFields[1].ToString() : "",//name
                        objectDescription = item.AdditionalFields[2] != null ? item.AdditionalFields[2].ToString() : "",
                        linkID = item.LinkID,
                        linkName = item.LinkName,
                        changeCount = item.ChangeCount,
                        incidentCount = item.IncidentCount,
                        problemCount = item.ProblemCount,
                        subtype = item.AdditionalFields[3] != null ? item.AdditionalFields[3].ToString() : ""
                    },
                    children = ancestors.Contains(item.ObjectID) ? null : GetCITreeImpl(item.ObjectID, LimitLevels - 1, Direction, ancestors)
                });
            }

            // Removing the id after the loop lets sibling branches visit this CI again.
            ancestors.Remove(rootCIId);
            return nodeList;
        }
        /// <summary>
        /// Returns a list of nodes in TreeNode format with expansion lines stemming from the specified root node. Does not build a tree.
        /// Instead of concatenating links, build a new node for every link. This allows us to have the same tree control for both 
        /// Link Explorer and CIMap.
        /// Limits recursion based on the LimitLevels parameter.
        /// It is recommended you do not place the CIMap builder inside a <UpdatePanel></UpdatePanel>.
        /// </summary>
        [WebMethod(Description = "Get CITree")]
        public List<TreeNode> GetCITree(string rootCIId, int LimitLevels, string Direction) {
            // A LimitLevels of zero or below means the 500-level default; any positive value is
            // used as given.
            int maxLevels = 500;
            if (LimitLevels > 0) {
                maxLevels = LimitLevels;
            }
            //get rootCI   
            CIItem rootCI;
            using (Connection conn = new Connection(this.SessionContext))
            {
                rootCI = ServiceMapController.GetCIById(rootCIId, conn, this.SessionContext);
            }
            // A missing root yields null rather than an empty list.
            if (rootCI != null)
            {
                return GetCITreeImpl(rootCIId, maxLevels, Direction);
            }

            return null;
        }

        /// <summary>
        /// Saves CIMap changes and returns a summary of the applied actions.
        /// </summary>
        [WebMethod(Description = "Save CIMap")]
        public string SaveCIMap(string xmlActionList) {
            this.SessionAssert(500);
            string result = "";
            XmlDocument xdoc = new XmlDocument();
            // Setting XmlResolver to null before loading stops external DTDs and entities in the
            // posted XML from being resolved.
            xdoc.XmlResolver = null;
            xdoc.LoadXml(xmlActionList);
            // GetElementsByTagName finds action elements at any depth. Each must contain
            // actionType and a relation with parentBlockId, childBlockId and type, because
            // SelectSingleNode returns null for a missing element and reading InnerText then
            // throws.
            XmlNodeList actionList = xdoc.GetElementsByTagName("action"); //action
            for (int i = 0; i < actionList.Count; i++) {
                string actionType = actionList[i].SelectSingleNode("./actionType").InnerText;
                string parentId = actionList[i].SelectSingleNode("./relation/parentBlockId").InnerText;
                string childId = actionList[i].SelectSingleNode("./relation/childBlockId").InnerText;
                string type = actionList[i].SelectSingleNode("./relation/type").InnerText;
                // Only add and remove change data; other action types are read and ignored. Both
                // service calls take the child id before the parent id. Summaries are joined with
                // no separator, e.g. an add with parent P and child C appends addP:CrelTypeId.
                switch (actionType) {
                    case ("remove"):
                        result += "remove" + parentId + ":" + childId + "relTypeId";
                        ServiceMapService.UnlinkNamedRelationshipSimple(this.SessionContext, childId, parentId, type);
                        break;
                    case ("add"):
                        result += "add" + parentId + ":" + childId + "relTypeId";
                        ServiceMapService.SaveNamedRelationshipSimple(this.SessionContext, childId, parentId, type);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Return a list of CIs
        /// </summary>
        [WebMethod(Description = "Return CI list")]
        public List<CIItem> GetCIs()
        {
            this.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                // Returning inside the using block disposes the connection after the list is
                // built.
                return ServiceMapController.GetCIs(conn);
            }
        }

        /// <summary>
        /// Return CI Map language resource file
        /// </summary>
        [WebMethod(Description = "Get CIMap Language")]
        public CIMapLanguage GetCIMapTranslation(string locale)
        {
            this.SessionAssert(500);
            return ServiceMapController.GetCIMapLanguage(this.SessionContext);
        }
    }
}
