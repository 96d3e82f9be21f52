/*
 * Exposes SubSystemID.DATALAYER as a constant named DATALAYER.
 */
namespace ServiceManager.Logging
{
    public static class CommonSubsystem
    {
        public const SubSystemID DATALAYER = SubSystemID.DATALAYER;
    }
}
