/*
 * Concrete web service quick action whose InputParameters list starts null and is handed to
 * IIPCMWebServiceActionMetaData without copying.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class IPCMWebServiceActionMetaData : QuickActionMetaData, IIPCMWebServiceActionMetaData
	{
		public List<WSParameterValue> InputParameters { get; set; }

		IReadOnlyList<WSParameterValue> IIPCMWebServiceActionMetaData.InputParameters => InputParameters;
	}
}
