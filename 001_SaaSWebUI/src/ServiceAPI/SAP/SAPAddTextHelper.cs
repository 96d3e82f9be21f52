/*
 * Turns SAP incident statements into queued changes for an incident. Every statement adds one
 * journal note whose subject is the text type's label with an "(Added from SAP)" suffix. SU99
 * statements also queue an update of the incident's Symptom, and SUSO statements queue an update
 * of its Resolution. A null or empty statement array queues nothing.
 */
using System.Collections.Generic;
using DataLayer;
using SaaS.SAPShared;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public static class SAPAddTextHelper
    {
        public static void ProcessSapAddText(SessionContext sessionContext, IctIncidentStatement[] statements, SAPUpdatePackage updatePackage, string incidentRecId)
        {
            if (statements != null && statements.Length > 0)
            {
                // The suffix is localized and joined to the label with no space. A label "X" gives
                // the subject "X(Added from SAP)".
                var textTemplate = "{0}" + S._S("(Added from SAP)");
                foreach (var statement in statements)
                {
                    var errors = new SaveResponseErrors();

                    // The cases differ only in the extra incident field update. Any text type not
                    // listed falls to default and gets a journal note only.
                    switch (statement.TextType)
                    {
                        case "SU04":
                            // SU04 has its own case but currently behaves the same as default.
                            JournalHelper.CreateJournal(sessionContext, string.Format(textTemplate,SAPTextType.GetText(statement.TextType)), statement.GetText(), updatePackage, incidentRecId);
                            break;
                        // Each SU99 statement adds both a journal note and its own Symptom update
                        // item for the same incident key, so several SU99 statements produce
                        // several Symptom updates.
                        case "SU99":
                            JournalHelper.CreateJournal(sessionContext, string.Format(textTemplate, SAPTextType.GetText(statement.TextType)), statement.GetText(), updatePackage, incidentRecId);
                            // update symptom field of the incident
                            var symptomUpdateValues = new Dictionary<string, object>
                            {
                                { "Symptom", statement.GetText() },
                            };
                            updatePackage.AddUpdateItem(new SAPUpdateItem
                            {
                                Op = SAPOp.Update,
                                Id = incidentRecId,
                                TableRef = "Incident#",
                                Values = symptomUpdateValues
                            });
                            break;
                        // SUSO statements write their text into the incident's Resolution field as
                        // well as a journal note.
                        case "SUSO":
                            JournalHelper.CreateJournal(sessionContext, string.Format(textTemplate, SAPTextType.GetText(statement.TextType)), statement.GetText(), updatePackage, incidentRecId);
                            // update resolution field of the incident
                            var resolutionUpdateValues = new Dictionary<string, object>
                            {
                                { "Resolution", statement.GetText() },
                            };
                            updatePackage.AddUpdateItem(new SAPUpdateItem
                            {
                                Op = SAPOp.Update,
                                Id = incidentRecId,
                                TableRef = "Incident#",
                                Values = resolutionUpdateValues
                            });
                            break;
                        default:
                            JournalHelper.CreateJournal(sessionContext, string.Format(textTemplate, SAPTextType.GetText(statement.TextType)), statement.GetText(), updatePackage, incidentRecId);
                            break;
                    }
                }
            }
        }
    }
}
