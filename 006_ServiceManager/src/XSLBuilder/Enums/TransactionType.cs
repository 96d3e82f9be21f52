/*
 * Written by name into each Transaction's type attribute; Insert is the default.
 */
namespace ServiceManager.XSLBuilder.Enums
{
    public enum TransactionType
    {
        Insert,
        Update,
        Upsert,
        Delete
    }
}
