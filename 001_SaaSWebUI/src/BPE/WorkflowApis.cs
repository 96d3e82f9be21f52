/*
 * Declares plain data classes that hold records for workflow editor setup, workflow definitions,
 * run history and business objects; they have public fields and no methods. Records nest through
 * lists: EditorConfig holds WorkflowBlock entries, WorkflowDefInstances holds WorkflowInstance
 * entries, and each WorkflowInstance holds BlockHistory entries. BusinessObjectMetaData gathers
 * relationships, related tables, a single LifeCycle and fields, and RelatedTables reuses
 * FieldType. ValidationResult stands alone and refers to blocks only through string IDs.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.BPE
{
    [Serializable]
    public class WorkflowBlock
    {
        public string Type;
        public string Version;
        public string XML;
        public string IconPath;
        public string Labels;
        public string Group;
        public string ParentGroup;
    }
    [Serializable]
    public class EditorConfig
    {
        public string locale;
        public string editorLabels;
        public List<WorkflowBlock> blocks;

    }
    [Serializable]
    public class WorkflowDefinition
    {
        public string RecId;
        public string Name;
        public string DefVersion;
        public string Details;
        public string Trigger;
        public string ExceptionHandling;
        public string TypeName;
        /// <summary>
        /// Unlike the other fields of this class, this one is a typed DateTime, not a string.
        /// </summary>
        public DateTime lastModified;
        public string TypeId;
        public bool isActive;
        public bool isPublished;
    }

    [Serializable]
    public class WorkflowDefInstances
    {
        public string RecId;
        public string Name;
        public string SRTId;
        public string SRTName;
        public bool isActive;
        public bool isPublished;
        /// <summary>
        /// Instance records sit under their definition, and each instance carries its own list of
        /// BlockHistory entries.
        /// </summary>
        public List<WorkflowInstance> Instances;
    }

    [Serializable]
    public class WorkflowInstance
    {
        public string RecId;
        public string Details;
        public string ContextBO;
        public string Version;
        public List<BlockHistory> blocks;
        public string Name;
        public string Exception;
        /// <summary>
        /// Both timestamps are strings, not DateTime, so they must be parsed before they can be
        /// compared reliably.
        /// </summary>
        public string CreatedDateTime;
        public string CompletedDateTime;
        public string Status;
    }
    [Serializable]
    public class BlockHistory
    {
        public string RecId;
        public string BlockId;
        public string BlockName;
        public string BlockTitle;
        public string ExitName;
        public bool isExecuting;
        public string CreatedDateTime;
        /// <summary>
        /// A typed DateTime kept beside the string CreatedDateTime, so entries can be compared
        /// without parsing text.
        /// </summary>
        public DateTime DateTimeSort;
        public string BlockException;
    }
    /// <summary>
    /// Unlike the six workflow classes above, this class and the ones below it carry no
    /// Serializable attribute.
    /// </summary>
    public class BusinessObjectType
    {
        public string Name;
        public string TableRef;
    }

    public class RelatedTables
    {
        public string n;
        public string t;
        /// <summary>
        /// Each related table has its own field list, built from the same FieldType as
        /// BusinessObjectMetaData.Fields.
        /// </summary>
        public List<FieldType> fields;
    }

    public class RelationshipType
    {
        public string n;
        public string t;
        public string type;
        public string dir;

    }

    public class LifeCycle
    {
        public string n;
        public string v;
    }
    public class FieldType
    {
        public string n;
        public string i;
        public bool r;
        public string t;
        public int l;
    }
    public class BusinessObjectMetaData
    {
        public List<RelationshipType> Relationships;
        public List<RelatedTables> RelatedTables;
        public LifeCycle LifeCycle;
        public List<FieldType> Fields;
    }
    public class ValidationResult
    {
        public int errorCode;
        public string blockID;
        public string property;
        public string param;
        public string exit;
        public string errorType;
        public string Message;
        /// <summary>
        /// Holds block identifiers as a list, alongside the single blockID field.
        /// </summary>
        public List<string> blocks;
    }
}
