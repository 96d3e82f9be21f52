/*
 * Aliases the FrsAdmin filter names onto the BradalinAdmin filter property and method.
 */
namespace DataLayer
{
	public abstract partial class ObjectTableMap
	{
		public bool IsFilterFrsAdminContext
		{
			get { return IsFilterBradalinAdminContext; }
		}

		public void AddFrsAdminFilterField()
		{
			AddBradalinAdminFilterField();
		}
	}
}
