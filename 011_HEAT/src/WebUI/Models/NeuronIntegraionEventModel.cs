/*
 * The event body that CreateNeuronIntegrationEvent serializes to JSON: workflow, object name and
 * record id, event type, tenant and user fields.
 */
namespace HEAT.WebUI.Models
{
    public class NeuronIntegraionEventModel
    {
        public string WorkflowId { get; set; }

        public string BusinessObjectName { get; set; }

        public string RecId { get; set; }

        public string EventType { get; set; }

        public string TenantId { get; set; }

        public string CreatedBy { get; set; }

        public string LastModBy { get; set; }
    }
}
