using DataLayer.StoredPrompts.Definition;
using SaaS.WebUI.RestAPI.Model;
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IStoredPromptHelper
    {
        /// <summary>
        /// Gets list of stored prompts definitions
        /// </summary>
        /// <returns></returns>
        IList<StoredPrompt> GetStoredPromptsList();

        /// <summary>
        /// Gets stored prompts definition by identifier
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        StoredPrompt GetStoredPromptByRecId(string Id);

        /// <summary>
        /// Save Stored Prompt
        /// </summary>
        /// <param name="StoredPromptRequestModel"></param>
        /// <returns></returns>
        string SaveStoredPrompt(StoredPromptRequestModel StoredPromptRequestModel);
    }
}
