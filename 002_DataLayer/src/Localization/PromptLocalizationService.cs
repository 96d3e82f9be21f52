/*
 * Exposes prompt message localization through the service interface by passing all arguments
 * unchanged to LocalizationUtils.GetLocalizedPromptMessage.
 */
namespace DataLayer.Localization {
    public class PromptLocalizationService : IPromptLocalizationService {
        public string GetLocalizedPromptMessage(object promptMessage, string fieldName, string culture, IConnection connection, string functionName = "Prompt") {
            return LocalizationUtils.GetLocalizedPromptMessage(promptMessage, fieldName, culture, connection, functionName);
        }
    }
}
