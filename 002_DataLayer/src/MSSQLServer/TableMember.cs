/*
 * Kinds of table parts: columns, keys, default constraints, indexes, full-text indexes and
 * triggers, plus a generic Member.
 */
namespace MSSQLServer
{
    public enum TableMember
    {
        Member,
        Column,
        PrimaryKey,
        UniqueKey,
        ForeignKey,
        DefaultConstraint,
        Index,
        FulltextIndex,
        Trigger
    }
}
