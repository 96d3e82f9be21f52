/*
 * Enumerates eight trigger condition kinds, such as Changed, ChangedFromTo and NullOrZero.
 */
namespace SaaS.ComponentConfigDefinition
{
    public enum BusinessRuleTriggerConditionType
    {
        And,
        Changed,
        ChangedFrom,
        ChangedTo,
        ChangeTo,
        ChangedFromTo,
        SetTo,
        NullOrZero
    }
}
