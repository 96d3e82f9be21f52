/*
 * Holds the forms, grids, validation lists and workspaces shared by mobile workspaces, with name
 * lookups over them. GetWorkspaceReferencedMetadata walks a workspace's main form, tabs and grid
 * and collects the names of the forms, grids and validation lists they reference into caller-owned
 * sets, using GetForm and GetGrid to reach nested references. UpdateMetadataItems merges a change
 * set into a target container by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SaaS.Mobile.Model.Metadata
{
    [Serializable]
    [DataContract]
    public class MobileWorkspacesSharedMetadata
    {
        /// <summary>
        /// Each list starts empty, so lookups and merges can run before anything is added.
        /// </summary>
        [DataMember]
        public List<MobileFormMetaData> Forms = new List<MobileFormMetaData>();

        [DataMember]
        public List<ListUIMetadata> Grids = new List<ListUIMetadata>();

        [DataMember]
        public List<MobileValidationList> ValidationLists = new List<MobileValidationList>();

        [DataMember]
        public List<WorkspaceMetadata> Workspaces = new List<WorkspaceMetadata>();
    }

    public static class WorkspaceSharedMetadataUtils
    {
        /// <summary>
        /// A null or empty name returns null even when throwError is set. Names match exactly and
        /// case-sensitively, and the first match wins; a miss throws
        /// MobileMetaDataNotFoundException only when throwError is true.
        /// </summary>
        internal static MobileFormMetaData GetForm(MobileWorkspacesSharedMetadata sharedMeta, string formName,
            bool throwError)
        {
            if (String.IsNullOrEmpty(formName))
            {
                return null;
            }
            MobileFormMetaData formMeta =
                sharedMeta.Forms.Find(f => f.Name == formName);
            if (formMeta != null)
            {
                return formMeta;
            }
            else if (throwError)
            {
                throw new MobileMetaDataNotFoundException("Form", formName);
            }
            return null;
        }

        /// <summary>
        /// Same lookup rules as GetForm, over Grids.
        /// </summary>
        internal static ListUIMetadata GetGrid(MobileWorkspacesSharedMetadata sharedMeta, string gridName, bool throwError)
        {
            if (String.IsNullOrEmpty(gridName))
            {
                return null;
            }
            ListUIMetadata gridMeta = sharedMeta.Grids.Find(g => g.Name == gridName);
            if (gridMeta != null)
            {
                return gridMeta;
            }
            else if (throwError)
            {
                throw new MobileMetaDataNotFoundException("Grid", gridName);
            }
            return null;
        }

        /// <summary>
        /// Same lookup rules as GetForm, over ValidationLists.
        /// </summary>
        public static MobileValidationList GetValidationList(MobileWorkspacesSharedMetadata sharedMeta,
            string validationListName, bool throwException)
        {
            if (String.IsNullOrEmpty(validationListName))
            {
                return null;
            }
            MobileValidationList validList =
                sharedMeta.ValidationLists.Find(v => v.Name == validationListName);
            if (validList != null)
            {
                return validList;
            }
            else if (throwException)
            {
                throw new MobileMetaDataNotFoundException("Validation list", validationListName);
            }
            return null;
        }

        /// <summary>
        /// Results accumulate in the three sets, which the caller must supply; a HashSet keeps each
        /// name once, so calling this for several workspaces yields their union. A null
        /// FormUIMetadata skips the form and tab walk, but the workspace grid is still added.
        /// </summary>
        public static void GetWorkspaceReferencedMetadata(WorkspaceMetadata workspace,
            MobileWorkspacesSharedMetadata sharedMeta, HashSet<string> forms, HashSet<string> grids, HashSet<string> validationLists)
        {
            if (workspace.FormUIMetadata != null)
            {
                AddFormMetadata(workspace.FormUIMetadata.MainFormName, sharedMeta, forms, grids, validationLists);

                if (workspace.FormUIMetadata.Tabs != null)
                {
                    foreach (FormTabMetaData tabMeta in workspace.FormUIMetadata.Tabs)
                    {
                        AddFormMetadata(tabMeta.FormName, sharedMeta, forms, grids, validationLists);
                        if (!String.IsNullOrEmpty(tabMeta.GridName))
                        {
                            AddGridMetadata(tabMeta.GridName, sharedMeta, grids, validationLists);
                        }
                    }
                }
            }
            if (!String.IsNullOrEmpty(workspace.GridName))
            {
                AddGridMetadata(workspace.GridName, sharedMeta, grids, validationLists);
            }
        }

        /// <summary>
        /// The name is recorded before lookup, so a form missing from sharedMeta is still listed,
        /// with no nested references. Validation lists come from validated fields and from prompt
        /// values of quick actions that need a prompt.
        /// </summary>
        private static void AddFormMetadata(string formName, MobileWorkspacesSharedMetadata sharedMeta, HashSet<string> forms, HashSet<string> grids, HashSet<string> validationLists)
        {
            if (!string.IsNullOrEmpty(formName))
            {
                forms.Add(formName);
                MobileFormMetaData formMeta = GetForm(sharedMeta, formName, false);
                if (formMeta != null)
                {
                    AddControlReferencedMeta(formMeta, grids);
                    if (formMeta.ValidatedFields != null)
                    {
                        foreach (MobileValidatedField vf in formMeta.ValidatedFields)
                        {
                            validationLists.Add(vf.ValidationList);
                        }
                    }
                    if (formMeta.QuickActions != null)
                    {
                        foreach (ActionMetaData action in formMeta.QuickActions)
                        {
                            // PromptData is only read, and must be non-null, for actions that need
                            // a prompt.
                            if (!action.NeedsPrompt)
                            {
                                continue;
                            }
                            foreach (MobilePromptData promptData in action.PromptData)
                            {
                                if (promptData.Value != null && !String.IsNullOrEmpty(promptData.Value.ValidList))
                                {
                                    validationLists.Add(promptData.Value.ValidList);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Controls must be non-null. Only link field selectors add a grid, and only its name; that
        /// grid's own filter validation lists are not collected here. A LinkFieldSelector control
        /// that is not a LinkFormControlMetadata fails the cast.
        /// </summary>
        private static void AddControlReferencedMeta(MobileFormMetaData formMeta, HashSet<string> grids)
        {
            foreach (FormControlMetadata control in formMeta.Controls)
            {
                if (control.ControlType == ControlType.LinkFieldSelector)
                {
                    var linkControl = (LinkFormControlMetadata)control;
                    grids.Add(linkControl.LinkGridName);
                }
            }
        }

        /// <summary>
        /// As with forms, the grid name is kept even if no grid by that name exists; validation
        /// lists come from its filter prompts that name one.
        /// </summary>
        private static void AddGridMetadata(string gridName, MobileWorkspacesSharedMetadata sharedMeta, HashSet<string> grids, HashSet<string> validationLists)
        {
            grids.Add(gridName);
            var gridMeta = GetGrid(sharedMeta, gridName, false);
            if (gridMeta != null && gridMeta.Options != null && gridMeta.Options.Filter != null)
            {
                foreach (MobilePromptData promptData in gridMeta.Options.Filter)
                {
                    if (promptData.Value != null && !String.IsNullOrEmpty(promptData.Value.ValidList))
                    {
                        validationLists.Add(promptData.Value.ValidList);
                    }
                }
            }
        }

        /// <summary>
        /// Merges by name: a change whose name exists in the target replaces that entry at the same
        /// position, otherwise it is appended, and the change objects themselves go into the
        /// target. Workspaces are not merged. Returns true when the change set has any form, grid
        /// or validation list, even one already equal to the target; two changes with one name
        /// leave the later one.
        /// </summary>
        public static bool UpdateMetadataItems(MobileWorkspacesSharedMetadata targetMeta,
            MobileWorkspacesSharedMetadata workspaceChanges)
        {
            bool hasChanges = false;

            foreach (MobileFormMetaData formMeta in workspaceChanges.Forms)
            {
                int existingIndex = targetMeta.Forms.FindIndex(f => f.Name == formMeta.Name);
                if (existingIndex >= 0)
                {
                    targetMeta.Forms[existingIndex] = formMeta;
                }
                else
                {
                    targetMeta.Forms.Add(formMeta);
                }
                hasChanges = true;
            }

            foreach (ListUIMetadata gridMeta in workspaceChanges.Grids)
            {
                int existingIndex = targetMeta.Grids.FindIndex(g => g.Name == gridMeta.Name);
                if (existingIndex >= 0)
                {
                    targetMeta.Grids[existingIndex] = gridMeta;
                }
                else
                {
                    targetMeta.Grids.Add(gridMeta);
                }
                hasChanges = true;
            }
            foreach (MobileValidationList validListMeta in workspaceChanges.ValidationLists)
            {
                int existingIndex = targetMeta.ValidationLists.FindIndex(vl => vl.Name == validListMeta.Name);
                if (existingIndex >= 0)
                {
                    targetMeta.ValidationLists[existingIndex] = validListMeta;
                }
                else
                {
                    targetMeta.ValidationLists.Add(validListMeta);
                }
                hasChanges = true;
            }
            return hasChanges;
        }
    }

    /// <summary>
    /// The message joins kind, quoted name and "not found", for example "Grid 'Tasks' not found.";
    /// kind and name are also kept as properties.
    /// </summary>
    public class MobileMetaDataNotFoundException : Exception
    {
        private string metadataKind;
        private string metadataName;

        public MobileMetaDataNotFoundException(string metadataKind, string metadataName)
            : base(metadataKind + " '" + metadataName + "' not found.")
        {
            this.metadataKind = metadataKind;
            this.metadataName = metadataName;
        }

        public string MetaDataKind
        {
            get { return metadataKind; }
        }

        public string MetadataName
        {
            get { return metadataName; }
        }
    }
}
