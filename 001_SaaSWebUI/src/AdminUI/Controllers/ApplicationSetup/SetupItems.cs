/*
 * Describes the setup item classes that the generic controller reads through reflection.
 * SetupClass names the table and the title field for a class, and SetupProp maps a member to a
 * field name. ConstantWhereProp pins a member to a fixed value in subclasses, so each subclass
 * stands for a filtered slice of the same table. Public methods such as BeforeInsert and AddLink
 * share the parameter shape that FireListItemEvent passes, so they can be called by name. The
 * request offering, workspace, contact group and dashboard classes are plain data holders with no
 * SetupClass attribute.
 */
using DataLayer;
using ServiceManager.AppServer.Contract;
using SaaS.WebUI.GridData;
using MetaDataDefinition.Revisions.R1;
using System;
using System.Collections.Generic;
using System.Web;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    /// <summary>
    /// A bare name and title pair, without the id and flags of SetupListItem.
    /// </summary>
    public class SetupSimpleListItem
    {
        public string name;
        public string title;
    }

    /// <summary>
    /// The base type that the generic controller requires. id keys both the database map and the
    /// state table, title is the sort key, standard blocks removal, and selected can be restored
    /// from state.
    /// </summary>
    public class SetupListItem
    {
        public string id;
        public string parentId;
        public string title;
        public bool standard;
        public bool selected;
    }

    #region Teams
    /// <summary>
    /// The non-public fields are not filled by the client. GetNonClientPropsFromStateTable fills
    /// them from state, and ManagerLink_Category falls back to "Profile.Employee" when state has no
    /// value for it.
    /// </summary>
    [SetupClass(TableRef = "StandardUserTeam#", Title = "Team")]
    public class Team : SetupListItem
    {
        [SetupProp(FieldRef = "TeamEmail")]
        public string email;

        [SetupProp(FieldRef = "IsServiceDesk")]
        public bool isServiceDesk;

        [SetupProp(FieldRef = "ManagerLink_RecID")]
        string ManagerLink_RecID;
        [SetupProp(FieldRef = "ManagerLink_Category", DefaultValue = "Profile.Employee")]
        string ManagerLink_Category;

        [SetupProp(FieldRef = "TeamManager")]
        string TeamManager;
        [SetupProp(FieldRef = "TeamManagerEmail")]
        string TeamManagerEmail;

        /// <summary>
        /// Writes the current user's id, display name and email into fields rather than into
        /// values. They reach values only if GetListItemValues reads the fields after this method
        /// has run.
        /// </summary>
        public void BeforeInsert(IConnection conn, SessionContext ctx, ObjectTransaction tr, Dictionary<string, object> values)
        {
            this.ManagerLink_RecID = ExpressionFunction.GetCurrentUserRecId(ctx, conn);
            this.TeamManager = ExpressionFunction.GetCurrentUserDisplayName(ctx, conn);
            this.TeamManagerEmail = ExpressionFunction.GetCurrentUserEmail(ctx, conn);
        }
    }
    #endregion

    #region Departments
    [SetupClass(TableRef = "Department#", Title = "DepartmentName")]
    public class SegDepartmentInformation : SetupListItem
    {
        [SetupProp(FieldRef = "Description")]
        public string description;

        [SetupProp(FieldRef = "DepartmentCode")]
        public string code;
    }
    #endregion

    #region Companies
    /// <summary>
    /// Adds nothing to the base fields; only the title column "Name" and the table differ.
    /// </summary>
    [SetupClass(TableRef = "Profile#BusinessUnit", Title = "Name")]
    public class SegCompanyInformation : SetupListItem
    {
    }
    #endregion

    #region Services Provided
    [SetupClass(TableRef = "CI#Service", Title = "Name")]
    public class ServiceProvided : SetupListItem
    {
        [SetupProp(FieldRef = "Description")]
        public string description;

        [SetupProp(FieldRef = "DefaultHOP")]
        public string DefaultHOP;
        [SetupProp(FieldRef = "DefaultHOP_Valid")]
        public string DefaultHOP_Valid;

        [SetupProp(FieldRef = "TypeOfService")]
        public string TypeOfService;
        [SetupProp(FieldRef = "TypeOfService_Valid")]
        public string TypeOfService_Valid;

        /// <summary>
        /// Dictionary.Add throws on a key that is already present, so values must not already hold
        /// these keys when this method runs.
        /// </summary>
        public void BeforeInsert(IConnection conn, SessionContext ctx, ObjectTransaction tr, Dictionary<string, object> values)
        {
            values.Add("Status", "Production");
            values.Add("CIType", "Service");

            // When DefaultHOP is empty, both it and DefaultHOP_Valid receive the same fixed link
            // id.
            if (string.IsNullOrEmpty(DefaultHOP) == true)
            {
                values.Add("DefaultHOP", "FF57246B2E0047D193C1AEC1011D746B"); // FirstLevelUser
                values.Add("DefaultHOP_Valid", "FF57246B2E0047D193C1AEC1011D746B");
            }

            // When TypeOfService is empty, the text "Business" goes into TypeOfService and a
            // separate fixed id goes into TypeOfService_Valid.
            if (string.IsNullOrEmpty(TypeOfService) == true)
            {
                values.Add("TypeOfService", "Business"); // Default value
                values.Add("TypeOfService_Valid", "0380BEFA7E534078B3B1BAE0B0549002"); // Business value link
            }
        }
    }
    #endregion

    #region Justifications
    [SetupClass(TableRef = "Justification#", Title = "Justification")]
    public class Justification : SetupListItem
    {
    }
    #endregion

    #region BRADALIN CI Categories
    [SetupClass(TableRef = "BRADALIN_CICategory#", Title = "Category")]
    public class CICategory : SetupListItem
    {
        [SetupProp(FieldRef = "SortOrder")]
        public int SortOrder;
    }
    #endregion


    #region Categories
    [SetupClass(TableRef = "Category#", Title = "Category")]
    public class ServiceCategory : SetupListItem
    {
        /// <summary>
        /// Links this category record to the service whose id is held in parentId. parentId must be
        /// set first, as LoadObjectFromDb does from parentRecId.
        /// </summary>
        public void AddLink(IConnection conn, SessionContext ctx, ObjectTransaction tr, Dictionary<string, object> values)
        {
            tr.AddLink(true, "Category#", this.id, "CI#Service", this.parentId, "Rev2");
        }
    }
    #endregion

    #region Employees
    /// <summary>
    /// Only the four attributed fields map to the table. roles through team_name have no SetupProp
    /// and must be filled by other code.
    /// </summary>
    [SetupClass(TableRef = "Profile#Employee", Title = "DisplayName")]
    public class EmployeeInfo : SetupListItem
    {
        [SetupProp(FieldRef = "FirstName")]
        public string firstname;
        [SetupProp(FieldRef = "LastName")]
        public string lastname;
        [SetupProp(FieldRef = "PrimaryEmail")]
        public string email;
        [SetupProp(FieldRef = "Phone1")]
        public string phone;
        public string roles;
        public string login;
        public string orgunit_id;
        public string orgunit_name;
        public string team_id;
        public string team_name;
    }
    #endregion


    #region Workspace Setup
    /// <summary>
    /// Not derived from SetupListItem, so the generic controller methods cannot take it as T.
    /// </summary>
    public class WorkspaceInfo
    {
        public int index;
        public string title;
        public string type;
        public ExpressionMetaData HiddenExpression;
        public bool closable;
        public bool visible;
    }
    #endregion


    #region Contact Groups

    class ContactGroup
    {
        public string id;
        public string title;
        public string description;

        public object users;
    }
    #endregion

    #region RequestOfferings

    /// <summary>
    /// The two base classes and their subclasses let one side carry a list of the other, giving
    /// offerings with their categories and categories with their offerings.
    /// </summary>
    public class RequestOfferingBase
    {
        public string RecId;
        public string title;
        public string Description;
        public string Status;
        public string IconName;
        public string ServiceId;
        public bool ServiceProvided;
    }

    public class RequestCategoryBase
    {
        public string RecId;
        public string title;
        public string Description;
        public string IconName;
    }

    public class RequestOfferingWithCategories : RequestOfferingBase
    {
        public List<RequestCategoryBase> RelatedCategories = new List<RequestCategoryBase>();
    }

    public class RequestCategoryWithOfferings : RequestCategoryBase
    {
        public List<RequestOfferingBase> RelatedOfferings = new List<RequestOfferingBase>();
    }
    #endregion


    /// <summary>
    /// DropDownTitle is its only drop-down member, so GetDropDownList yields one-element rows of
    /// the form [title].
    /// </summary>
    [SetupClass(TableRef = "ChangeTypeOfChange#", Title = "TypeOfChange")]
    public class ChangeType : SetupListItem
    {
        [SetupProp(FieldRef = "Description")]
        public string description;
        [SetupProp(FieldRef = "RiskAssessmentType")]
        public int riskAssessmentType;
        [SetupProp(FieldRef = "SortOrder")]
        public int sortOrder;

        [DropDownProp(Order = 1)]
        internal string DropDownTitle { get { return this.title; } }
    }


    /// <summary>
    /// The initializers mean every new instance starts with status "Active" and GroupType "Change
    /// Advisory Board" until they are overwritten.
    /// </summary>
    [SetupClass(TableRef = "ContactGroup#", Title = "Name")]
    public class CAB : SetupListItem
    {
        [SetupProp(FieldRef = "Details")]
        public string details;
        [SetupProp(FieldRef = "Status")]
        public string status = "Active";
        [SetupProp(FieldRef = "ChangeType")]
        public string ChangeType;
        public object users;
        [SetupProp(FieldRef = "GroupType")]
        public string GroupType = "Change Advisory Board";

    }

    #region QuickActions

    /// <summary>
    /// Uses TableName and RecId in place of the TableRef used by the other setup classes. Its
    /// attributed members are internal, so GetNonClientPropsFromStateTable, which reads only
    /// non-public members, covers the fields among them.
    /// </summary>
    [SetupClass(TableName = "Bradalin_def_quick_actions", Title = "Name", RecId = "Id")]
    public class QuickActionItem : SetupListItem
    {
        public QuickActionItem()
        {
        }

        [SetupProp(FieldRef = "OwnerId")]
        internal string OwnerId;
        [SetupProp(FieldRef = "LastModBy")]
        internal string LastModBy;
        [SetupProp(FieldRef = "LastModDateTime")]
        internal DateTime LastModDateTime;
        [SetupProp(FieldRef = "CreatedBy")]
        internal string CreatedBy;
        [SetupProp(FieldRef = "CreatedDateTime")]
        internal DateTime CreatedDateTime;
        [SetupProp(FieldRef = "IsInternal")]
        internal bool IsInternal;
        [SetupProp(FieldRef = "RoleScope")]
        internal string RoleScope;
        [SetupProp(FieldRef = "HiddenExpression")]
        internal string HiddenExpression;
        [SetupProp(FieldRef = "DisabledExpression")]
        internal string DisabledExpression;
        [SetupProp(FieldRef = "Revision")]
        internal string Revision;
        [SetupProp(FieldRef = "HideFromUI")]
        internal bool HideFromUI;
        [SetupProp(FieldRef = "ExecConfirmMsg")]
        internal string ExecConfirmMsg;
        [SetupProp(FieldRef = "IsDisabled")]
        internal bool IsDisabled;
        /// <summary>
        /// These properties are virtual so that subclasses can pin them to constants.
        /// </summary>
        [SetupProp(FieldRef = "TableRef")]
        internal virtual string TableRef { get; set; }
        [SetupProp(FieldRef = "ObjectId")]
        internal virtual string ObjectId { get; set; }
        [SetupProp(FieldRef = "Definition")]
        internal virtual string Definition { get; set; }
        [SetupProp(FieldRef = "ActionType")]
        internal virtual string ActionType { get; set; }
        [SetupProp(FieldRef = "GroupName")]
        internal virtual string GroupName { get; set; }
    }

    /// <summary>
    /// Pins ActionType, so every query and update made through this class or its subclasses is
    /// limited to template rows.
    /// </summary>
    public class TemplateSetupItem: QuickActionItem
    {
        [ConstantWhereProp(FieldRef = "ActionType", Value = "TemplateItem")]   // this filter will be automatically applied to all queries/updates
        internal override string ActionType
        {
            get
            {
                return "TemplateItem";
            }
            // The setter ignores the incoming value and stores the constant in the base property,
            // so after any assignment both the override and base.ActionType read "TemplateItem".
            set
            {
                base.ActionType = "TemplateItem";
            }
        }
    }

    /// <summary>
    /// Narrows the template rows further: both TableRef and ObjectId are fixed to "Change#", and
    /// GroupName is fixed to "Standard Change Templates".
    /// </summary>
    public class StandardChangeTemplateItem : TemplateSetupItem
    {
        [ConstantWhereProp(FieldRef = "TableRef", Value = "Change#")]   // this filter will be automatically applied to all queries/updates
        internal override string TableRef
        {
            get
            {
                return "Change#";
            }
            set
            {
                base.TableRef = "Change#";
            }
        }

        [ConstantWhereProp(FieldRef = "ObjectId", Value = "Change#")]   // this filter will be automatically applied to all queries/updates
        internal override string ObjectId
        {
            get
            {
                return "Change#";
            }
            set
            {
                base.ObjectId = "Change#";
            }
        }

        [ConstantWhereProp(FieldRef = "GroupName", Value = "Standard Change Templates")]   // this filter will be automatically applied to all queries/updates
        internal override string GroupName
        {
            get
            {
                return "Standard Change Templates";
            }
            set
            {
                base.GroupName = "Standard Change Templates";
            }
        }

        /// <summary>
        /// Drops the first and last characters of RoleScope and splits the rest on commas. For
        /// example "(A,B)" gives ["A","B"], and "(A, B)" gives ["A"," B"] because spaces are kept.
        /// Null, or a value of two characters or fewer, gives an empty array.
        /// </summary>
        public string[] roles
        {
            get
            {
                if ((RoleScope != null && RoleScope.Length > 2) == true)
                    return RoleScope.Substring(1, RoleScope.Length - 2).Split(',');
                return new string[0];
            }
        }
    }

    /// <summary>
    /// Matches StandardChangeTemplateItem except that GroupName is "Templates". It also has no
    /// roles property.
    /// </summary>
    public class TypeChangeTemplateItem : TemplateSetupItem
    {
        [ConstantWhereProp(FieldRef = "TableRef", Value = "Change#")]   // this filter will be automatically applied to all queries/updates
        internal override string TableRef
        {
            get
            {
                return "Change#";
            }
            set
            {
                base.TableRef = "Change#";
            }
        }

        [ConstantWhereProp(FieldRef = "ObjectId", Value = "Change#")]   // this filter will be automatically applied to all queries/updates
        internal override string ObjectId
        {
            get
            {
                return "Change#";
            }
            set
            {
                base.ObjectId = "Change#";
            }
        }

        [ConstantWhereProp(FieldRef = "GroupName", Value = "Templates")]   // this filter will be automatically applied to all queries/updates
        internal override string GroupName
        {
            get
            {
                return "Templates";
            }
            set
            {
                base.GroupName = "Templates";
            }
        }

        /// <summary>
        /// Hides the inherited Definition with separate storage, so assignments here leave
        /// base.Definition unchanged. Both members carry FieldRef "Definition", and
        /// GetListItemValues uses whichever of them reflection lists first.
        /// </summary>
        [SetupProp(FieldRef = "Definition")]
        new public string Definition { get; set; }
    }

    #endregion

    /// <summary>
    /// Has no SetupClass attribute, so GetSetupClassAttr for this type throws.
    /// </summary>
    public class ChangeDashboard : SetupListItem
    {
        public string ItemsXML;
    }

    /// <summary>
    /// Also has no SetupClass attribute, so it cannot name a table for the generic controller.
    /// </summary>
    public class ChangeDashboardPart : SetupListItem
    {
        public string type;
    }
}
