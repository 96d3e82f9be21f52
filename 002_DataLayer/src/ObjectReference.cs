/*
 * Holds a table reference and an object id that cannot be changed after construction.
 */
namespace DataLayer
{
    public class ObjectReference : IObjectReference
    {
        public string Id { get; private set; }

        public string TableRef { get; private set; }

        public ObjectReference(string tableRef, string id)
        {
            TableRef = tableRef;
            Id = id;
        }

        /// <summary>
        /// Each of these shared instances has only a fixed table reference word and a null Id. All
        /// code reads the same static object.
        /// </summary>
        public static readonly ObjectReference ThisObject = new ObjectReference("this", null);
        public static readonly ObjectReference OtherObject = new ObjectReference("other", null);
        public static readonly ObjectReference OuterObject = new ObjectReference("outer", null);
        public static readonly ObjectReference RelatedObject = new ObjectReference("related", null);
        public static readonly ObjectReference NamedContext = new ObjectReference("context", null);
    }
}
