/*
 * Turns stored business-object layout metadata into lists, JSON definitions for the layout
 * designer, clones and deletions. LoadLayoutDef fetches a writable copy of a layout, wraps its
 * toolbar and child-panel expressions in ProcessExpressions, and round-trips it through JSON into
 * nested dictionaries. PrepareLayoutDef and PrepareLayoutModalForms then edit those dictionaries
 * in place: they normalise view types, resolve child-panel relationships and move entries that
 * point at missing or module-disabled objects into "Hidden…" keys. CloneLayout renames a writable
 * copy inside one transaction, and can deep-clone the grid and forms through helpers that share
 * one list of cloned form names. DeleteLayout runs ValidateLayoutDeletion and a permission check
 * before it deletes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using System.Data.SqlClient;
using static DataLayer.QuerySyntax;
using SaaS.WebUI.AdminUI.Controllers;
using JsonReadWrite;
using HEAT.ObjectMatching.Repositories;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Services;
using DataLayer.MetaData.ReverseIndex;
using System.Globalization;
using HEAT.ObjectMatching.Controllers;
using SaaS.Shared.Collections.Extensions;
using System.Collections.Concurrent;
using DataLayer.Designers;
using DataLayer.Expressions;
using SaaS.Shared;
using System.Web;
using DataLayer.Modularization;
using DataLayer.Modularization.ObjectMetadataSyncReview;
using SaaS.WebUI.AdminUI.Controllers.BusinessObjectLayouts;

namespace SaaS.WebUI.AdminUI.Controllers
{
    static partial class BusinessObjectLayoutController
    {
        #region layouts
        /// <summary>Return list of recently modified layouts.</summary>
        /// <param name="top">Maximum number of layouts to include.</param>
        /// <param name="session">Session context.</param>
        /// <returns>List of recently modified layouts.</returns>
        public static IEnumerable<BusinessObjectLayout> GetRecentlyModifiedLayouts(string tableRef, int top, ISessionContext session)
        {
            // Capacity is reserved only for a positive limit; zero or a negative value means no
            // limit, and the list grows as needed.
            List<BusinessObjectLayout> result = top > 0 ? new List<BusinessObjectLayout>(top) : new List<BusinessObjectLayout>();
            // Every record is copied into the in-memory result inside this using block, so the
            // ordering returned at the end runs over the list and not over the query.
            using (IConnection connection = new Connection(session))
            {
                Table t = new Table("Bradalin_def_businessobjectlayouts");
                Query s = new Query { Connection = connection };
                s.AddTable(t);
                // Only these five columns are read, so every other property of each returned item
                // keeps its default value.
                s.AddFields("Name", "LastModified", "TableRef", "ModifiedBy", "IsBradalinOwned");

                // Sorting newest first and then applying Top makes the query return the most
                // recently modified rows.
                s.AddOrderBy((Record r) => r.tf["LastModified"], MetaDataDefinition.OrderByDirection.Descending);
                // Top is set only for a positive limit; otherwise every layout row is read.
                if (top > 0)
                    s.Top = top;
                foreach (Record layout in s)
                {
                    // The ownership flag column can be null, and a null is read as false instead
                    // of being passed to FetchBool.
                    BusinessObjectLayout item = new BusinessObjectLayout { Name = (string)layout.tf["Name"], lastModDateTime = (DateTime)layout.tf["LastModified"], TableRef = (string)layout.tf["TableRef"],
                    ModifiedBy = (string)layout.tf["ModifiedBy"], IsBradalinOwned = !layout.tf["IsBradalinOwned"].IsNull() ? layout.tf["IsBradalinOwned"].FetchBool() : false};
                    // The module filter runs after the rows are limited, so layouts whose business
                    // object is disabled are dropped from the newest set. This can return fewer
                    // than top items.
                    if (!ModuleMetaDataFilter.Instance.IsDisabledObject(item.TableRef, session))
                        result.Add(item);
                }
                // The kept items are re-sorted ascending by last-modified time. With top = 3 and
                // rows dated day 5, 4 and 3, the query yields 5, 4, 3 and this returns 3, 4, 5.
                return result.OrderBy(x => x.lastModDateTime);
            }
        }

        /// <summary>
        /// This overload reads from read-only metadata instead of querying the table. It keeps
        /// layouts whose mobile flag matches and whose business object is not disabled, with no
        /// count limit, ordered oldest first.
        /// </summary>
        public static IQueryable<BusinessObjectLayout> GetRecentlyModifiedLayouts(bool isMobile, ISessionContext session)
        {
            var result = Meta.Readonly.GetAll<ILayoutMetaData>(session)
                .Where(l => l.IsMobile == isMobile && !ModuleMetaDataFilter.Instance.IsDisabledObject(l.TableRef, session))
                .Select(layout => new BusinessObjectLayout
                {
                    Name = layout.Name,
                    TableRef = layout.TableRef,
                    DefaultViewName = layout.DefaultViewName,
                    lastModDateTime = layout.LastModified,
                    IsBradalinOwned = layout.IsBradalinOwned,
                    ModifiedBy = layout.ModifiedBy
                }).OrderBy(x => x.lastModDateTime);

            // ToList runs the filtering and projection once, now, with the current session, and
            // AsQueryable wraps the in-memory result.
            return result.ToList().AsQueryable();
        }
        /// <summary>Add role to item</summary>
        private static void AddRole(List<BusinessObjectLayoutListItem> result, string layoutName, IRoleWindowOptions roleWindowOption,
            ISessionContext session)
        {
            // Appends the display name of the option's role to the Roles text of the list item
            // named layoutName. Successive calls with roles "Admin" and "Analyst" give "Admin,
            // Analyst".
            try
            {
                // Only the first item with a matching name is updated, and an unknown name changes
                // nothing.
                BusinessObjectLayoutListItem item = result.FirstOrDefault(i => i.Name == layoutName);
                if (item == null)
                    return;

                // Any exception from the lookup or from the option is caught below, so the item
                // keeps whatever roles it already had.
                String roleDisplayName = UserInterfaceController.GetRoleDisplayName(roleWindowOption.RoleID, session);
                if (String.IsNullOrEmpty(item.Roles))
                    item.Roles = roleDisplayName;
                else
                    item.Roles += String.Format(", {0}", roleDisplayName);
            }
            catch (Exception)
            {
                // don't show role, no point to break the entire function because of such small thing - especially those that shown on fallback screen
            }
        }

        #region LayoutMetaData

        /// <summary>
        /// Checks that the business object exists before loading the layout, then wraps the layout
        /// JSON with the table's group-base flag, its reference and its designer name.
        /// </summary>
        public static object LoadTableLayoutDef(string layoutName, string tableRef, ISessionContext session)
        {
            ITableMetaData tm = Meta.Readonly.Get<ITableMetaData>(tableRef, session);
            // A missing business object throws before any layout lookup, whatever the value of
            // throwError.
            if (tm == null)
            {
                throw new ApplicationException("No such business object exists.");
            }

            // The result is an anonymous object with the properties json, isBasedOnGroupTable,
            // tableRef and tableDisplayName.
            return new { json = LoadLayoutDef(layoutName, tableRef, session), isBasedOnGroupTable = tm.IsGroupBase(), tableRef, tableDisplayName = tm.DesignerName };
        }

        /// <summary>
        /// Returns layout definition as json for layout name passed
        /// Used to call when frontend needs json for "LayoutJson" property region, to send it to server
        /// It used to more common function calls which use MetaData objects inside.
        /// </summary>
        /// <returns>Layout definition as json</returns>
        public static string LoadLayoutDef(string layoutName, string tableRef, ISessionContext session, bool throwError = true)
        {
            // The read-only lookup only tests whether the layout exists and supplies LastModified.
            // tableRef is used only in the error message and not to find the layout.
            ILayoutMetaData layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, session);

            if (layout == null)
            {
                // With throwError false a missing layout gives null instead of an exception.
                if (throwError)
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture, "Can't find layout {0} for business object {1}.", layoutName,
                                      tableRef));
                }

                return null;
            }

            // ProcessExpressions replaces the expression properties on this writable object, not
            // on the read-only one fetched above.
            LayoutMetaData writableLayout = Meta.Writable.Get<LayoutMetaData>(layoutName, session);

            ProcessExpressions(writableLayout, session);
            // Serialising and parsing back turns the metadata into nested dictionaries and lists,
            // which the two Prepare methods below edit by key.
            var def = JsonObject.JsonToDictionary(JsonObject.ObjectToJson(writableLayout));
            // The read-only layout's LastModified overwrites whatever the serialised copy holds
            // under that key.
            def["LastModified"] = layout.LastModified;

            // Both calls change def in place; the view and child-panel processing runs before the
            // modal-form filtering.
            PrepareLayoutDef(def, session);
            PrepareLayoutModalForms(def, session);

            return JsonObject.DictionaryToJson(def);
        }

        /// <summary>
        /// Walks every view's toolbar and, for form views, each child panel's four expression
        /// properties and toolbar. Every non-null expression is replaced with a
        /// DesignerExpressionMetaData built from it and the session, before serialisation.
        /// </summary>
        private static void ProcessExpressions(LayoutMetaData layout, ISessionContext sessionContext)
        {
            for (int v = 0; v < layout.Views.Count; v++)
            {
                var view = layout.Views[v];

                if (view.Toolbar != null)
                {
                    for (int i = 0; i < view.Toolbar.Count; i++)
                    {
                        PrepareToolbarItem(sessionContext, view.Toolbar[i]);
                    }
                }

                // Only form views carry child panels, so list views stop after their toolbar.
                var fView = view as FormViewMetaData;

                if (fView != null)
                {
                    // ChildPanels is read without a null check, so a form view must have a
                    // non-null collection here.
                    for (int p = 0; p < fView.ChildPanels.Count; p++)
                    {
                        var item = fView.ChildPanels[p];
                        
                        if (item.GridFilterCondition != null)
                        {
                            item.GridFilterCondition = new DesignerExpressionMetaData(item.GridFilterCondition, sessionContext);
                        }

                        if (item.SearchCondition != null)
                        {
                            item.SearchCondition = new DesignerExpressionMetaData(item.SearchCondition, sessionContext);
                        }

                        if (item.HiddenExpression != null)
                        {
                            item.HiddenExpression = new DesignerExpressionMetaData(item.HiddenExpression, sessionContext);
                        }

                        if (item.InitiallyVisible != null)
                        {
                            item.InitiallyVisible = new DesignerExpressionMetaData(item.InitiallyVisible, sessionContext);
                        }
                        if (item.Toolbar != null)
                        {
                            for (int i = 0; i < item.Toolbar.Count; i++)
                            {
                                PrepareToolbarItem(sessionContext, item.Toolbar[i]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null items are skipped. Submenus are handled by recursion, so toolbar menus nested to
        /// any depth get their disabled and hidden expressions wrapped.
        /// </summary>
        private static void PrepareToolbarItem(ISessionContext sessionContext, ObjectToolbarItemMetaData toolbar)
        {
            if (toolbar == null) return;
            if (toolbar.DisabledExpression != null)
            {
                toolbar.DisabledExpression = new DesignerExpressionMetaData(toolbar.DisabledExpression, sessionContext);
            }

            if (toolbar.HiddenExpression != null)
            {
                toolbar.HiddenExpression = new DesignerExpressionMetaData(toolbar.HiddenExpression, sessionContext);
            }

            if (toolbar.Submenu != null)
            {
                for (int i = 0; i < toolbar.Submenu.Count; i++)
                {
                    PrepareToolbarItem(sessionContext, toolbar.Submenu[i]);
                }
            }
        }

        /// <summary>
        /// Creates a layout named newName from originalName by renaming a writable copy of the
        /// original and inserting it. With deepClone the list view's grid and its forms are copied
        /// under names suffixed with newName.
        /// </summary>
        public static ILayoutMetaData CloneLayout(
            string originalName, string newName, bool deepClone, bool groupObjectDeepClone, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // The name collision check runs before the transaction starts and throws a
                // user-facing exception when newName is already taken.
                if (Meta.Readonly.Get<LayoutMetaData>(newName, sessionContext) != null)
                {
                    throw new Exceptions.UserInterfaceException(S._E(string.Format("Layout with the name {0} already exists.", newName)));
                }

                // Reading the original, cloning the grid and forms, inserting the layout and
                // updating the table all use this connection, and Commit is reached only if every
                // step succeeds.
                var txn = connection.StartTransaction();

                // The copy is fetched on the transaction's connection; renaming and inserting it
                // creates the clone, and the original row is not updated here.
                var layout = Meta.Writable.Get<LayoutMetaData>(originalName, sessionContext, connection);
                var tableRef = layout.TableRef;

                layout.Name = newName;

                // Without deepClone the clone keeps referencing the original grid and forms.
                if (deepClone)
                {
                    // One list is shared by all the cloning helpers, so a form referenced from
                    // several places is copied once and every reference is pointed at that copy.
                    var clones = new List<string>();
                    DeepCloneLayout(layout, newName, groupObjectDeepClone, clones, sessionContext, connection);
                }
                // Permissions are cleared before insert, so the clone does not carry the original
                // layout's permission settings.
                layout.Permissions = null;
                Meta.Writable.Insert(layout, sessionContext, connection);
                // The owning business object's metadata is re-saved on the same connection, inside
                // the same transaction as the insert.
                var table = Meta.Readonly.Get<TableMetaData>(tableRef, sessionContext, connection);
                Meta.Writable.Update(table, sessionContext, connection);

                txn.Commit();

                // The returned object is the renamed writable copy that was inserted.
                return layout;
            }
        }

        /// <param name="groupObjectDeepClone">Whether theforms clone of group tables base should be deep cloned.</param>
        private static void DeepCloneLayout(LayoutMetaData layoutMeta, string nameSuffix, bool groupObjectDeepClone, ICollection<string> clonedForms, 
            ISessionContext sessionContext, IConnection connection)
        {
            // The first list view is used, and its grid name is read without a null check, so the
            // layout must contain a list view.
            var listView = layoutMeta.Views.Where(v => v is ListViewMetaData).Cast<ListViewMetaData>().FirstOrDefault();
            // The suffix is the new layout name: grid "G" cloned for layout "L2" becomes "G.L2",
            // and the list view is repointed at it.
            var gridMeta = AppDesignCtrl.CloneGrid(listView.GridName, listView.GridName + "." + nameSuffix, sessionContext, connection);
            listView.GridName = gridMeta.Name;
            // When groupObjectDeepClone is false, the list view's single preview form is cloned,
            // and only preview forms and form views whose object matches the layout's TableRef are
            // cloned. The others keep their original names.
            if (!groupObjectDeepClone)
            {
                if (!string.IsNullOrEmpty(listView.PreviewFormName))
                {
                    var formName = listView.PreviewFormName + "." + nameSuffix;
                    CloneFormIfNotCloned(listView.PreviewFormName, formName, clonedForms, sessionContext, connection);
                    listView.PreviewFormName = formName;
                }
                ClonePreviewForms(listView.PreviewForms, nameSuffix, clonedForms, layoutMeta.TableRef, sessionContext, connection);
                CloneFormViews(layoutMeta.Views.Where(v => v is FormViewMetaData).Cast<FormViewMetaData>(), nameSuffix, clonedForms, layoutMeta.TableRef, sessionContext, connection);
                return;
            }
            // When groupObjectDeepClone is true, the overloads that pass a null tableRef clone
            // every preview form and form view whatever its object. The single PreviewFormName is
            // not cloned on this path.
            ClonePreviewForms(listView.PreviewForms, nameSuffix, clonedForms, sessionContext, connection);
            CloneFormViews(layoutMeta.Views.Where(v => v is FormViewMetaData).Cast<FormViewMetaData>(), nameSuffix, clonedForms, sessionContext, connection);
        }

        /// <summary>
        /// Passes a null tableRef, which makes the full overload clone every preview form.
        /// </summary>
        private static void ClonePreviewForms(
            IEnumerable<ListViewFormItem> previewForms, string suffixName, ICollection<string> clonedForms,			
            ISessionContext sessionContext, IConnection connection)
        {
            ClonePreviewForms(previewForms, suffixName, clonedForms, null, sessionContext, connection);
        }

        private static void ClonePreviewForms(
            IEnumerable<ListViewFormItem> previewForms, string suffixName, ICollection<string> clonedForms, string tableRef,
            ISessionContext sessionContext, IConnection connection)
        {
            // A null collection is skipped silently, while a null suffix throws, because it would
            // produce names like "Form.".
            if (previewForms == null)
                return;

            if (suffixName == null)
            {
                throw new ArgumentNullException("suffixName");
            }

            // With a table reference, only preview forms whose objectId equals it exactly are
            // cloned.
            foreach (var form in string.IsNullOrEmpty(tableRef) ? previewForms : previewForms.Where(pf => pf.objectId == tableRef))
            {
                // The reference is rewritten even when the copy already exists in clonedForms, so
                // duplicates end up pointing at the same clone.
                var name = form.Form + "." + suffixName;
                CloneFormIfNotCloned(form.Form, name, clonedForms, sessionContext, connection);
                form.Form = name;
            }
        }

        /// <summary>
        /// Passes a null tableRef, which makes the full overload clone every form view.
        /// </summary>
        private static void CloneFormViews(
            IEnumerable<FormViewMetaData> formViews, string suffixName, ICollection<string> clonedForms, 			
            ISessionContext sessionContext, IConnection connection)
        {
            CloneFormViews(formViews, suffixName, clonedForms, null, sessionContext, connection);
        }

        private static void CloneFormViews(
            IEnumerable<FormViewMetaData> formViews, string suffixName, ICollection<string> clonedForms, string tableRef,
            ISessionContext sessionContext, IConnection connection)
        {
            if (formViews == null)
                return;

            if (suffixName == null)
            {
                throw new ArgumentNullException("suffixName");
            }

            // With a table reference, only form views whose TableRef equals it are cloned.
            foreach (var formView in string.IsNullOrEmpty(tableRef) ? formViews : formViews.Where(fv => fv.TableRef == tableRef))
            {
                string name = formView.MainFormName + "." + suffixName;
                // The main form becomes "<form>.<suffix>" and is copied at most once per clone
                // operation.
                CloneFormIfNotCloned(formView.MainFormName, name, clonedForms, sessionContext, connection);
                formView.MainFormName = name;

                // Child panels are processed after the main form, and a panel form already copied
                // as a main form is only repointed.
                CloneFormChildPanels(formView, suffixName, clonedForms, sessionContext, connection);

            }
        }

        /// <summary>
        /// Copies the main forms of child panels that show the form view's own object. Panels of
        /// related objects keep their original forms.
        /// </summary>
        private static void CloneFormChildPanels(FormViewMetaData formViewMeta, string nameSuffix, ICollection<string> clonedForms, ISessionContext sessionContext, IConnection connection)
        {
            if (formViewMeta == null || formViewMeta.ChildPanels == null || formViewMeta.ChildPanels.Count == 0)
                return;

            // String.Equals is ordinal and case-sensitive, so table references that differ only in
            // case do not match.
            formViewMeta.ChildPanels.Where(cp => String.Equals(cp.TableRef, formViewMeta.TableRef)).ForEach(cp =>
            {
                // The loop runs over a snapshot because it writes new values into MainForms while
                // iterating.
                foreach (var kvp in cp.MainForms.ToList())
                {
                    var name = kvp.Value + "." + nameSuffix;
                    CloneFormIfNotCloned(kvp.Value, name, clonedForms, sessionContext, connection);
                    cp.MainForms[kvp.Key] = name;
                }
            });
        }

        private static void CloneFormIfNotCloned(string originalFormName, string formName, ICollection<string> clonedForms, 
            ISessionContext sessionContext, IConnection connection)
        {
            // A null source or target name does nothing, which covers views without a preview form
            // or main form.
            if (originalFormName == null || formName == null)
                return;

            // A null list is replaced by a local one, so duplicate detection then covers only this
            // call.
            if (clonedForms == null)
                clonedForms = new List<string>();

            // Duplicates are detected by target name, so two references to the same source with
            // the same suffix produce one copy.
            if (clonedForms.Contains(formName))
                return;

            // The name is recorded only after CloneForm returns, so a failed clone is not marked
            // as done.
            AppDesignCtrl.CloneForm(originalFormName, formName, sessionContext, connection);
            clonedForms.Add(formName);
        }

        /// <summary>
        /// returns the iterator of string follows the patern:
        ///  '' -> ' a' -> ' b'. ... -> ' z' -> ' aa' -> ' ab' ...
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string NextStringIterator(string s)
        {
            // A null or empty input starts the sequence at " a".
            if (string.IsNullOrEmpty(s))
                return " a";

            var lastChar = s[s.Length - 1];

            //follow '-> ' z' -> ' aa''
            if (lastChar == 'z')
            {
                return " aa";
            }

            //follow other cases
            var ascIIOfChar = (char)(lastChar + (char)1);
            // Every other input has its last character advanced by one code point, so " a" gives "
            // b" and " ab" gives " ac".
            return s.Substring(0, s.Length - 1) + ascIIOfChar;
        }
        #endregion LayoutMetaData

        /// <summary>
        /// Moves each modal-form entry whose CreationForm or EditForm names a form that cannot be
        /// found, or whose business object is disabled, from ModalForms into a new HiddenModalForms
        /// dictionary.
        /// </summary>
        private static void PrepareLayoutModalForms(Dictionary<string, object> def, ISessionContext sessionContext)
        {
            var hiddenModalForms = new Dictionary<string, object>();
            // The ModalForms key must exist, because the indexer throws otherwise, but its value
            // may be null.
            if (def["ModalForms"] != null)
            {
                foreach (var kvp in (Dictionary<string, object>)def["ModalForms"])
                {
                    var modalForm = kvp.Value as Dictionary<string, object>;
                    // Entries that are not dictionaries are neither checked nor hidden.
                    if (modalForm != null)
                    {
                        if (modalForm.ContainsKey("CreationForm") && !string.IsNullOrWhiteSpace((string)modalForm["CreationForm"]))
                        {
                            var cMeta = Meta.Readonly.Get<IFormMetaData>((string)modalForm["CreationForm"], sessionContext);
                            if (cMeta == null)
                            {
                                // continue skips the EditForm check; otherwise a second Add with
                                // the same key would throw.
                                hiddenModalForms.Add(kvp.Key, kvp.Value); continue;
                            }
                            if (ModuleMetaDataFilter.Instance.IsDisabledObject(cMeta.TableRef, sessionContext))
                            {
                                hiddenModalForms.Add(kvp.Key, kvp.Value); continue;
                            }
                        }
                        if (modalForm.ContainsKey("EditForm") && !string.IsNullOrWhiteSpace((string)modalForm["EditForm"]))
                        {
                            var eMeta = Meta.Readonly.Get<IFormMetaData>((string)modalForm["EditForm"], sessionContext);
                            if (eMeta == null)
                            {
                                // The else-if chain adds each entry at most once for its edit
                                // form.
                                hiddenModalForms.Add(kvp.Key, kvp.Value);
                            }
                            else if (ModuleMetaDataFilter.Instance.IsDisabledObject(eMeta.TableRef, sessionContext))
                            {
                                hiddenModalForms.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }
                }
            }
            // Removal happens after the loop, since removing keys from ModalForms while
            // enumerating it would throw.
            foreach (var kvp in hiddenModalForms.Keys)
            {
                ((Dictionary<string, object>)def["ModalForms"]).Remove(kvp);
            }
            // HiddenModalForms is written even when empty, so callers can rely on the key being
            // present.
            def["HiddenModalForms"] = hiddenModalForms;
        }

        /// <summary>
        /// Normalises every view in the serialised layout. Toolbar actions with missing quick
        /// actions move to HiddenToolbar. For form views it also resolves each child panel's
        /// related table, relationship name and display mode, hides panels of disabled objects, and
        /// annotates rollup chains.
        /// </summary>
        private static void PrepareLayoutDef(Dictionary<string, object> def, ISessionContext sessionContext)
        {
            // These are the integer codes that the strings "ListView" and "FormView" are converted
            // to.
            const int TYPE_LISTVIEW = 1;
            const int TYPE_FORMVIEW = 2;

            foreach (Dictionary<string, object> view in (List<object>)def["Views"])
            {
                object viewType = view["Type"];
                int viewTypeInt;

                // An integer type is kept, a recognised string is replaced by its code, and
                // anything else throws.
                if (viewType is int)
                {
                    viewTypeInt = (int)viewType;
                }
                else if (viewType is string)
                {
                    string viewTypeStr = (string)view["Type"];

                    if (viewTypeStr == "ListView")
                    {
                        viewTypeInt = TYPE_LISTVIEW;
                    }
                    else if (viewTypeStr == "FormView")
                    {
                        viewTypeInt = TYPE_FORMVIEW;
                    }
                    else
                    {
                        throw new Exception(String.Format("unexpected value for layout view type: {0}, should be ListView or FormView", viewTypeStr));
                    }

                    // replace view type by int (now the view type has been deserialized into an integer on the front end)
                    view["Type"] = viewTypeInt;
                }
                else
                {
                    throw new Exception(String.Format("unexpected type for layout view type: {0}, should be int or string", viewType.GetType()));
                }

                // Collects toolbar items to hide; they are removed only after the loop so the list
                // is not changed while it is being enumerated.
                List<object> viewToolbarDone = new List<object>();

                List<object> toolbar = (List<object>)view["Toolbar"];
                if (toolbar != null)
                {
                    foreach (object tb in toolbar)
                    {
                        // Only dictionary items with Kind "action", in any case, and a string
                        // ActionId are checked; all other items stay in the toolbar.
                        var bomb = tb as System.Collections.IDictionary;
                        if (bomb != null)
                        {
                            var kind = bomb.Contains("Kind") ? bomb["Kind"] as string : null;
                            if (kind != null && kind.Equals("action", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var actionId = bomb.Contains("ActionId") ? bomb["ActionId"] as string : null;
                                if (actionId != null)
                                {
                                    var aMeta = Meta.Readonly.Get<IQuickActionMetaData>(actionId, sessionContext);

                                    // An action whose quick-action metadata cannot be found is
                                    // moved to HiddenToolbar.
                                    if (aMeta == null)
                                    {
                                        viewToolbarDone.Add(tb);
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (var a in viewToolbarDone)
                {
                    ((List<object>)view["Toolbar"]).Remove(a);
                }
                // HiddenToolbar is added only when something was hidden, unlike HiddenChildPanels,
                // which every form view receives.
                if (viewToolbarDone.Count > 0)
                {
                    view["HiddenToolbar"] = viewToolbarDone;
                }

                if (viewTypeInt == TYPE_FORMVIEW)
                {
                    // A form view must have a TableRef key, because the indexer throws when it is
                    // absent.
                    string tableRef = (string)view["TableRef"];

                    string tableDisplay = "";
                    ITableMetaData t = null;
                    // An empty or unknown table leaves t null and the display name empty, so
                    // non-plugin child panels get empty names and mode.
                    if (!string.IsNullOrEmpty(tableRef))
                    {
                        t = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
                        if (t != null)
                        {
                            tableDisplay = t.DesignerName;
                        }
                    }

                    // view.Remove we need to replace "TableRef" with "viewTableRef".
                    // But both may be present in Dictionary for some time. And the front end currently
                    // uses both names to take table name.
                    view.Remove("TableRef");
                    // The table reference moves to viewTableRef and its designer name to
                    // viewTableDisplay.
                    view["viewTableRef"] = tableRef;
                    view["viewTableDisplay"] = tableDisplay;

                    string matchingName = null;
                    if (view.ContainsKey("ObjectMatchingName"))
                    {
                        matchingName = (string)view["ObjectMatchingName"];
                    }
                    // Matching is enabled only when ObjectMatchingName is present and non-empty.
                    view["EnableMatching"] = !string.IsNullOrEmpty(matchingName);

                    List<object> childPanelsDone = new List<object>();

                    // Each panel ends up with TableName, RelationshipDisplayName, RelationshipName
                    // and mode, empty strings by default, unless it is hidden and skipped with
                    // continue.
                    foreach (Dictionary<string, object> cp in (List<object>)view["ChildPanels"])
                    {
                        string name = "";
                        string relationship = "";
                        string displayName = "";
                        string mode = "";
                        var rollupRels = new List<object>();
                        // A missing or null RollupRels leaves an empty list, which later selects
                        // the "To Itself" case.
                        if (cp.ContainsKey("RollupRels") && cp["RollupRels"] != null)
                        {
                            rollupRels = cp["RollupRels"] as List<object>;
                        }

                        // Plugin panels get mode "plugin" and skip relationship resolution. When t
                        // is null, the other panels keep empty values.
                        if (cp.ContainsKey("PluginName") && !string.IsNullOrEmpty(cp["PluginName"] as string))
                        {
                            mode = "plugin";

                        }
                        else if (t != null)
                        {
                            object rel;
                            // Rel2Name is optional, but RelationshipTag is read with the indexer,
                            // so every non-plugin panel on a known table must carry that key.
                            cp.TryGetValue("Rel2Name", out rel);
                            string rel2 = rel as string;
                            string relationshipTag = (string)cp["RelationshipTag"];

                            ITableMetaData subTable = null;
                            // Panels are resolved in this order: an explicit Rel2Name, then a
                            // RelationshipTag, then no rollups as the record itself, and otherwise
                            // a rollup grid.
                            if (rel2 != null)
                            {
                                relationship = rel2;
                                var ps = new ParserStatus();
                                // When the name cannot be parsed into a relationship of t,
                                // rel2Spec is null and the panel is marked invalid below.
                                var rel2Spec = RelatedTableSpecifier.TryMakeRel2(t, rel2, ps);
                                if (rel2Spec != null)
                                {
                                    IRel2MetaData relToItself;
                                    if(t.Rel2.TryGetValue(rel2Spec.Rel2Name, out relToItself))
                                    {
                                        // A panel whose target object is disabled is moved to
                                        // HiddenChildPanels, and continue skips its field writes
                                        // and expression processing.
                                        if (ModuleMetaDataFilter.Instance.IsDisabledObject(relToItself.TableRefThere, sessionContext))
                                        {
                                            childPanelsDone.Add(cp); continue;
                                        }
                                        subTable = Meta.Readonly.Get<ITableMetaData>(relToItself.TableRefThere, sessionContext);
                                        // A relationship with many records on the far side is
                                        // shown as a grid, otherwise as a form.
                                        mode = (relToItself.ThereCardinality == RelationshipCardinality.Many) ? "grid" : "form";
                                    }
                                }

                                if (subTable != null)
                                {
                                    // relationship that has been explicitly selected by name
                                    cp["TableRef"] = subTable.TableRef;
                                }
                                else
                                {
                                    // An unresolved relationship puts an upper-cased message in
                                    // place of the relationship name, and the mode "invalid" marks
                                    // the panel.
                                    relationship = S._S("Relationship is not found").ToUpper();
                                    mode = "invalid";
                                }
                            }
                            else if (relationshipTag != null)
                            {
                                // child panels with relationship tag still need table ref to be filled in on client side
                                // (now these child panels are read only however)
                                string tableRefFieldValue = (string)cp["TableRef"];
                                // The copy is parsed by reference. backupTableRef then holds the
                                // table part, used for the module check and lookup, while
                                // tableRefFieldValue keeps the full value for
                                // FindChildRelationship.
                                string backupTableRef = tableRefFieldValue;
                                string relName = null;

                                RelatedTableSpecifier.TryParseIdentifier(ref backupTableRef, out relName);
                                if (ModuleMetaDataFilter.Instance.IsDisabledObject(backupTableRef, sessionContext))
                                {
                                    childPanelsDone.Add(cp); continue;
                                }
                                subTable = Meta.Readonly.Get<ITableMetaData>(backupTableRef, sessionContext);


                                IRelationshipMetaData relMeta = null;
                                if (subTable != null)
                                {
                                    // The relationship is searched only when the related table
                                    // exists, which lets the message below tell the two failures
                                    // apart.
                                    relMeta = t.FindChildRelationship(tableRefFieldValue, relationshipTag, sessionContext);
                                }
                                if (relMeta != null)
                                {
                                    relationship = relMeta.DesignerName;
                                    displayName = relMeta.DisplayName;
                                    mode = (relMeta.ThereCardinality == RelationshipCardinality.Many) ? "grid" : "form";
                                }
                                else
                                {
                                    // The message says whether the related table or only the
                                    // relationship could not be found.
                                    relationship = S._S((subTable != null) ? "Relationship is not found" : "Related table is not found").ToUpper();
                                    mode = "invalid";
                                }
                            }
                            else if(rollupRels.Count == 0)
                            {
                                // A panel with no Rel2Name, no tag and no rollups shows the parent
                                // record itself as a form, and its TableRef is set to the
                                // parent's.
                                subTable = t;
                                relationship = "To Itself";
                                mode = "form";
                                cp["TableRef"] = subTable.TableRef;
                            }
                            else
                            {
                                // if rollup rels was provided we will use grid to show data through rollup rels
                                string tableRefFieldValue = (string)cp["TableRef"];
                                
                                // Rollup panels use their TableRef as stored, without parsing, for
                                // both the module check and the lookup.
                                if (ModuleMetaDataFilter.Instance.IsDisabledObject(tableRefFieldValue, sessionContext))
                                {
                                    childPanelsDone.Add(cp); continue;
                                }
                                subTable = Meta.Readonly.Get<ITableMetaData>(tableRefFieldValue, sessionContext);
                               
                                mode = "grid";
                            }

                            // The designer name is filled in only when a related table was found,
                            // so invalid panels keep an empty TableName.
                            if (subTable != null)
                            {
                                name = subTable.DesignerName;
                            }
                        }

                        cp["TableName"] = name;
                        cp["RelationshipDisplayName"] = displayName;
                        cp["RelationshipName"] = relationship;
                        cp["mode"] = mode;
                       
                        // Enum names inside each expression tree are converted to integers; a
                        // panel without one of these keys is left unchanged.
                        ProcessExpression(cp, "HiddenExpression");
                        ProcessExpression(cp, "SearchCondition");
                        ProcessExpression(cp, "GridFilterCondition");
                        ProcessExpression(cp, "InitiallyVisible");

                        // Each rollup gets a text path built from designer names. A chain
                        // resolving from "A" through "B" to "C" gives "A -> B -> C".
                        if (rollupRels.Count > 0)
                        {
                            foreach (Dictionary<string, object> rollupRel in rollupRels)
                            {
                                string description = "";
                                var rollupChain = rollupRel["RollupChain"] as List<object>;
                                var prevTable = t;
                                var rollupRelIterator = 0;
                                description += prevTable.DesignerName;
                                // Each chain item is annotated with its previous table,
                                // relationship name, position and resolved target, so the client
                                // can show the path.
                                foreach (Dictionary<string, object> chainItem in rollupChain)
                                {
                                    description += " -> ";
                                    // Rel2Name and RelationshipTag must be present and non-null,
                                    // because ToString is called on them directly.
                                    string rel2 = chainItem["Rel2Name"].ToString();
                                    string relationshipTag = chainItem["RelationshipTag"].ToString();
                                    string toObjectRef = (chainItem.ContainsKey("ToObjectRef") && chainItem["ToObjectRef"] != null) ?
                                                         chainItem["ToObjectRef"].ToString() : string.Empty;

                                    chainItem["PreviousTableRef"] = prevTable.TableRef;
                                    chainItem["RelationshipName"] = rel2;
                                    // The id is the item's position among the resolved steps,
                                    // starting at "0".
                                    chainItem["id"] = rollupRelIterator.ToString();
                                    string cardinality;
                                    var nextTable = GetNextTable(prevTable, rel2, relationshipTag, toObjectRef, out cardinality, sessionContext);
                                    // When a step cannot be resolved, the walk stops, that item
                                    // keeps only the previous-table fields, and the description
                                    // ends with the dangling " -> ".
                                    if(nextTable == null)
                                    {
                                        break;
                                    }
                                    chainItem["ToObjectRef"] = nextTable.TableRef;
                                    chainItem["ToObjectDesignerName"] = nextTable.DesignerName;
                                    chainItem["Cardinality"] = cardinality;
                                    rollupRelIterator++;//id for unupdateable datagrid
                                    prevTable = nextTable;
                                    description += prevTable.DesignerName;
                                }
                                rollupRel["description"] = description;
                            }
                        }
                    }

                    // Hidden panels are removed after the loop, and HiddenChildPanels is set for
                    // every form view even when it is empty.
                    foreach (var el in childPanelsDone)
                    {
                        ((List<object>)view["ChildPanels"]).Remove(el);
                    }
                    view["HiddenChildPanels"] = childPanelsDone;
                }
            }
        }

        /// <summary>
        /// A missing key does nothing. A present value must be a dictionary or null, and a
        /// dictionary must contain a "Tree" entry.
        /// </summary>
        private static void ProcessExpression(Dictionary<string, object> childPanel, string expressionName)
        {
            object expression;
            if (childPanel.TryGetValue(expressionName, out expression))
            {
                var expressionDict = (Dictionary<string, object>)expression;
                if (expressionDict != null)
                {
                    ProcessExpressionDef((Dictionary<string, object>)expressionDict["Tree"]);
                }
            }
        }

        /// <summary>
        /// Rebuilds an ExpressionMetaData from the dictionary form through JSON and prints it as
        /// expression text.
        /// </summary>
        private static string GetExpressionText(Dictionary<string, object> expression)
        {
            var e = JsonObject.JsonToObject<ExpressionMetaData>(JsonObject.DictionaryToJson(expression));
            return ExpressionPrinter.ExpressionToString(e);
        }

        /// <summary>
        /// Looks for the next business object by relationship name within relationships of the <paramref name="tmd"/> business object.
        /// </summary>
        /// <param name="relBODestination">Related business object     e.g. ProblemInfo which is related to Problem as MPROMasterInfo.</param>
        /// <param name="cardinality">The cardinality of relationship.</param>
        /// <returns>Business object metadata.</returns>
        /// <remarks>Sometime the next business object is not a direct child of the <paramref name="tmd"/> business object,
        /// but as child of child  e.g. Problem --n:1--> C Src Code, C Src Code --1:n--> C Src Current </remarks>
        private static ITableMetaData GetNextTable(ITableMetaData tmd, string relName, string relTag, string relBODestination, out string cardinality, ISessionContext sessionContext)
        {
            // The cardinality out value starts empty and is set to "Many" or "One" only when a
            // relationship matches.
            string tableRef = null;
            cardinality = string.Empty;

            IRel2MetaData rel2;
            // A Rel2 relationship with this name is tried first; otherwise the ordinary
            // relationships are scanned by designer name and tag.
            if (tmd.Rel2.TryGetValue(relName, out rel2))
            {
                tableRef = rel2.TableRefThere;
                cardinality = rel2.ThereCardinality == RelationshipCardinality.Many ? "Many" : "One";
            }
            else
            {
                foreach (var rel in tmd.Relationships)
                {
                    var relMeta = rel.Value;
                    if (relMeta.DesignerName == relName && relMeta.Tag == relTag)
                    {
                        // The table reference is the key's text before its first dot. With several
                        // matches the last one wins, since the loop does not stop.
                        int dot = rel.Key.IndexOf('.');
                        tableRef = rel.Key.Substring(0, dot);
                        cardinality = relMeta.ThereCardinality == RelationshipCardinality.Many ? "Many" : "One";
                    }
                }
            }

            // With no destination, or one equal to the found table, that table is returned. A
            // destination starting with the found reference, such as "Abc" and "AbcDef", returns
            // the destination table; any other destination returns null.
            if (!string.IsNullOrEmpty(tableRef))
            {
                if (string.IsNullOrEmpty(relBODestination))
                {
                    return Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
                }
                else if (tableRef == relBODestination)
                {
                    return Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
                }
                else if (relBODestination.IndexOf(tableRef, StringComparison.Ordinal) == 0)
                {
                    return Meta.Readonly.Get<ITableMetaData>(relBODestination, sessionContext);
                }
            }
            else
            {
                // OrdinaryRelationships don't have designer names, hence,
                // we should check whether the relationship is related to a group business object 
                var parentTable = tmd.GetParentTable(sessionContext);
                if (parentTable != null) 
                {
                    return GetNextTable(parentTable, relName, relTag, relBODestination, out cardinality, sessionContext);
                }

                return null;
            }
            return null;
        }

        /// <summary>
        /// Throws when the layout is still in use. A populated reverse index answers the query
        /// directly; otherwise every role's desktop and mobile workspace configuration is scanned
        /// for a "layout" value equal to layoutName.
        /// </summary>
        public static void ValidateLayoutDeletion(string layoutName, 
                                                  ISessionContext session)
        {
            using (var connection = new Connection(session))
            {
                var rxCtx = new MetaDataReverseIndexContext(session, connection);

                if (!MetaDataReverseIndex.IsPopulated(rxCtx))
                {
                    // The first matching workspace throws at once, so only one use is reported on
                    // this path.
                    foreach (var roleWindowOption in Meta.Readonly.GetAll<IRoleWindowOptions>(session))
                    {
                        foreach (var wsConfig in roleWindowOption.Workspaces)
                        {
                            var jsonConfig = JsonObject.JsonToDictionary(wsConfig.jsonConfig);
                            if (jsonConfig.ContainsKey("layout") && layoutName == jsonConfig["layout"].ToString())
                            {
                                throw new InvalidOperationException(
                                    $"Layout {layoutName} is used in a workspace belonging to role {roleWindowOption.RoleID}");
                            }
                        }

                        // Mobile workspaces may be null and are skipped then; desktop Workspaces
                        // are enumerated without a check.
                        if (roleWindowOption.MobileWorkspaces != null)
                        {
                            foreach (var wsConfig in roleWindowOption.MobileWorkspaces)
                            {
                                var jsonConfig = JsonObject.JsonToDictionary(wsConfig.jsonConfig);
                                if (jsonConfig.ContainsKey("layout") && layoutName == jsonConfig["layout"].ToString())
                                {
                                    // The mobile case throws a user-facing, formatted message that
                                    // also names the workspace tab title.
                                    throw new UserInterfaceException(
                                        S._E("Layout {0} is used in the workspace '{2}' belonging to role {1}",
                                            layoutName, roleWindowOption.RoleID, wsConfig.tabTitle));
                                }
                            }
                        }
                    }
                }
                else
                {
                    var refs = MetaDataReverseIndex.FindReferences(
                        MetaDataReverseIndex.BuildLayoutDefPoint(layoutName, rxCtx), rxCtx);

                    // A null result means no references, and deletion may proceed.
                    if (refs != null)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(string.Format("Layout {0} referenced in ", layoutName));
                        int i = 0;

                        foreach (var r in refs)
                        {
                            // At most five references are described; with eight references the
                            // message lists five and ends with "and 3 more references".
                            if (i == 5) break;
                            sb.AppendLine(string.Format("\r\n{0}", r.GetHumanReadableText(rxCtx, "LayoutMetaData",
                                                                                           ObjectMatchingController.GetObjectMatchingText)));
                            i++;
                        }
                        if (refs.Count() > 5)
                        {
                            sb.AppendLine(string.Format("\r\n and {0} more references", refs.Count() - 5));
                        }
                        throw new InvalidOperationException(sb.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Validation runs first, so a referenced layout throws before the permission check or any
        /// deletion. Then the layout is deleted and its business object's metadata is re-saved.
        /// </summary>
        public static ILayoutMetaData DeleteLayout(string layoutName, ISessionContext session)
        {
            ValidateLayoutDeletion(layoutName, session);
            var layout = Meta.Readonly.Get<LayoutMetaData>(layoutName, session);

            string tableName = layout.TableRef;
            // The permission check uses the read-only layout and its table before the delete call.
            MetaDataPermissionsController.ValidateMetaPermissions(layout, null, tableName, Op.Delete, session);

            Meta.Writable.Delete<LayoutMetaData>(layoutName, session);

            var table = Meta.Readonly.Get<TableMetaData>(tableName, session);
            Meta.Writable.Update(table, session);

            return layout;
        }

        /// <summary>
        /// A layout counts as enabled when the module filter does not disable its business object.
        /// </summary>
        private static bool IsLayoutEnabled(ILayoutMetaData layout, ISessionContext session)
        {
            return !ModuleMetaDataFilter.Instance.IsDisabledObject(layout.TableRef, session);
        }

        /// <summary>
        /// Recursively replaces enum names stored as strings in Kind and Op with their integer
        /// values across the whole expression tree. A missing required key becomes an
        /// ArgumentException with a localised message.
        /// </summary>
        private static void ProcessExpressionDef(Dictionary<string, object> expression)
        {
            try
            {
                if (expression != null)
                {
                    // Kind must be converted first, because the cast below and
                    // GetExpressionChildNodes unbox it as an integer-backed enum.
                    ProcessEnumDef(expression, "Kind", typeof(ExpressionMetaData.NodeKind));

                    var kind = (ExpressionMetaData.NodeKind)expression["Kind"];

                    // Op is parsed as a binary operator only for binary nodes; every other node
                    // kind parses an Op string as a unary operator.
                    if (kind == ExpressionMetaData.NodeKind.BinaryOp)
                        ProcessEnumDef(expression, "Op", typeof(ExpressionMetaData.BinaryOp));
                    else
                        ProcessEnumDef(expression, "Op", typeof(ExpressionMetaData.UnaryOp));

                    // Children come from the already converted Kind, so every child node is
                    // processed the same way before its own children.
                    foreach (var child in GetExpressionChildNodes(expression))
                    {
                        ProcessExpressionDef(child);
                    }
                }
            }
            catch (KeyNotFoundException knf)
            {
                throw new ArgumentException(S._S("Invalid expression: missing required expression attribute"), knf);
            }
        }

        /// <summary>
        /// Only string values are parsed, so a value that is already an integer is left as it is. A
        /// name that is not defined in the enum makes Enum.Parse throw.
        /// </summary>
        private static void ProcessEnumDef(Dictionary<string, object> expression, string fieldName, Type enumType)
        {
            object value;
            if (expression.TryGetValue(fieldName, out value))
            {
                string valueStr = value as string;
                if (valueStr != null)
                {
                    // we need to store int because some fields using int instead of enum (must be same as in the enum, e.g. binary op field)
                    object parsed = Enum.Parse(enumType, valueStr);
                    // The parsed enum is stored as a plain integer, for example a binary-operator
                    // name becomes that member's numeric value.
                    expression[fieldName] = Convert.ToInt32(parsed);
                }
            }
        }

        /// <summary>
        /// Returns the child nodes for the node's kind: two for binary operators, three for
        /// conditionals, one for unary operators and parentheses, and each argument for function
        /// calls. Other kinds are leaves and return an empty list.
        /// </summary>
        private static ICollection<Dictionary<string, object>> GetExpressionChildNodes(Dictionary<string, object> expressionNode)
        {
            var res = new List<Dictionary<string, object>>(2);
            var kind = (ExpressionMetaData.NodeKind)expressionNode["Kind"];
            if (kind == ExpressionMetaData.NodeKind.BinaryOp)
            {
                res.Add((Dictionary<string, object>)expressionNode["Left"]);
                res.Add((Dictionary<string, object>)expressionNode["Right"]);
            }
            else if (kind == ExpressionMetaData.NodeKind.Conditional)
            {
                res.Add((Dictionary<string, object>)expressionNode["Condition"]);
                res.Add((Dictionary<string, object>)expressionNode["WhenTrue"]);
                res.Add((Dictionary<string, object>)expressionNode["WhenFalse"]);
            }
            else if (kind == ExpressionMetaData.NodeKind.FunctionCall)
            {
                // A function call with null Arguments is treated as having no children.
                var args = (List<object>)expressionNode["Arguments"];
                if (args != null)
                {
                    foreach (var arg in args)
                    {
                        res.Add((Dictionary<string, object>)arg);
                    }
                }
            }
            else if (kind == ExpressionMetaData.NodeKind.UnaryOp)
            {
                res.Add((Dictionary<string, object>)expressionNode["Argument"]);
            }
            else if (kind == ExpressionMetaData.NodeKind.Parenthesis)
            {
                res.Add((Dictionary<string, object>)expressionNode["Arg"]);
            }
            return res;
        }
        #endregion layouts
    }
}
