/*
 * Makes inherited writes for validation data into no-ops: Insert, Update and Delete each return a
 * new empty result list without calling the base class or touching any stored data.
 */
using SaaS.StandardizedMetadata;

using System.Collections.Generic;
using System.Xml.Linq;


namespace SaaS.WebUI.MetadataServices
{
	public class ValidationDataUpdate : DataUpdate
	{
		public ValidationDataUpdate(ValidationDataAccess validationDataAccess, DataLayer.ISessionContext sessionContext) : base(validationDataAccess, sessionContext)
		{ }

		public override IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement standardizedDefinition)
		{
			return new List<TransactionalResult>();
		}

		public override IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement standardizedDefinition)
		{
			return new List<TransactionalResult>();
		}

		public override IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
		{
			return new List<TransactionalResult>();
		}
	}
}
