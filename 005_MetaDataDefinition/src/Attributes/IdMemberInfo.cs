/*
 * Holds one reflected id member, as built by IdAttribute.GetIdMemberInfo.
 */
using System.Reflection;

namespace MetaDataDefinition.Attributes
{
	public class IdMemberInfo
	{
		public MemberInfo mi;
	}
}
