/*
 * Plain data classes with public fields and no behaviour: object-to-link records with change,
 * problem and incident counts, associated objects, and a recursive tree node that carries the same
 * counts.
 */
using System.Web;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

using ServiceManager.DataLayer.Data;
using ServiceManager.Platform.ServiceCatalog;
using ServiceManager.Platform.TreeGeneration;
using ServiceManager.Platform.ObjectMapping;
using ServiceManager.ServiceCatalog.SharedModels;
using Newtonsoft.Json;
using ServiceManager.Platform.ISM;

namespace SaaS.WebUI.ServiceAPI
{
   /// <summary>
   /// Pairs one object with one link and its change, problem and incident totals, which stay zero
   /// unless set.
   /// </summary>
   public class ObjectIDLinkIDName
   {
      public string ObjectID;
      public string LinkID;
      public string LinkName;
      /// <summary>
      /// Untyped list that is null until assigned.
      /// </summary>
      public List<object> AdditionalFields;
      public int ChangeCount;
      public int ProblemCount;
      public int IncidentCount;
   }

    public class AssociatedObject
    {
      public string ObjectId;
      public string ObjectType;
               public List<object> AdditionalFields;
   }

    public class TreeNodeAttributes
    {
        public int changeCount;
        public int problemCount;
        public int incidentCount;

        public string linkID;
        public string linkName;
        public string objectDescription;
        public string objectType;
        public string objectId;
        public string objectName;
        public string subtype;
    }

    /// <summary>
    /// Recursive: each node can hold nested nodes in children.
    /// </summary>
    public class TreeNode
    {
        public string text;
        public bool leaf;
        /// <summary>
        /// Null by default, so code walking the tree must check it before iterating.
        /// </summary>
        public List<TreeNode> children;
        public TreeNodeAttributes ci_attributes;
    }
}
