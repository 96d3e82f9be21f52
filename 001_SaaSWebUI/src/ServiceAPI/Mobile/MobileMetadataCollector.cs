/*
 * Collects the metadata a mobile client needs for one sync into a single
 * MobileWorkspacesSharedMetadata container. Add methods append forms, grids, validation lists and
 * workspaces to that container, and Get methods search it through WorkspaceSharedMetadataUtils,
 * passing false. The collector also tracks the newest metadata modification time seen, which can
 * only move forward from the sync date it was created with. CreateCopy starts a new collector from
 * the forms, grids and validation lists gathered so far, under a different sync date.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SaaS.Mobile.Model.Metadata;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.ServiceAPI.Mobile
{
    public class MobileMetadataCollector
    {
        private DateTime lastSyncDate;

        private DateTime lastMetaDataModifiedDate = DateTime.MinValue;

        private MobileWorkspacesSharedMetadata sharedWorkspaces;

        /// <summary>
        /// LinkGrids is public and is never filled or read inside this class, and CreateCopy does
        /// not carry it over to the copy.
        /// </summary>
        public List<KeyValuePair<string, IGridMetaData>> LinkGrids = new List<KeyValuePair<string, IGridMetaData>>();

        public MobileMetadataCollector(DateTime lastSyncDate)
            : this(new MobileWorkspacesSharedMetadata(), lastSyncDate)
        { }

        private MobileMetadataCollector(MobileWorkspacesSharedMetadata workspacesSharedMeta, DateTime lastSyncDate)
        {
            this.sharedWorkspaces = workspacesSharedMeta;
            this.lastSyncDate = lastSyncDate;
            // Because the modified date starts at the sync date, the forward-only setter ignores
            // any value that is not later than the last sync.
            lastMetaDataModifiedDate = lastSyncDate;
        }

        public MobileValidationList GetValidationList(string validationListName)
        {
            return WorkspaceSharedMetadataUtils.GetValidationList(sharedWorkspaces, validationListName, false);
        }

        public string AddValidationList(MobileValidationList validationList)
        {
            sharedWorkspaces.ValidationLists.Add(validationList);
            return validationList.Name;
        }

        public MobileFormMetaData GetForm(string formName)
        {
            return WorkspaceSharedMetadataUtils.GetForm(sharedWorkspaces, formName, false);
        }

        public void AddForm(MobileFormMetaData formMeta)
        {
            sharedWorkspaces.Forms.Add(formMeta);
        }

        public ListUIMetadata GetGrid(string gridName)
        {
            return WorkspaceSharedMetadataUtils.GetGrid(sharedWorkspaces, gridName, false);
        }

        public void AddGrid(ListUIMetadata listMeta)
        {
            sharedWorkspaces.Grids.Add(listMeta);
        }

        public void AddWorkspace(WorkspaceMetadata workspace)
        {
            sharedWorkspaces.Workspaces.Add(workspace);
        }

        /// <summary>
        /// Forms, Grids and ValidationLists go into new lists, so adding to the copy does not
        /// change this collector, but both collectors share the same item objects. Workspaces and
        /// LinkGrids are not taken from this collector.
        /// </summary>
        public MobileMetadataCollector CreateCopy(DateTime lastSyncDate)
        {
            var collector = new MobileMetadataCollector(
                new MobileWorkspacesSharedMetadata
                    {
                        Forms = new List<MobileFormMetaData>(this.sharedWorkspaces.Forms)
                        , Grids = new List<ListUIMetadata>(this.sharedWorkspaces.Grids)
                        , ValidationLists = new List<MobileValidationList>(this.sharedWorkspaces.ValidationLists)
                    },
                lastSyncDate)
                { };

            return collector;
        }

        public MobileWorkspacesSharedMetadata WorkspacesMeta
        { get { return sharedWorkspaces; } }

        public DateTime LastSyncDate
        { get { return lastSyncDate; } }

        public DateTime LastMetaDataModifiedDate
        {
            get { return lastMetaDataModifiedDate; }
            set
            {
                // Keeps the maximum of all values assigned. For example, if the current value is
                // 10:00, assigning 09:00 is ignored and assigning 11:00 stores 11:00.
                if (value > lastMetaDataModifiedDate)
                {
                    lastMetaDataModifiedDate = value;
                    }
            }
        }

    }
}
