/*
 * Serializable data-transfer shapes exchanged between the dashboard service and its clients.
 * DashboardDefinition carries one dashboard, with its parts split by kind into DashboardPart,
 * GridDBPart, ChartDBPart and OtherDBPart lists. DashboardLists wraps the list page rows
 * (DashboardListItem), the group dropdown entries (DashboardCategoryItem) and the caller's create
 * and global edit or delete flags. Grid-based parts describe their grids with DBGridData, and
 * localization data moves through LocalizedField and LocalizableFields. The types hold values
 * only: constructors copy their arguments into properties and leave every property they do not
 * take at its default.
 */
using System;
using System.Collections.Generic;

using MetaDataDefinition;

namespace SaaS.WebUI.Dashboard
{
    /// <summary>
    /// Groups a selected dashboard reference, a state string and a definition string with a list of
    /// DashboardItem entries; nothing here parses the strings.
    /// </summary>
    [Serializable]
    public class DashboardData
    {
        public String Selected { get; set; }

        public String DashboardState { get; set; }

        public String DashboardDefinition { get; set; }

        public List<DashboardItem> Items { get; set; }
    }

    /// <summary>
    /// Summary of one dashboard: identity, owner, description, the integer Layout and Render
    /// settings and a Default flag.
    /// </summary>
    [Serializable]
    public class DashboardItem
    {
        public String Id { get; set; }

        public String Name { get; set; }

        public string OwnerId { get; set; }
        
        public String Description { get; set; }

        public int Layout { get; set; }

        public int Render { get; set; }

        public Boolean Default { get; set; }
    }

    /// <summary>
    /// Full definition of one dashboard, returned by GetDashboard and received by UpdateDashboard.
    /// RoleScope, RoleDefault and ItemsXML are kept as plain strings.
    /// </summary>
    [Serializable]
    public class DashboardDefinition
    {
        public String Id { get; set; }

        public String GroupId { get; set; }

        public String GroupName { get; set; }

        public String Name { get; set; }

        /// <summary>
        /// UpdateDashboard replaces a non-null OwnerId sent by a client with the calling user, and
        /// a null value stays null.
        /// </summary>
        public string OwnerId { get; set; }

        public String Description { get; set; }

        public int Layout { get; set; }

        public int Render { get; set; }

        public String RoleScope { get; set; }

        /// <summary>
        /// Items holds generic parts, while ObjQuery, ChartDB and OtherDB hold grid, chart and
        /// other parts as their own types.
        /// </summary>
        public List<DashboardPart> Items { get; set; }

        public String ItemsXML { get; set; }

        public bool Default { get; set; }

        /// <summary>
        /// Unlike DashboardListItem, which keeps Favorite as text compared against "YES", this type
        /// uses a boolean.
        /// </summary>
        public bool Favorite { get; set; }

        public bool RefreshOnSelect { get; set; }

        public bool Personal { get; set; }

        public List<GridDBPart> ObjQuery { get; set; }

        public List<ChartDBPart> ChartDB { get; set; }

        public List<OtherDBPart> OtherDB { get; set; }

        public bool JsonDashboard { get; set; }

        public bool IsAdmin { get; set; }

        public String RoleDefault { get; set; }
        
        public List<DataLayer.FieldTranslation> FieldTranslation { get; set; }

        public int AutoRefresh { get; set; }

        public SystemPermissionSecurityRights DashboardRights { get; set; }

        public string[] DisabledParts { get; set; }


        public List<DashboardPersonalization> DashBrdPersonalization { get; set; }
    }

    [Serializable]
    public class DashboardListItem
    {
        /// <summary>
        /// The only constructor takes all eleven values, and the PublishedTo argument is stored in
        /// the PublishTo property.
        /// </summary>
        public DashboardListItem(String Id, String Name, String Description, String Category, String PublishedTo,
            String Favorite, String ByDefault, SystemPermissionSecurityRights dashboardRights, string CreatedBy, string LastModBy, DateTime LastModDateTime
            )
        {
            this.Id = Id;
            this.Name = Name;
            this.Description = Description;
            this.Category = Category;
            this.PublishTo = PublishedTo;
            this.Favorite = Favorite;
            this.ByDefault = ByDefault;
            this.DashboardRights = dashboardRights;
            this.CreatedBy = CreatedBy;
            this.LastModBy = LastModBy;
            this.LastModDateTime = LastModDateTime;
        }

        public String Id { get; set; }

        public String Name { get; set; }

        public String Description { get; set; }

        public String Category { get; set; }

        public String PublishTo { get; set; }

        /// <summary>
        /// Text flag; GetFavoriteDashboards keeps the rows whose value upper-cases to "YES".
        /// </summary>
        public String Favorite { get; set; }

        public String ByDefault { get; set; }

        public string CreatedBy { get; set; }

        public string LastModBy { get; set; }

        public DateTime LastModDateTime { get; set; }

        public SystemPermissionSecurityRights DashboardRights { get; set; }
    }

    /// <summary>
    /// Group entry built by getGroups: Id is the stored group name, and Name is the same name,
    /// translated when the session uses a non-default language pack.
    /// </summary>
    [Serializable]
    public class DashboardCategoryItem
    {
        public String Id { get; set; }

        public String Name { get; set; }
    }

    [Serializable]
    public class DashboardLists
    {
        public List<DashboardListItem> DBListItem { get; set; }   //Contains data for Dashboards page

        public List<DashboardCategoryItem> Groups { get; set; }   //Contains data for the Group dropdown list

        /// <summary>
        /// Permission flags for the list page. When GetDashboardList fails, the service returns
        /// only ErrorMessage, so these stay false and both lists stay null.
        /// </summary>
        public bool CanCreate { get; set; }

        public bool CanGlobalEdit { get; set; }

        public bool CanGlobalDelete { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Pairs a field name with its localized text; the parameterless constructor leaves both null.
    /// </summary>
    [Serializable]
    public class SpecialpartsStrings
    {
        public SpecialpartsStrings(String name, String localstring)
        {
            FieldName = name;
            LocalText = localstring;
        }

        public SpecialpartsStrings()
        {
        }

        public String FieldName { get; set; }

        public String LocalText { get; set; }
    }

    /// <summary>
    /// Carries one property's native and foreign value for a named object; the four-argument
    /// constructor leaves ObjectType null.
    /// </summary>
    [Serializable]
    public class LocalizedField
    {
        public LocalizedField(String property, String native, String foreign, String name)
        {
            this.PropertyName = property;
            this.NativeValue = native;
            this.ForeignValue = foreign;
            this.ObjectName = name;
        }
        public LocalizedField(String property, String native, String foreign, String name, string objectType)
        {
            PropertyName = property;
            NativeValue = native;
            ForeignValue = foreign;
            ObjectName = name;
            ObjectType = objectType;
        }
        public String PropertyName { get; set; }

        public String NativeValue { get; set; }

        public String ForeignValue { get; set; }

        public String ObjectName { get; set; }

        public String ObjectType { get; set; }
    }

    [Serializable]
    public class LocalizableFields
    {
        public String ObjectType { get; set; }

        //OjbectType will be Dashboard and Id will be the dashboard id
        public String Id { get; set; }

        /// <summary>
        /// Jagged array with one inner string array per field; the two-argument constructor leaves
        /// it null.
        /// </summary>
        public String[][] Fields { get; set; }

        public LocalizableFields()
        {

        }

        public LocalizableFields(String objectType, String id, String[][] fields)
        {
            ObjectType = objectType;
            this.Fields = fields;
            Id = id;
        }

        public LocalizableFields(String objectType, String id)
        {
            ObjectType = objectType;
            Id = id;
        }
    }

    /// <summary>
    /// Describes one grid inside a grid part. Config defaults to null when omitted, and no
    /// constructor sets IsMaterializedView or NewMenuConfig, so they stay false and null.
    /// </summary>
    [Serializable]
    public class DBGridData
    {
        public String ObjectId { get; set; }

        public String GridName { get; set; }
        public String Definition { get; set; }        
        public String SearchSortInfo { get; set; }
        public String Config { get; set; }

        public bool OpenInParentObject { get; set; }
        public bool IsMaterializedView { get; set; }

        public string NewMenuConfig { get; set; }

        public DBGridData(String objectId, String gridName, String definition, String searchSortInfo, bool openInParentObject, String config = null)
        {
            ObjectId = objectId;
            GridName = gridName;
            Definition = definition;
            SearchSortInfo = searchSortInfo;
            OpenInParentObject = openInParentObject;
            Config = config;
        }

        public DBGridData()
        {
        }
    }

    /// <summary>
    /// Generic dashboard part; no constructor sets DBPartSecurity, so it must be assigned
    /// separately.
    /// </summary>
    [Serializable]
    public class DashboardPart
    {
        public String RecId { get; set; }

        public String Name { get; set; }

        public String Type { get; set; }

        public String Config { get; set; }

        public SystemPermissionSecurityRights DBPartSecurity { get; set; }



        public DashboardPart(string recId, string name, string type, string config = null)
        {
            RecId = recId;
            Name = name;
            Type = type;
            Config = config;
        }

        public DashboardPart() { }
    }

    /// <summary>
    /// Grid part with a list of grids. The constructor sets only RecId, Title and GridInfo, leaving
    /// OpenInParentObject false and DashboardPartRights null.
    /// </summary>
    [Serializable]
    public class GridDBPart
    {
        public String RecId { get; set; }

        public String Title { get; set; }

        public List<DBGridData> GridInfo { get; set; }

        public bool OpenInParentObject { get; set; }

        public SystemPermissionSecurityRights DashboardPartRights { get; set; }

        public GridDBPart(String recId, String title, List<DBGridData> gridInfo)
        {
            RecId = recId;
            Title = title;
            GridInfo = gridInfo;
        }

        public GridDBPart() { }
    }

    /// <summary>
    /// One named personalization option with its data string, held in
    /// DashboardDefinition.DashBrdPersonalization.
    /// </summary>
    [Serializable]
    public class DashboardPersonalization
    {
        public string OptionName { get; set; }
        public string OptionData { get; set; }
    }

    /// <summary>
    /// Chart part; the constructor takes only RecId and Title, so Config and DashboardPartRights
    /// start null.
    /// </summary>
    [Serializable]
    public class ChartDBPart
    {
        public String RecId { get; set; }

        public String Title { get; set; }

        public SystemPermissionSecurityRights DashboardPartRights { get; set; }

        public string Config { get; set; }

        public ChartDBPart(String recId, String title)
        {
            RecId = recId;
            Title = title;
        }

        public ChartDBPart() { }
    }

    /// <summary>
    /// Part of any other kind. One constructor adds an optional grid list and the other adds a
    /// description and a part type; neither sets FieldTranslation, LocalStrings, ObjectId or
    /// DashboardPartRights.
    /// </summary>
    [Serializable]
    public class OtherDBPart
    {
        public String RecId { get; set; }
        public String Config { get; set; }
        public String Title { get; set; }

        public String Description { get; set; }

        public String DBPartType { get; set; }

        public List<DBGridData> GridInfo { get; set; }

        public List<DataLayer.FieldTranslation> FieldTranslation { get; set; }

        public List<LocalizedField> LocalStrings { get; set; }

        public SystemPermissionSecurityRights DashboardPartRights { get; set; }

        public string ObjectId { get; set; }

        public OtherDBPart(String recId, String title, String config, List<DBGridData> gridInfo = null)
        {
            RecId = recId;
            Title = title;
            Config = config;
            GridInfo = gridInfo;
        }

        public OtherDBPart(String recId, String title, String config, String description, String dbparttype)
        {
            RecId = recId;
            Title = title;
            Config = config;
            Description = description;
            DBPartType = dbparttype;
        }

        public OtherDBPart() { }
    }

    /// <summary>
    /// Saved search reference whose only constructor requires all four values.
    /// </summary>
    [Serializable]
    public class SearchData
    {
        public String Name { get; set; }

        public String Definition { get; set; }

        public String ObjectId { get; set; }

        public String Id { get; set; }

        public SearchData(String name, String definition, String objectId, String id)
        {
            this.Name = name;
            this.Definition = definition;
            this.ObjectId = objectId;
            this.Id = id;
        }
    }

    /// <summary>
    /// Object grid part; the constructor sets every property except FieldTranslation.
    /// </summary>
    [Serializable]
    public class ObjGridPart
    {
        public String RecId { get; set; }

        public String Name { get; set; }

        public String Description { get; set; }

        public String GridDef { get; set; }

        public String ObjectId { get; set; }

        public String SearchId { get; set; }

        public String ObjectGridId { get; set; }

        public String Config { get; set; }

        public bool OpenInParentObject { get; set; }

        public List<DataLayer.FieldTranslation> FieldTranslation { get; set; }

        public ObjGridPart(String recId, String name, String description, String gridDef, String objectId, String searchId, String objectGridId, bool openInParentObject, String config)
        {
            RecId = recId;
            Name = name;
            Description = description;
            GridDef = gridDef;
            ObjectId = objectId;
            SearchId = searchId;
            ObjectGridId = objectGridId;
            OpenInParentObject = openInParentObject;
            Config = config;
        }

        public ObjGridPart() { }
    }

}
