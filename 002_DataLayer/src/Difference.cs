/*
 * Records one difference between a source and a target value at an accessor tree path, with its
 * conflict resolution status, and renders it as text. Values are formatted by the accessor's
 * FieldType, so entity lists show identity values rather than whole items.
 */
using System.Linq;
using System.Collections;
using System.Text;

namespace DataLayer
{
    public class Difference
    {
        /// <summary>
        /// The parameterless constructor starts the status at Conflict; the three-argument one
        /// leaves it at the enum default.
        /// </summary>
        public Difference() 
        { 
            ConflictResolutionStatus = ConflictResolutionStatus.Conflict; 
        }
        
        public Difference(AccessorNode accessor, object source, object target)
        {
            this.Accessor = accessor;
			this.SourceValue = source;
			this.TargetValue = target;
        }
        
        public AccessorNode Accessor { get; set; }

        public object SourceValue { get; set; }
	    
        public object TargetValue { get; set; }
        
        public ConflictResolutionStatus ConflictResolutionStatus { get; set; }
        
        /// <summary>
        /// Produces the path line, then indented lines for status, source value and target value.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            
            string path = this.Accessor.GetPath();
            sb.AppendLine(path);
            sb.Append("   Status : "); sb.AppendLine(this.ConflictResolutionStatus.ToString());
            sb.Append("   --> Source value : "); sb.AppendLine(ValueToString(this.SourceValue));
            sb.Append("   --> Target value  : "); sb.AppendLine(ValueToString(this.TargetValue));
            
            return sb.ToString();
        }
        
	    /// <summary>
	    /// Entity lists print each item's identity value, as in "[ 3, 7 ]", and value lists print
	    /// each item's ToString; null prints "null". Unlisted FieldTypes throw
	    /// NotImplementedException.
	    /// </summary>
	    private string ValueToString(object value)
        {
            switch (this.Accessor.FieldType)
            {
                case FieldType.Object:
                case FieldType.Dictionary:
                    return value == null ? "null" : value.ToString();


                case FieldType.EntityList:
                case FieldType.EntitySet:
                    if (value == null) return "null";
                    AbstractFieldInfo idInfo = AccessorNode.GetListItemIdentityFieldInfo((IList)value);
                    return ListToString((value as IList).Cast<object>().Select(v => idInfo.GetValue(v).ToString()));

                case FieldType.ValueList:
                case FieldType.ValueSet:
                    if (value == null) return "null";
                    return ListToString((value as IList).Cast<object>().Select(v => v.ToString()));

                default:
                    throw new System.NotImplementedException();
            }
        }
        
	    private string ListToString(System.Collections.Generic.IEnumerable<string> list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[ ");
            // The separator starts empty and becomes ", " after the first item, so there is no
            // leading comma; an empty list gives "[  ]".
            string itemSeparator = "";
            foreach (string obj in list)
            {
                sb.Append(itemSeparator);
                sb.Append(obj.ToString());
                itemSeparator = ", ";
            }
            sb.Append(" ]");
            return sb.ToString();
        }
    }
}
