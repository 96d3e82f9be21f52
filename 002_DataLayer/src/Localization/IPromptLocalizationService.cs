/*
 * Localizes a prompt message for a field and culture; the function name defaults to Prompt.
 */
namespace DataLayer.Localization;

public interface IPromptLocalizationService
{
    string GetLocalizedPromptMessage(object promptMessage, string fieldName, string culture, IConnection connection, string functionName = "Prompt");
}
