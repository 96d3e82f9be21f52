/*
 * Defines the node shape for a tree view and builds leaf nodes from a query, one per returned
 * record, with display text joining name, operating system, owner and location.
 */
using DataLayer;
using System.Collections.Generic;

namespace SaaS.WebUI.src
{

    /// <summary>
    /// A class representing the tree nodes displaying the tree hierarchy
    /// </summary>
    public class ObjectTreeData
    {
        public string RecId;
        public string text;
        public string objectType;
        public List<ObjectTreeData> children;
        public bool leaf = true;
        public string linkedOURecId;
        public string CIType;
    }

    /// <summary>
    /// A tree controller for the tree hierarchy.
    /// </summary>
    public partial class TreeController
    {
        private static List<ObjectTreeData> ProcessQueryResult(DataLayer.ISessionContext context, DataLayer.ObjectTable locationTbl, DataLayer.ObjectTable tbl,
            DataLayer.ObjectQuery query, string ouRecId)
        {
            List<ObjectTreeData> result = new List<ObjectTreeData>();

            // The new connection is attached to the query and disposed when the loop ends, so all
            // records are read while it is open.
            using (query.Connection = new DataLayer.Connection(context))
            {
                foreach (DataLayer.Record rec in query)
                {
                    ObjectTreeData child = new ObjectTreeData();
                    child.RecId = rec.of[tbl, tbl.Table.PrimaryKeyFieldRef].GetValue().ToString();
                    child.text = rec.of[tbl, "Name"].IsNull() ? "NA" : rec.of[tbl, "Name"].GetValue().ToString();
                    // Each missing value shows as "NA"; Name "Srv1", no OS, Owner "ops" and
                    // Location "Lab" give "Srv1     - OS:  NA     - Owner: ops     - Location:
                    // Lab".
                    child.text = child.text + "     - OS:  " + (rec.of[tbl, "OperatingSystem"].IsNull() ? "NA" : rec.of[tbl, "OperatingSystem"].GetValue().ToString());
                    child.text = child.text + "     - Owner: " + (rec.of[tbl, "Owner"].IsNull() ? "NA" : rec.of[tbl, "Owner"].GetValue().ToString());
                    // Location is read through locationTbl, every other field through tbl.
                    child.text = child.text + "     - Location: " + (rec.of[locationTbl, "CILocation"].IsNull() ? "NA" : rec.of[locationTbl, "CILocation"].GetValue().ToString());
                    child.objectType = "CI#";
                    child.CIType = rec.of[tbl, "CIType"].IsNull() ? "NA" : rec.of[tbl, "CIType"].GetValue().ToString();
                    child.leaf = true;
                    // Every node is a CI leaf tied to the ouRecId passed in, and its children list
                    // stays null.
                    child.linkedOURecId = ouRecId;
                    result.Add(child);
                }
            }
            return result;
        }
    }
}
