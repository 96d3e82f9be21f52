/*
 * Helpers for the mobile service layer. They resolve a layout name into its form view, default
 * grid and root tableRef, and they build and split relation names of the form "tableRef.tag". They
 * also rewrite "[link:idField]field" references into "[tableRef.tag]field" references, and map
 * desktop form control categories to mobile control types. Other helpers find field metadata
 * directly or through a related table and pick the form for a child relationship. All logging goes
 * through one shared LogAccess under the MobileLayer subsystem.
 */
using System;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer;
using SaaS.WebUI.ObjectWorkspace;
using System.Collections.Generic;
using SaaS.WebUI.Context;
using System.Web;
using SaaS.Mobile.Model.Metadata;
using ServiceManager.Logging;

namespace SaaS.WebUI.ServiceAPI.Mobile
{
    public static class MobileUtils
    {
        /// <summary>
        /// LayoutMetaData.Name to identify no object in view. This value is used to initialize view package without object content.
        /// </summary>
        public const string NullObjectId = "(newsrv)";

        /// <summary>
        /// Prefix of a link field reference shaped like "[link:&lt;id field ref&gt;]&lt;field
        /// name&gt;", as parsed by GetLinkRelationName.
        /// </summary>
        public const string LinkMark = "[link:";

        /// <summary>
        /// One static logger instance is shared by every logging overload below.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// The grid name and tableRef produced by the helper are discarded; only the form view data
        /// is returned.
        /// </summary>
        public static FormViewData GetFormViewData(string layoutName, ISessionContext sessionContext)
        {
            FormViewData formViewData;
            string tableRef;
            string gridName;
            GetWorkspaceAndFormViewData(layoutName, sessionContext, out formViewData, out gridName, out tableRef);
            return formViewData;
        }

        /// <param name="tableRef">TableRef of root (may differ from workspace's)</param>
        private static void GetWorkspaceAndFormViewData(string layoutName, ISessionContext sessionContext, out FormViewData formViewData, out string gridName, out string tableRef)
        {
            var layoutMeta = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
            tableRef = layoutMeta.TableRef;

            // The layout data and the grid name both come from the layout's default list view.
            var lvMeta = WorkspaceDef.FindDefaultListView(layoutMeta);

            gridName = lvMeta.GridName;

            var layoutData = WorkspaceDef.GetLayoutData(layoutMeta, lvMeta);

            var loadedChildPanels = new Dictionary<string, bool>();

            string targetFormName;
            // TryGetValue leaves targetFormName null when the root tableRef has no entry, which
            // triggers the fallback below.
            layoutData.editRecordViews.TryGetValue(tableRef, out targetFormName);

            if (string.IsNullOrEmpty(targetFormName))
            {
                //Only one form name is in the dictionary. And that is the target form.
                targetFormName = layoutData.editRecordViews.First().Value;
            }

            // The child panel dictionary passed here is new and empty, so no panels are marked as
            // already loaded.
            formViewData = WorkspaceDef.FindFormViewData(layoutName, targetFormName,
                MobileUtils.NullObjectId, false, loadedChildPanels, sessionContext); 
        }

        public static string GetRelationName(string tableRef, string relationshipTag)
        {
            // Example: tableRef "Orders" and tag "Lines" give "Orders.Lines". ParseRelationName
            // reverses this.
            return tableRef + "." + relationshipTag;
        }

        public static void ParseRelationName(string relationshipName, out string tableRef, out string relationshipTag)
        {
            // The split is at the last dot, so a tableRef that itself contains dots survives. For
            // example, "a.b.c" gives tableRef "a.b" and tag "c". A name with no dot throws
            // ArgumentException.
            int index = relationshipName.LastIndexOf('.');
            if (index < 0)
            {
                throw new ArgumentException("relationName");
            }

            tableRef = relationshipName.Substring(0, index);
            relationshipTag = relationshipName.Substring(index + 1);
        }

        /// <summary>
        /// Reads the layout's views directly and uses the first Form view and the first List view.
        /// A missing layout or a missing view raises MobileMetaDataNotFoundException naming what
        /// was not found.
        /// </summary>
        public static void GetWorkspaceAndFormViewData2(
            string currentLayoutName,
            ISessionContext sessionContext,
            out IFormViewMetaData formViewMetaData,
            out string gridName,
            out string tableRef)
        {
            ILayoutMetaData layoutMeta = Meta.Readonly.Get<ILayoutMetaData>(currentLayoutName, sessionContext);
            if (layoutMeta == null)
                throw new MobileMetaDataNotFoundException("Layout", currentLayoutName);

            tableRef = layoutMeta.TableRef;

            formViewMetaData = (IFormViewMetaData)layoutMeta.Views.FirstOrDefault(v => v.Type == LayoutViewType.Form);
            if (formViewMetaData == null)
                throw new MobileMetaDataNotFoundException("Form view for layout", currentLayoutName);

            var listMetaData = (IListViewMetaData)layoutMeta.Views.FirstOrDefault(v => v.Type == LayoutViewType.List);
            if (listMetaData == null)
                throw new MobileMetaDataNotFoundException("List view for layout", currentLayoutName);

            gridName = listMetaData.GridName;

        }

        public static bool TryConvertLinkFieldRef(string fieldRef, ITableMetaData table, out string linkFieldRef, ISessionContext context)
        {
            // Only references that start with LinkMark are rewritten. For example,
            // "[link:CustomerId]Name" becomes "[Customer.Tag]Name", where Customer.Tag is the
            // relation found by GetLinkRelationName. Other references return false with a null
            // output.
            if (fieldRef.StartsWith(LinkMark))
            {
                string shortFieldName;
                string relationName = GetLinkRelationName(fieldRef, table, context, out shortFieldName);
                linkFieldRef = '[' + relationName + ']' + shortFieldName;
                return true;
            }
            else
            {
                linkFieldRef = null;
                return false;
            }
            
        }

        public static string GetLinkRelationName(string fieldRef, ITableMetaData table, ISessionContext context, out string shortFieldName)
        {
            // Trace for "[link:CustomerId]Name": LinkMark has length 6, and the last ']' is at
            // index 16. Substring(6, 10) yields "CustomerId", and the text after the bracket,
            // "Name", becomes shortFieldName.
            int linkEnd = fieldRef.LastIndexOf(']');
            string linkIdFieldRef = fieldRef.Substring(LinkMark.Length, linkEnd - LinkMark.Length);
            shortFieldName = fieldRef.Substring(linkEnd + 1);

            // The id field's link metadata names the linked table and its id field. The
            // relationships of this table keyed on that foreign key are then searched, and the
            // first one is used, so at least one must exist.
            var linkMeta = table.Fields[linkIdFieldRef].Link;
            var relationList = table.FindRelationshipsByForeignKey(context, linkMeta.LinkTableRef, linkMeta.LinkIdFieldRef);
            var relation = relationList.FirstOrDefault();
            string relationName = linkMeta.LinkTableRef + '.' + relation.Tag;
            return relationName;
        }

        /// <summary>
        /// Returns true when the category can be shown on mobile and false when it cannot.
        /// Categories with a mapping set controlType accordingly. Categories returning true without
        /// a mapping, and every category returning false, keep the default Text set before the
        /// switch. Any category not listed throws NotSupportedException.
        /// </summary>
        public static bool ConvertControlCategoryToMobileControlType(FormControlCategory formControlCategory, out ControlType controlType)
        {
            controlType = ControlType.Text;
            switch (formControlCategory)
            {
                case FormControlCategory.None:
                case FormControlCategory.Label:
                case FormControlCategory.Image:
                    controlType = ControlType.Label;
                    return true;
                case FormControlCategory.HtmlMemo:
                case FormControlCategory.HtmlMemoEditor:
                    controlType = ControlType.HtmlField;
                    return true;
                case FormControlCategory.Date:
                    controlType = ControlType.Date;
                    return true;
                case FormControlCategory.DateDropDown:
                case FormControlCategory.DateFixedDropDown:
                    controlType = ControlType.DateTime;
                    return true;
                case FormControlCategory.HyperLink:
                    controlType = ControlType.Separator;
                    return true;
                case FormControlCategory.Int:
                    controlType = ControlType.Number;
                    return true;
                case FormControlCategory.Boolean:
                    controlType = ControlType.Boolean;
                    return true;
                case FormControlCategory.Link:
                    controlType = ControlType.LinkFieldSelector;
                    return true;
                case FormControlCategory.Currency:
                    controlType = ControlType.Currency;
                    return true;
                case FormControlCategory.DropDownRecordList:
                case FormControlCategory.IntDropDown:
                case FormControlCategory.PhoneFull:
                case FormControlCategory.Radio:
                case FormControlCategory.Header:
                case FormControlCategory.Page:
                case FormControlCategory.GridView:
                case FormControlCategory.BarGraphWizardProfile:
                case FormControlCategory.BarGraphWizardReservoir:
                case FormControlCategory.BarGraphWizardMaxMinPercent:
                case FormControlCategory.BarGraphWizardDynMaxMinPercent:
                case FormControlCategory.BarGraphWizardDynMaxMinPercentNumbers:
                    return true;
                case FormControlCategory.Combobox:
                case FormControlCategory.ComboboxList:
                case FormControlCategory.ListLookup:
                case FormControlCategory.Calendar:
                case FormControlCategory.DataGrid:
                case FormControlCategory.FileAttachment:
                case FormControlCategory.FixableHtml:
                case FormControlCategory.FullyEditableTreeView:
                case FormControlCategory.MultiSelectTreeView:
                    return false;
                case FormControlCategory.ListBox:
                    return false;
                default:
                    throw new NotSupportedException("FormControlCategory " + formControlCategory + " is not supported.");
            }
        }

        /// <summary>
        /// Tries the full reference on the table first. If that fails, TryParseIdentifier strips
        /// the relation specifier from fieldName through ref and yields the relation name. The
        /// remaining field name is then looked up on the related table named by that relation. The
        /// result is null when neither lookup matches.
        /// </summary>
        public static IFieldMetaData GetFieldMeta(string fullFieldRef, ITableMetaData table, ISessionContext sessionContext)
        {
            IFieldMetaData fieldMeta = null;
            string fieldName = fullFieldRef;
            if (!table.Fields.TryGetValue(fieldName, out fieldMeta))
            {
                string relationName = null;
                if (RelatedTableSpecifier.TryParseIdentifier(ref fieldName, out relationName))
                {
                    string relTableRef, relRelationshipTag;
                    SaaS.WebUI.ServiceAPI.Mobile.MobileUtils.ParseRelationName(relationName, out relTableRef, out relRelationshipTag);
                    Meta.Readonly.Get<ITableMetaData>(relTableRef, sessionContext).Fields.TryGetValue(fieldName, out fieldMeta);
                }
            }
            return fieldMeta;
        }
 
        /// <summary>
        /// Convenience overload that discards the tableRef and relationship tag outputs.
        /// </summary>
        public static string GetFormNameFromIdentifier(string layoutName, string relationshipName, ISessionContext sessionContext)
        {
            string tableRef, relationshipTag;
            return GetFormNameFromIdentifier(layoutName, relationshipName, sessionContext, out tableRef, out relationshipTag);
        }

        /// <summary>
        /// Without a relationship name, returns the layout form view's MainFormName, and tableRef
        /// stays the layout's root tableRef. With one, both tableRef and relationshipTag are
        /// replaced by the parsed relation name, and the child panel matching both values supplies
        /// the form.
        /// </summary>
        public static string GetFormNameFromIdentifier(string layoutName, string relationshipName, ISessionContext sessionContext, out string tableRef, out string relationshipTag)
        {
            IFormViewMetaData formViewMetaData;
            string gridName;
            GetWorkspaceAndFormViewData2(layoutName, sessionContext, out formViewMetaData, out gridName, out tableRef);

            string currentFormName = formViewMetaData.MainFormName;
            relationshipTag = null;
            if (!String.IsNullOrEmpty(relationshipName))
            {
                MobileUtils.ParseRelationName(relationshipName, out tableRef, out relationshipTag);
                // Copies are needed because C# lambdas cannot capture out parameters.
                string localTableRef = tableRef;
                string localRelationshipTag = relationshipTag;
                IFormViewChildPanelMetaData childPanelMetaData = formViewMetaData.ChildPanels
                    .FirstOrDefault(cp => cp.TableRef == localTableRef && cp.RelationshipTag == localRelationshipTag);
                if (childPanelMetaData == null)
                    throw new MobileMetaDataNotFoundException("Child panel for relationship", relationshipName);

                string form = null;
                // TryParseIdentifier may strip a specifier from tableRef through ref. That reduced
                // tableRef is the key into MainForms and is also what the caller receives.
                RelatedTableSpecifier.TryParseIdentifier(ref tableRef, out form);
                currentFormName = childPanelMetaData.MainForms[tableRef];
            }
            return currentFormName;
        }

        public static void LogError(string message, ISessionContext sessionContext)
        {
            // Every logging overload ends in the four-argument LogError, which picks the level.
            LogError(message, null, sessionContext);
        }

        public static void LogServiceException(Exception ex, ISessionContext sessionContext)
        {
            string messagePrefix = null;
            if (HttpContext.Current != null)
            {
                // When the URL resolves to null, the null-conditional makes the prefix just "
                // failed.". Outside an HTTP request, the prefix stays null.
                messagePrefix = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(HttpContext.Current).Request)?.ToString() + " failed.";
            }
            LogError(messagePrefix, ex, sessionContext);
        }

        public static void LogError(string message, Exception ex, ISessionContext sessionContext)
        {
            LogError(message, ex, LogLevel.Error, sessionContext);
        }

        public static void LogInfo(string message, ISessionContext sessionContext)
        {
            // Despite going through LogError, this call writes at Info level.
            LogError(message, null, LogLevel.Info, sessionContext);
        }

        public static void LogError(string message, Exception ex, LogLevel severity, ISessionContext sessionContext)
        {
            // Each level maps to the matching LogAccess method with the MobileLayer subsystem. A
            // level not listed here writes nothing.
            switch (severity)
            {
                case LogLevel.Debug:
                    _logger.LogDebug(SubSystemID.MobileLayer, LoggingContext.FromSessionContext(sessionContext), ex, message);
                    break;
                case LogLevel.Info:
                    _logger.LogInfo(SubSystemID.MobileLayer, LoggingContext.FromSessionContext(sessionContext), ex, message);
                    break;
                case LogLevel.Warning:
                    _logger.LogWarn(SubSystemID.MobileLayer, LoggingContext.FromSessionContext(sessionContext), ex, message);
                    break;
                case LogLevel.Error:
                    _logger.LogError(SubSystemID.MobileLayer, LoggingContext.FromSessionContext(sessionContext), ex, message);
                    break;
                case LogLevel.Fatal:
                    _logger.LogFatal(null, SubSystemID.MobileLayer, LoggingContext.FromSessionContext(sessionContext), ex, message);
                    break;
            }
        }
    }
}
