/*
 * Inserts one note journal record linked to a parent record inside an scObjectTransaction, and
 * reports the outcome in a SaveAndActionResponse. Validation errors and exceptions are collected
 * in response.errors rather than thrown. Only a null or empty parentId throws, before any
 * transaction starts.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.SelfService.Models.scObjects;

namespace HEAT.SelfService.Controllers
{
    public static partial class NotesController
    {
        public static SaveAndActionResponse InsertNote(string parentId, string parentTableRef, string note, ISessionContext context, Func<IExecuteAction> createExecuteAction)
        {
            if (string.IsNullOrEmpty(parentId))
                throw new ArgumentNullException(nameof(parentId));

            var response = new SaveAndActionResponse();
            using (var transaction = new scObjectTransaction(context))
            {
                try
                {
                    // Subject keeps the first 100 characters, so a 250-character note gets a
                    // 100-character subject and keeps its full text in NotesBody. Trailing '#'
                    // characters are trimmed from the parent category, so "X#" is stored as "X",
                    // which matches the filter GetNotes applies.
                    var values = new Dictionary<string, object>
                    {
                        { "Subject", note != null && note.Length > 100 ? note.Substring(0, 100) : note },
                        { "NotesBody", note },
                        { "ParentLink_RecID", parentId },
                        { "ParentLink_Category", (parentTableRef ?? string.Empty).TrimEnd('#') }
                    };
                    // The target is "Journal#Notes", built from the constants declared in
                    // NotesController.cs.
                    transaction.Insert(NotesTable + "#" + NotesCategory, values, response.errors);
                    transaction.Execute(response, createExecuteAction);
                    // Building the response, assigning real ids and committing all happen only
                    // when neither insert nor execute reported an error; otherwise nothing is
                    // committed and saved stays false.
                    if (!response.errors.HasErrors())
                    {
                        SaveBatch.BuildResponse(transaction, new Dictionary<string, SaveDataItem>(), response);
                        transaction.AssignRealIds();
                        transaction.Commit();
                        response.saved = true;
                    }
                }
                catch (Exception e)
                {
                    response.errors.AddError(e.Message);
                }
            }
            return response;
        }
    }
}
