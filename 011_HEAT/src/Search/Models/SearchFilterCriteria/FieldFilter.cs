/*
 * One field condition: a field name, an operator and a value, all held as strings.
 */
namespace HEAT.Search.Models.SearchFilterCriteria
{
    public class FieldFilter
    {
        public string FieldName { get; set; }

        public string Operator { get; set; }

        public string Value { get; set; }
    }
}
