/*
 * Plain holder for an untyped payload and four string identifiers, all public mutable fields.
 */
namespace DataLayer
{
	public class AfterCommitParams
	{
		public object data;
		public string AppId;
		public string UserId;
		public string Url;
		public string RecId;
	}
}
