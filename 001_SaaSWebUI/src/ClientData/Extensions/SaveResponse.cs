/*
 * Maps a legacy save-and-action result onto the newer transaction response, keeping the legacy
 * object and its saved flag and deriving a completion state from the status text.
 */
using System;

using DataLayer;
using HEAT.WebUI.ObjectTransaction;

namespace SaaS.WebUI.ClientData.Extensions
{
    /// <summary>
    /// Provides support for transforming Save operation results into responses for the newer UI.
    /// </summary>
    static public class SaveResponse
    {
        static public HEAT.WebUI.ObjectTransaction.ObjectTransactionResponse GetObjectTransactionResponse(this SaveAndActionResponse saveResponse)
        {
            var response = new ObjectTransactionResponse();
            response.LegacyResponse = saveResponse;
            response.Saved = saveResponse.saved;

            // The status is compared lower-cased: "ok" means completed, "prompt" means prompted,
            // and every other value means incomplete.
            switch (saveResponse.status.ToLower())
            {
                case "ok":
                    response.CompletionState = CompletionState.Completed;
                    break;
                case "prompt":
                    response.CompletionState = CompletionState.Prompted;
                    break;
                default:
                    response.CompletionState = CompletionState.Incomplete;
                    break;
            }

            return response;
        }
    }
}
