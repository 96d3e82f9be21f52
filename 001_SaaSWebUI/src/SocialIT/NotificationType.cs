/*
 * Kinds of feed change that a broadcast reports to clients.
 */
namespace SaaS.WebUI.SocialIT
{
    public enum NotificationType
    {
        Insert,
        Update,
        Delete,
        NewRecord
    }
}
