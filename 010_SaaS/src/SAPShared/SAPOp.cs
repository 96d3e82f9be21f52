/*
 * Insert is an alias of Add (0); Update is 1 and AddLink is 2.
 */
namespace SaaS.SAPShared
{
    public enum SAPOp
    {
        Add = 0,
        Insert = Add,
        Update,
        AddLink
    }
}
