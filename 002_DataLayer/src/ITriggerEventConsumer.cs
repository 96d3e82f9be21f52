/*
 * Contract for objects that hold a settable business-rule trigger event.
 */
namespace DataLayer
{
    public interface ITriggerEventConsumer
    {
        SaaS.ComponentConfigDefinition.BusinessRuleDef.Event TriggerEvent { get; set; }
    }
}
