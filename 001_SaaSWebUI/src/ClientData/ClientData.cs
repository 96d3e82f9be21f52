/*
 * Serves form data and save or action requests for the web client, building a form service or save
 * service from the current HTTP context for each call. GetFormViewData picks a form view from
 * layout metadata and loads the main form data together with the fields its toolbar expressions
 * use. It then merges in data for child panels that hold dependent forms and counts rows for the
 * child tabs. Save and TakeAction cast the untyped client payload and pass it to
 * SaveDataExecuteAction. TakeAction skips that call for actions made only of UI actions and
 * returns the UI actions in the response.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using HEAT.WebUI;
using HEAT.WebUI.DependentForm;
using HEAT.WebUI.Grids;
using HEAT.WebUI.Models;
using HEAT.WebUI.ObjectTransaction;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.WebUI.ClientData.Extensions;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.ClientData
{
    public class ClientData : IClientData
    {
        private readonly IAccountService accountService;

        public ClientData(IAccountService accountService)
        {
            this.accountService = accountService;
            // DoAuth runs on the current request during construction, before any data method can
            // be called on the instance.
            SecurityController.DoAuth(HttpContext.Current, false);
        }

        /// <summary>
        /// Read from the current request's Items on every access rather than captured once, so each
        /// call sees the session of the request in progress.
        /// </summary>
        protected ISessionContext SessionContext => accountService.GetCurrentSessionContext(HttpContext.Current.Items);

        public FormViewData GetFormData(string formName, string objectId)
        {
            var formService = new FormService(ContextConverter.Convert(HttpContext.Current));
            var result = formService.GetFormData(formName, objectId);
            return new FormViewData()
            {
                DataModel = result.Data,
                FinalStateStatus = result.FinalStateStatus
            };
        }

        public FormViewData GetFormViewData(string layoutName, string viewName, string objectId)
        {
            var layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(layoutName, SessionContext);

            var formViews = layout.Views
                .Where(v => v.Type == LayoutViewType.Form)
                .Select(v => v as IFormViewMetaData);
            // A null or empty viewName selects the first form view in layout order; otherwise the
            // first form view whose Name equals viewName is used.
            var formView = string.IsNullOrEmpty(viewName) ?
                formViews.FirstOrDefault() :
                formViews.FirstOrDefault(v => v!.Name == viewName);
            // Reached when the layout has no form views at all or none has the requested name.
            if (formView == null)
            {
                throw new Exception("No valid from view found");
            }

            var formService = new FormService(ContextConverter.Convert(HttpContext.Current));
            // The field refs from the main toolbar's disabled and hidden expressions are passed
            // along with the form name, so those fields are loaded with the form data.
            var result = formService.GetFormDataWithExpressionFields(formView.MainFormName, objectId, 
                GetToolbarFields(formView.Toolbar));

            var dataModel = result.Data;

            foreach (var childPanel in formView.ChildPanels)
            {
                // Only panels with neither a grid nor a plugin are treated as dependent forms;
                // they are loaded with the master layout's table and objectId as context.
                if (string.IsNullOrEmpty(childPanel.GridName) && string.IsNullOrWhiteSpace(childPanel.PluginName))
                {
                    var dependentInfo = new DependentInfo()
                    {
                        MasterObjectTableRef = layout.TableRef,
                        MasterObjectId = objectId,
                        RelationshipTag = childPanel.RelationshipTag,
                        DependentRel2Name = childPanel.Rel2Name,
                    };

                    var result2 = formService.GetDependentFormDefAndData(
                        dependentInfo,
                        childPanel.TableRef,
                        childPanel.MainForms.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                        GetToolbarFields(childPanel.Toolbar));
                    if (result2.Data != null)
                    {
                        // Combine adds only keys the main model lacks, so values already loaded
                        // for the main form win over dependent-form values.
                        dataModel.Combine(result2.Data);
                    }
                }
            }

            // Keys are panel indexes in formView.ChildPanels. Plugin panels and negative counts
            // are left out, so gaps are possible: panels [grid with 3 rows, plugin, form returning
            // -1] give {0: 3}.
            Dictionary<int, int> tabsCount = new Dictionary<int, int>();
            for (int i = 0; i < formView.ChildPanels.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(formView.ChildPanels[i].PluginName))
                {
                    var tabCount = formService.GetChildTabCount(dataModel, layout.TableRef, objectId,
                        LayoutDef.GetChildPanelData(layoutName, layout.TableRef, formView.ChildPanels[i], SessionContext),
                        formView.ChildPanels[i]);
                    if (tabCount >= 0)
                    {
                        tabsCount.Add(i, tabCount);
                    }
                }
            }

            return new FormViewData()
            {
                DataModel = dataModel,
                FinalStateStatus = result.FinalStateStatus,
                TabsCount = tabsCount
            };
        }


        /// <summary>
        /// Default values come from FormData.GetObjectDefaultData, using the object type, dependent
        /// info and master data in the current session context.
        /// </summary>
        public FormViewData GetObjectDefaultData(string objectType, string objectId, DependentInfo dependentInfo, DataLayer.DataModel masterData, IEnumerable<string> formNames)
        {
            var result = FormData.GetObjectDefaultData(objectType, objectId, dependentInfo, masterData, SessionContext);

            return new FormViewData()
            {
                DataModel = result.Data,
                FinalStateStatus = result.FinalStateStatus,
            };
        }

        /// <summary>
        /// Always asks for a save (first argument true). Each payload argument is cast with as, so
        /// a payload of another type arrives as null.
        /// </summary>
        public ObjectTransactionResponse Save(object data, object actionParams, object promptParams)
        {
            var save = new Save(ContextConverter.Convert(HttpContext.Current));

            return save.SaveDataExecuteAction(
                        true,
                        data as SerializableDictionary<string, SaveDataItem>,
                        actionParams as ActionParams,
                        promptParams as List<PromptData>
                ).GetObjectTransactionResponse();

        }

        public ObjectTransactionResponse TakeAction(object data, object actionParams, object promptParams)
        {
            var save = new Save(ContextConverter.Convert(HttpContext.Current));
            var ap = actionParams as ActionParams;
            // When GridParams is set, the action id comes from the grid parameters; otherwise it
            // comes from FormParams.
            var isGrid = ap.GridParams != null;
            var actionDefinition = QuickActionsController.GetActionDefinition(isGrid ? ap.GridParams.actionId : ap.FormParams.actionId, SessionContext);

            var res = new ObjectTransactionResponse();

            // A single UI action, or a composite holding only UI actions, never reaches the save
            // service, so the response carries nothing but UIActions. A composite with no actions
            // also counts as UI-only, because All is true on an empty list.
            if (!IsUIAction(actionDefinition))
            {
                // Grid-invoked actions always save; form-invoked actions save only when the
                // definition's ShouldSave is set.
                var shouldSave = isGrid || actionDefinition.ShouldSave;

                res = save.SaveDataExecuteAction(
                           shouldSave,
                           data as SerializableDictionary<string, SaveDataItem>,
                           ap,
                           promptParams as List<PromptData>
                   ).GetObjectTransactionResponse();
            }


            // Set on both paths; it is null when the action contains no UI actions.
            res.UIActions = ExtractUIActions(actionDefinition);

            return res;
        }

        /// <summary>
        /// Gathers the field refs from every item's disabled and hidden expressions, with
        /// duplicates removed; a null toolbar yields an empty array.
        /// </summary>
        private string[] GetToolbarFields(IReadOnlyList<IObjectToolbarItemMetaData> toolbar)
        {
            var list = new List<string>();

            if (toolbar == null)
                return list.Distinct().ToArray();

            foreach (var toolbarItem in toolbar)
            {
                if (toolbarItem.DisabledExpression != null)
                    list.AddRange(toolbarItem.DisabledExpression.FieldRefs);
                if (toolbarItem.HiddenExpression != null)
                    list.AddRange(toolbarItem.HiddenExpression.FieldRefs);
            }

            return list.Distinct().ToArray();
        }

        /// <summary>
        /// True for a UI action itself or for a composite whose every member is a UI action; a
        /// mixed composite returns false and is saved.
        /// </summary>
        private bool IsUIAction(QuickActionMetaData action)
        {
            if (action is UIActionActionMetaData)
            {
                return true;
            }

            if (action is CompositeActionMetaData a)
            {
                return a.actions.All(ac => ac is UIActionActionMetaData);
            }

            return false;
        }

        /// <summary>
        /// For a mixed composite only the UI-action members are returned, in their original order;
        /// non-UI actions and composites without UI members give null.
        /// </summary>
        private List<object> ExtractUIActions(QuickActionMetaData action)
        {
            if (action is UIActionActionMetaData)
            {
                return new List<object>() { action };
            }

            if (action is CompositeActionMetaData a)
            {
                if (!a.actions.Any(ac => ac is UIActionActionMetaData))
                {
                    return null;
                }

                return a.actions.Where(ac => ac is UIActionActionMetaData).Cast<object>().ToList();

            }

            return null;
        }

    }
}
