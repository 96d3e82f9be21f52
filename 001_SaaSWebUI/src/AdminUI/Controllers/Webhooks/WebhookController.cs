/*
 * Defines the data shapes for the admin webhook calls: an incoming request model mapped to
 * camel-case JSON names, an outgoing DTO copied from read-only IWebhookMetaData, and a small
 * result type carrying a success flag and a message.
 */
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using System;
using System.Web.Script.Serialization;
using System.Web.UI;


namespace SaaS.WebUI.AdminUI.Controllers.Webhooks
{
    public class WebhookRequestModel
    {
        /// <summary>
        /// Newtonsoft.Json reads and writes Id as "id" through EmptyStringJsonConverter, while
        /// ScriptIgnore leaves it out when JavaScriptSerializer handles the object.
        /// </summary>
        [JsonProperty("id")]
        [JsonConverter(typeof(EmptyStringJsonConverter))]
        [ScriptIgnore]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }


        [JsonProperty("endpointExtension")]
        [JsonConverter(typeof(EmptyStringJsonConverter))]
        public string EndpointExtension { get; set; }

        [JsonProperty("quickActionId")]
        [JsonConverter(typeof(EmptyStringJsonConverter))]
        public string QuickActionId { get; set; }

        [JsonProperty("isDisabled")]
        public bool IsDisabled { get; set; }
    }

    public class WebhookResponseDto
    {
        /// <summary>
        /// Copies every value at construction, so later changes to the metadata object are not
        /// reflected in the DTO.
        /// </summary>
        public WebhookResponseDto(MetaDataDefinition.Revisions.R1.ReadOnly.IWebhookMetaData webhookMetaData)
        {
            Id = webhookMetaData.Id;
            Name = webhookMetaData.Name;
            Description = webhookMetaData.Description;
            EndpointExtension = webhookMetaData.EndpointExtension;

            // The id comes from the metadata's QuickAction_Valid member and the display name from
            // QuickAction, so both the reference and its readable name reach the client.
            QuickActionId = webhookMetaData.QuickAction_Valid;
            QuickActionName = webhookMetaData.QuickAction;

            IsDisabled = webhookMetaData.IsDisabled;

            LastModified = webhookMetaData.LastModified;
            ModifiedBy = webhookMetaData.ModifiedBy;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string EndpointExtension { get; set; }

        public string QuickActionId { get; set; }

        public string QuickActionName { get; set; }

        public bool IsDisabled { get; set; }

        public DateTime LastModified { get; set; }

        public string ModifiedBy { get; set; }
    }

    public partial class WebhookResponseModel
    {
        public WebhookResponseModel()
        {
        }

        /// <summary>
        /// Lets a caller set both the outcome flag and the message in one step.
        /// </summary>
        public WebhookResponseModel(bool isSuccess, string message)
        {
            this.IsSuccess = isSuccess;
            this.Message = message;
        }

        public bool IsSuccess { get; set; }

        public string Message { get; set; }
    }

}
