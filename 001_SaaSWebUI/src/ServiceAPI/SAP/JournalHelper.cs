/*
 * Queues one journal note into an SAP update package. It builds default field values for a new
 * "Journal#Notes" record, then overwrites the subject, the body and the SAP-created flag. It adds
 * an insert item and a link item that attaches the note to the given incident. Nothing is written
 * until the package is applied.
 */
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.SAPShared;
using SaaS.WebUI.Action;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public static class JournalHelper
    {
        private static ITableMetaData GetJournalDef(SessionContext sessionContext)
        {
            return Meta.Readonly.Get<ITableMetaData>("Journal#Notes", sessionContext);
        }

        public static void CreateJournal(SessionContext sessionContext, string journalSubject, string journalText, SAPUpdatePackage updatgePackage, string incidentRecId)
        {
            var journalDef = GetJournalDef(sessionContext);
            // A fresh id is used as both the insert item's Id and the link item's Id, which ties
            // the link to the note being inserted.
            string id = ODB.NewGuid(sessionContext.ApplicationID());
            DataModel model = ObjectSave.GetDefaultValues(sessionContext, "Journal#Notes", id, journalDef.Fields.Keys);
            SaveResponseErrors errors = new SaveResponseErrors();
            // The model is built for the single new id, so its only object is taken. Field
            // defaults from GetDefaultValues stay for every field not overwritten below.
            DataObject jnl = model.Objects.Values.First();
            jnl.Values["Subject"] = journalSubject;
            jnl.Values["NotesBody"] = journalText;
            jnl.Values["IsCreatedBySAP"] = true;

                updatgePackage.AddUpdateItem(new SAPUpdateItem()
                {
                    Op = SAPOp.Insert,
                    Id = id,
                    TableRef = "Journal#Notes",
                    Values = jnl.Values
                });
                // The parent is the incidentRecId passed in. From SaveIncident this is the
                // temporary "NewIncident" key, not a stored record id.
                updatgePackage.AddLinkItem(new SAPAddLinkItem
            {
                Op = SAPOp.AddLink,
                Id = id,
                TableRef = jnl.TableRef,
                ParentId = incidentRecId,
                ParentTableRef = "Incident#"
            });
        }
    }
}
