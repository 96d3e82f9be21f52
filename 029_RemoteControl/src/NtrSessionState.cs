/*
 * States a gateway session can report; Unknown is the default value.
 */
namespace RemoteControl
{
    public enum NtrSessionState
    {
        Unknown,
        Pending,
        Active,
        Inactive
    }
}
