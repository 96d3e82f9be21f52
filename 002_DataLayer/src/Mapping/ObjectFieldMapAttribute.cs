/*
 * BOFieldAttribute variant that also records a DBDataType.
 */
namespace DataLayer.Mapping{	
	public class ObjectFieldMapAttribute : BOFieldAttribute
	{
		public MetaDataDefinition.DBDataType DataType { get; set; }
		
		public ObjectFieldMapAttribute() : base()
		{
		}
	}    
}
