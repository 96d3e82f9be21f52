/*
 * Exposes admin-only script web methods for building and clearing thumbnails of form, grid, layout
 * view and layout toolbar designs, plus plain data-transfer types. A client first calls
 * GetThumbObjectsList with a mode and table reference to get object names, then calls ProcessThumb
 * once per name, which sends the name to the handler for its kind. In "All" mode the list entries
 * carry a "Kind:" prefix that ProcessThumb strips off to pick the handler. Layout entries are
 * '~'-joined composite names that ParseLayoutFormCompositeName and ParseLayoutToolbarCompositeName
 * split back apart. DeleteAll clears the stored thumbnail tables.
 */
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;

using System.Data.SqlClient;
using System.Runtime.Serialization;

using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Script.Services;

using MetaDataDefinition.Revisions;
using MetaDataDefinition;
using SaaS.WebUI.AdminUI.Controllers;
using System.Runtime.Serialization.Json;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.BrandingSettings;
using SaaS.WebUI.Helpers;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public partial class ThumbManager : AppWebService
    {
        /// <summary>
        /// The parameterless constructor serves the web-service host; the other passes an ASP.NET
        /// Core HttpContext through to the base class.
        /// </summary>
        public ThumbManager() : base() { }
        public ThumbManager(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        [System.Web.Services.WebMethod]
        public Int32 DeleteAll()
        {
            // The session check runs before the admin-rights check, so a caller without a session
            // is stopped before rights are looked at.
            SessionAssert(500);
            AdminRightsAssert();
            // Both deletes share this one connection, which is disposed when the using block ends.
            using (DataLayer.IConnection cn = new DataLayer.Connection(SessionContext))
            {
                // Dependency rows are cleared before the thumbnail rows; this first delete has no
                // condition and its row count is not returned.
                DataLayer.Delete deleteDeps = new DataLayer.Delete("FRS_data_thumbs_dependencies");
                deleteDeps.Connection = cn;
                deleteDeps.Execute();
                DataLayer.Delete deleteThumbs = new DataLayer.Delete("FRS_data_thumbs");
                deleteThumbs.Connection = cn;
                // The method's result is only the number of rows removed from FRS_data_thumbs.
                return deleteThumbs.Execute();
            }
        }

        [System.Web.Services.WebMethod]
        public IEnumerable<BriefBusinessObject> GetBusinessObjectsList()
        {
            SessionAssert(500);
            AdminRightsAssert();
            // The result is turned into a List here, so the web method returns a list rather than
            // a deferred sequence.
            return AppDesignCtrl.GetBriefBusinessObjects(SessionContext).ToList();
        }

        /// <summary>
        /// This helper and the three below do no session or rights check of their own;
        /// GetThumbObjectsList runs both checks before calling them.
        /// </summary>
        public IEnumerable<String> GetFormsList(string TableRef)
        {
            AppDesignCtrl appDesignCtrl = new AppDesignCtrl(this.SessionContext);
            // Persona mode is switched on here and in the other helpers before asking the designer
            // for composites.
            appDesignCtrl.RunInPersonaMode = true;

            List<string> forms = new List<string>();
            // Only each form's Name is kept; display names and other metadata are dropped.
            foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IWorkspaceMetaData formObject in appDesignCtrl.DesignerSelectComposite("Forms", TableRef).ToList())
            {
                forms.Add(formObject.Name);
            }

            return forms;
        }

        public IEnumerable<String> GetGridsList(string TableRef)
        {
            AppDesignCtrl appDesignCtrl = new AppDesignCtrl(this.SessionContext);
            appDesignCtrl.RunInPersonaMode = true;

            List<string> grids = new List<string>();
            foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IWorkspaceMetaData gridObject in appDesignCtrl.DesignerSelectComposite("Grids", TableRef).ToList())
            {
                grids.Add(gridObject.Name);
            }

            return grids;
        }

        public IEnumerable<string> GetLayoutViews(string TableRef, bool showFormViews)
        {
            AppDesignCtrl appDesignCtrl = new AppDesignCtrl(this.SessionContext);
            appDesignCtrl.RunInPersonaMode = true;

            // The layouts query is the same one GetLayoutToolbars uses; each call builds its own
            // AppDesignCtrl.
            var listLayouts = appDesignCtrl.DesignerSelectComposite<MetaDataDefinition.Revisions.R1.ReadOnly.IWorkspaceMetaData>("Layouts", TableRef).ToList();

            var layouts = new List<string>();
            foreach (var layoutsObject in listLayouts)
            {
                // The loop relies on every item returned for "Layouts" implementing
                // ILayoutMetaData, since the as-cast gives null otherwise.
                MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData layout = layoutsObject as MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData;

                foreach (var lv in layout.GetFormViews().ToList())
                {
                    // With showFormViews true only FormView views pass; with false every view of
                    // any other type passes. Example: layout "L" with views "A" (FormView) and "B"
                    // (ListView) yields "L~A" for true and "L~B" for false.
                    if (showFormViews == (lv.Type == LayoutViewType.FormView))
                    {
                        // The two-part "layout~view" name is what ParseLayoutFormCompositeName
                        // later splits back apart.
                        layouts.Add(layout.Name + "~" + lv.Name);
                    }
                }
            }

            return layouts;
        }

        public IEnumerable<string> GetLayoutToolbars(string TableRef)
        {
            AppDesignCtrl appDesignCtrl = new AppDesignCtrl(this.SessionContext);
            appDesignCtrl.RunInPersonaMode = true;

            var listLayouts = appDesignCtrl.DesignerSelectComposite<MetaDataDefinition.Revisions.R1.ReadOnly.IWorkspaceMetaData>("Layouts", TableRef).ToList();

            var layouts = new List<string>();
            foreach (var layoutsObject in listLayouts)
            {
                MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData layout = layoutsObject as MetaDataDefinition.Revisions.R1.ReadOnly.ILayoutMetaData;

                var toolbars = layout.GetToolbarList().ToList();
                    foreach (string tb in toolbars)
                    {
                        // Entries have three parts, "layout~toolbar~table", matching the count
                        // ParseLayoutToolbarCompositeName requires.
                        layouts.Add(layout.Name + "~" + tb + "~" + layout.TableName);
                    }
            }

            return layouts;
        }

        [System.Web.Services.WebMethod]
        public IEnumerable<String> GetThumbObjectsList(string mode, string TableRef)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // Mode names are compared by exact, case-sensitive match; any other value falls to the
            // default branch and returns null rather than an empty list.
            switch (mode)
            {
                case "Forms":
                    return GetFormsList(TableRef);
                case "Grids":
                    return GetGridsList(TableRef);
                case "LayoutFormViews":
                    return GetLayoutViews(TableRef, true);
                case "LayoutListViews":
                    return GetLayoutViews(TableRef, false);
                case "LayoutToolbars":
                    return GetLayoutToolbars(TableRef);
                // "All" gathers all five kinds and adds "Kind:" to each name, so ProcessThumb can
                // recover the kind from the name alone.
                case "All":
                    var objList = new List<string>();
                    IEnumerable<String> forms = GetFormsList(TableRef);
                    IEnumerable<String> grids = GetGridsList(TableRef);
                    IEnumerable<string> layoutFormViews = GetLayoutViews(TableRef, true);
                    IEnumerable<string> layoutListViews = GetLayoutViews(TableRef, false);

                    // Entries are added in a fixed order: forms, grids, layout form views, layout
                    // list views, then toolbars.
                    IEnumerable<string> layoutToolbars = GetLayoutToolbars(TableRef);
                    foreach (string s in forms)
                    {
                        objList.Add("Forms:" + s);
                    }
                    foreach (string s in grids)
                    {
                        objList.Add("Grids:" + s);
                    }
                    foreach (string s in layoutFormViews)
                    {
                        objList.Add("LayoutFormViews:" + s);
                    }
                    foreach (string s in layoutListViews)
                    {
                        objList.Add("LayoutListViews:" + s);
                    }
                    foreach (string s in layoutToolbars)
                    {
                        objList.Add("LayoutToolbars:" + s);
                    }
                    // Example: a table with form "F" and toolbar "T" on layout "L" for table "X"
                    // gives "Forms:F" and "LayoutToolbars:L~T~X".
                    return objList;

                default:
                    return null;
            }
        }

        [WebMethod]
        public object ProcessThumb(string mode, string TableRef, string objectName)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // Outside "All" mode the given mode and name are used unchanged.
            string realMode = mode;
            string realObjectName = objectName;
            if (mode == "All")
            {
                // The name is split at its first colon only, so any later colons stay in the
                // object name. Example: "LayoutFormViews:L~A" gives mode "LayoutFormViews" and
                // name "L~A".
                int ind = objectName.IndexOf(':');
                // The colon must be past position 0; with no colon, or a leading one, realMode
                // stays "All", which matches no case and returns null.
                if (ind > 0)
                {
                    realMode = objectName.Substring(0, ind);
                    realObjectName = objectName.Substring(ind + 1);
                }
            }
            // Each kind goes to its own Process…Thumb handler; unknown kinds return null.
            switch (realMode)
            {
                case "Forms":
                    return ProcessFormThumb(TableRef, realObjectName);
                case "Grids":
                    return ProcessGridThumb(TableRef, realObjectName);
                case "LayoutFormViews":
                    return ProcessLayoutFormViewThumb(TableRef, realObjectName);
                case "LayoutListViews":
                    return ProcessLayoutListViewThumb(TableRef, realObjectName);
                case "LayoutToolbars":
                    return ProcessLayoutToolbarThumb(TableRef, realObjectName);
                default:
                    return null;
            }
        }

        // Layouts utils

        public string[] ParseLayoutFormCompositeName(string layoutFormCompositeName)
        {
            // A layout or view name that itself contains '~' adds pieces and makes the count check
            // fail.
            string[] names = layoutFormCompositeName.Split('~');
            // Exactly two pieces, layout name then view name, are accepted; any other count throws
            // ApplicationException.
            if (names.Length != 2) throw new ApplicationException("malformed name");

            return names;
        }

        public string[] ParseLayoutToolbarCompositeName(string layoutToolbarCompositeName)
        {
            string[] names = layoutToolbarCompositeName.Split('~');
            // Three pieces are required, in the order layout, toolbar, table name, as
            // GetLayoutToolbars builds them.
            if (names.Length != 3) throw new ApplicationException("malformed name");

            return names;
        }
    }

    /// <summary>
    /// FormBrief and GridBrief carry the same three public string fields: name, display name and
    /// description.
    /// </summary>
    public class FormBrief
    {
        public string strName;
        public string strDisplayName;
        public string strDescription;
    }

    public class GridBrief
    {
        public string strName;
        public string strDisplayName;
        public string strDescription;
    }


    /// <summary>
    /// Describes a workflow type by id, naming, category, context object and audit fields for
    /// creation and last change.
    /// </summary>
    public class WorkflowType
    {
        public string id;
        public string name;
        public string displayName;
        public string description;
        public string category;
        public string contextObjectName;
        public string createdBy;
        public DateTime createdDateTime;
        public string lastModBy;
        public DateTime lastModDateTime;
    }

    /// <summary>
    /// Summary of a workflow definition with activity, publish state and version numbers;
    /// WorkflowDefinition below repeats these fields and adds scenario and trigger configuration.
    /// </summary>
    public class WorkflowDefinitionBrief
    {
        public string id;
        public string name;
        public string displayName;
        public string description;
        public string category;
        public string workflowTypeId;
        public string createdBy;
        public DateTime createdDateTime;
        public string lastModBy;
        public DateTime lastModDateTime;
        public bool isActive;
        public bool isPublished;
        public short versionNumber;
        public short majorVersionNumber;
    }
    public class WorkflowDefinition
    {
        public string id;
        public string name;
        public string displayName;
        public string description;
        public string category;
        public string workflowTypeId;
        public string createdBy;
        public DateTime createdDateTime;
        public string lastModBy;
        public DateTime lastModDateTime;
        public bool isActive;
        public bool isPublished;
        public short versionNumber;
        public short majorVersionNumber;
        public string scenarioConfig;
        public string triggerConfig;
    }

    /// <summary>
    /// One quick action tied to an object, carrying its name, definition, action type and group
    /// name.
    /// </summary>
    public class QuickActionInfo
    {
        public string Id;
        public string ObjectId;
        public string Name;
        public string Definition;
        public string ActionType;
        public string GroupName;
    }

    /// <summary>
    /// Workflow summary row that also holds detail, trigger and exception-handling text and its
    /// list of quick actions; the list is not initialized here and may be null.
    /// </summary>
    public class WorkflowBrief
    {
        public string strId;
        public string strName;
        public string strDisplayName;
        public string strType;
        public string category;
        public string strCreatedBy;
        public DateTime createdDateTime;
        public DateTime lastModifiedDateTime;
        public string strLastModBy;
        public bool IsActive;
        public bool IsPublished;
        public short version;
        public short majorVersion;
        public string strTypeRecId;
        public string strDetails;
        public string logicalOperator;
        public string strDescription;
        public string triggerDetails;
        public string exceptionHandling;
        public List<QuickActionInfo> quickActions;
    }

    /// <summary>
    /// Result of a workflow definition update: a success flag and message, the affected rows, a
    /// type record id and a table timestamp.
    /// </summary>
    public class updateWorkflowdefResponse
    {
        public bool ok;
        public string message;
        public List<WorkflowBrief> data;
        public string strTypeRecId;
        public DateTime tableLastModified;
    }


    /// <summary>
    /// Holds a table definition string, its last-modified time and whether system editing is
    /// allowed.
    /// </summary>
    public class SimpleBusinessObjectDefinition
    {
        public string strTableDef;
        public DateTime lastModified;
        public bool SystemEditingAllowed;
    }

    /// <summary>
    /// Adds the base object's definition and timestamp; the form, grid and workflow lists and both
    /// Rel2 dictionaries start empty, so readers need no null check on them.
    /// </summary>
    public class BusinessObjectDefinition : SimpleBusinessObjectDefinition
    {
        public string strBaseObjectDef;

        public DateTime baseLastModified;
        public List<FormBrief> lstForms = new List<FormBrief>();
        public List<GridBrief> lstGrids = new List<GridBrief>();
        public List<WorkflowBrief> lstWorkflows = new List<WorkflowBrief>();

        public Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData> Rel2 = new Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData>();
        public Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData> BaseRel2 = new Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData>();

    }


    /// <summary>
    /// A flat variant holding the editing flag, table definition and base definition, without lists
    /// or timestamps.
    /// </summary>
    public class BusinessObjectDefinitionEx
    {
        public bool SystemEditingAllowed;
        public string TableDef;
        public string BaseObjectDef;
    }


    /// <summary>
    /// A named definition held as a single string.
    /// </summary>
    public class GenericDefinition
    {
        public string Name;
        public string strDefinition;
    }

    /// <summary>
    /// A record whose field values live in the inherited dictionary, with its type and record id
    /// kept as separate fields outside the key/value pairs.
    /// </summary>
    public class BusinessObject : Dictionary<string, object>
    {
        public string strType;
        public string strRecId;
    }

    /// <summary>
    /// Lists the differences found for one named object; GroupDifferences is a plain list of these
    /// with nothing added.
    /// </summary>
    public class GroupDifference
    {
        public string strObject;
        public List<string> lstDiffs;
    }
    public class GroupDifferences : List<GroupDifference>
    {

    }

    /// <summary>
    /// These static flags are shared by every request in the process and start as false until code
    /// sets them.
    /// </summary>
    public class ReadOnlySettings
    {
        public static bool disableSystemSettingsInROMode = false;
        public static bool disableSecuritySettingsInROMode = false;
    }

    /// <summary>
    /// Under the data contract only the members marked DataMember, Type and JSON, are serialized.
    /// </summary>
    [DataContract]
    public class IntegrationMessageDef
    {
        /// <summary>
        /// The empty constructor allows creating an instance with no values, leaving Type and JSON
        /// null.
        /// </summary>
        public IntegrationMessageDef()
        { }

        public IntegrationMessageDef(string type, string json)
        {
            Type = type;
            JSON = json;
        }

        [DataMember]
        public string Type
        {
            get;
            set;
        }

        [DataMember]
        public string JSON
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Brief of a mobile form giving its name, display name and how many fields and sections it
    /// has.
    /// </summary>
    public class MobileFormBrief
    {
        public string Name;
        public string DisplayName;
        public int FormFieldsCount;
        public int FormSectionsCount;
    }
    /// <summary>
    /// Gathers one mobile tab's settings: table and title, the layout, list and default-search
    /// names, form counts, the full metadata objects, searches, relationship cards and whether
    /// full-text search is available.
    /// </summary>
    public class MobileInterfaceBrief
    {
        public string TableRef;
        public string TabTitle;

        public string LayoutName;
        public string ListName;
        public string ListDisplayName;
        public string ListTemplate;
        public string DefaultSearchId;
        public string DefaultSearchName;
        public string DefaultSearchDescription;

        public string FormName;
        public string FormDisplayName;
        public int FormFieldsCount;
        public int FormSectionsCount;

        public IWorkspaceConfig WorkspaceConfig;
        public ILayoutMetaData LayoutMeta;
        public IFormMetaData FormMeta;
        public IGridMetaData GridMeta;
        public List<HEAT.ObjectMatching.Models.SearchDefinition> SearchesList;
        public Dictionary<string, string> RelCards;

        public bool FullTextSearchAvailable;
    }
}
