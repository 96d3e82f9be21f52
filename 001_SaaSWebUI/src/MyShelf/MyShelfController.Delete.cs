/*
 * Deletes one shelf item by RecId inside an object transaction and reports the outcome in the
 * result instead of throwing.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.MyShelf
{
    public static partial class MyShelfController
    {
        public static DeleteMyShelfItemResult DeleteMyShelfItem(ISessionContext ctx, string recId)
        {
            var result = new DeleteMyShelfItemResult { RecId = recId };
            var response = new SaveAndActionResponse { saved = true };
            try
            {
                using (var conn = new Connection(ctx))
                using (var t = new ObjectTransaction(ctx, conn))
                {
                    t.AddDelete("MyShelfItem#", recId);
                    t.Execute(response.errors, new ExecuteAction(), response);
                    // Errors from Execute return before Commit, so the delete is not committed and
                    // Success stays false. Exceptions land in ErrorMessage the same way.
                    if (response.errors.HasErrors())
                    {
                        result.ErrorMessage = response.errors.GetMessageText();
                        return result;
                    }
                    t.Commit();
                }
                // Success is set only after Commit has returned.
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }
    }
}
