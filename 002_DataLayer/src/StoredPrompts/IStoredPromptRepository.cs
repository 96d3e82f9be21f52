/*
 * Reads stored prompts by name or RecId, or all at once. It inserts and updates them from request
 * objects, each returning a string, and deletes by id.
 */
using System.Collections.Generic;

namespace DataLayer.StoredPrompts
{
	public interface IStoredPromptRepository
	{
		Definition.StoredPrompt GetStoredPromptByPromptName(string promptName);

		Definition.StoredPrompt GetStoredPromptByRecId(string id);

		List<Definition.StoredPrompt> GetAllStoredPrompts();

		string InsertStoredPrompt(Requests.CreateStoredPromptRequest createStoredPromptRequest);

		string UpdateStoredPrompt(Requests.UpdateStoredPromptRequest updateStoredPromptRequest);

		void DeleteStoredPrompt(string id);
	}
}
