using MetaDataDefinition.Revisions.R1;
using System;

namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// Object that has objects' name, description, id, display name, and the last modification date time.
    /// </summary>
    public partial class BriefBusinessObject
    {
        /// <summary>
        /// Object's identification.
        /// </summary>
        public string id;
        /// <summary>
        /// Object's name
        /// </summary>
        public string name;
        /// <summary>
        /// Object's description
        /// </summary>
        public string description;
        /// <summary>
        /// Object's display name
        /// </summary>
        public string displayName;
        /// <summary>
        /// The last modified date time
        /// </summary>
        public Nullable<DateTime> lastModDateTime;

        /// <summary>
        /// prove a notation weather its validationList object.
        /// </summary>
        public Boolean pureValidationObject;

        /// <summary>
        /// Does The Business Object Exist in the CC Sync
        /// </summary>
        public Boolean commonlyUsed;
        /// <summary>
        /// Does The object currently Exist in the CC Editor, also driving the write restriction in the monaco editor
        /// </summary>
        public Boolean IsInChangeControl;
        /// <summary>
        /// The name of the user who last modified the object. 
        /// </summary>
        public string modifiedBy;
        /// <summary>
        /// Whether the metadata is BRADALIN owned or not.
        /// </summary>
        public Nullable<bool> isBradalinOwned;
        /// <summary> Permissions </summary>
        public Nullable<Permissions> permissions;
    }

    /// <summary>
    /// profile employee object that has objects' name, description, id, display name, and the last modification date time.
    /// </summary>
    public class ProfileEmployeeBriefBusinessObject : BriefBusinessObject
    {
        /// <summary>
        /// Length of the employee id
        /// </summary>
        public int loginIdFieldLength;

    }

    /// <summary>
    /// Brief validation object that has a validation list's name, description, id, display name, object display name,
    /// table reference, the display field name, the last modification date time, and the name of the user 
    /// who modified the object last.
    /// </summary>
    public class BriefValidationList
    {
        /// <summary>
        /// Object's recid
        /// </summary>
        public string id;
        /// <summary>
        /// Validation list's name
        /// </summary>
        public string name;
        /// <summary>
        /// Validation list's display name
        /// </summary>
        public string displayName;
        /// <summary>
        /// Validation list's description
        /// </summary>
        public string description;

        /// <summary>
        /// The last modified date 
        /// </summary>
        public Nullable<DateTime> lastModDateTime;
        /// <summary>
        /// The name of the user who modified the object last.
        /// </summary>
        public string modifiedBy;

        /// <summary>
        /// The name of the field for viewing.
        /// </summary>
        public string displayFieldName;
        /// <summary>
        /// Object's display name.
        /// </summary>
        public string objectDisplayName;
        /// <summary>
        /// Whether the metadata is BRADALIN/OOTB owned or not.
        /// </summary>
        public Nullable<bool> isBradalinOwned; 
        /// <summary>
        /// The referred table's id.
        /// </summary>
        public string tableRef;
    }
    public class MinValidationList
    {
        public string RecId;
        public string Name;
        public string DisplayName;
        public string TableRef;
        public string ObjectDisplayName;
        public bool IsBradalinOwned;
    }
    /// <summary>
    /// Minimal business object info used to populate the business object list and 
    /// values used to call the get by recid business object api.
    /// </summary>
    public class MinBusinessObject
    {
        /// <summary>
        /// Rec id of the business object
        /// </summary>
        public string Id;
        /// <summary>
        /// Name for the business object
        /// </summary>
        public string Name;
        /// <summary>
        /// Display name for the business object
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// If this business object is just to hold validation lists
        /// </summary>
        public bool PureValidationObject;
        /// <summary>
        /// Does The Business Object Exist in the CC Sync
        /// </summary>
        public bool IsInChangeControl;
        /// <summary>
        /// Is the object owned by BRADALIN
        /// </summary>
        public bool IsBradalinOwned;
        /// <summary>
        /// Is the object owned by a Module
        /// </summary>
        public bool IsSystem;
    }
}
