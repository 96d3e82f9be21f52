/*
 * Names a field so that comparing it with a string through == or != yields a QueryFieldComparison
 * instead of a bool. Equals and GetHashCode compare and hash by FieldName alone.
 */
namespace DataLayer
{
    public class QueryFieldReference
    {
        public QueryFieldReference(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; private set; }

        public static QueryFieldComparison operator ==(QueryFieldReference field, string value)
        {
            return new QueryFieldComparison(field.FieldName, value, true);
        }

        public static QueryFieldComparison operator !=(QueryFieldReference field, string value)
        {
            return new QueryFieldComparison(field.FieldName, value, false);
        }

        public override bool Equals(object obj)
        {
            var other = obj as QueryFieldReference;
            // ReferenceEquals is used because other == null would bind to the string operator
            // above and return a QueryFieldComparison rather than a bool.
            return !ReferenceEquals(other, null) && string.Equals(other.FieldName, FieldName);
        }

        public override int GetHashCode()
        {
            return FieldName == null ? 0 : FieldName.GetHashCode();
        }
    }
}
