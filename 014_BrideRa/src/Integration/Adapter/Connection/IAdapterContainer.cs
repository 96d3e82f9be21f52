using System.Collections.Generic;
using BrideRa.Integration.Adapter.Configuration;
using CentralConfig.Contract;

namespace BrideRa.Integration.Adapter.Connection
{
	public interface IAdapterContainer
	{
		MetadataDef GetMetadataDef();

		IEnumerable<string> GetMetadataTableNames();

		MDTableDef GetMetadataTable(string tableName);
	}
}
