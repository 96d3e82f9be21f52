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

		/// <summary>The rows of a source table, each by column name.</summary>
		IEnumerable<IDictionary<string, string>> GetRows(string tableName);
	}
}
