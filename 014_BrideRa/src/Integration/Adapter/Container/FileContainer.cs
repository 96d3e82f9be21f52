/*
 * Exposes a FileConnection's files as tables. The table names are the file names, the columns come
 * from each file's first CSV line, and every later line becomes a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrideRa.Integration.Adapter.Configuration;
using BrideRa.Integration.Adapter.Connection;
using BrideRa.Integration.Adapter.Files;
using CentralConfig.Contract;

namespace BrideRa.Integration.Adapter.Container
{
	/// <summary>
	/// The tables of a file connection: one a file, named by the file's name, its columns named by the file's first line.
	/// </summary>
	public class FileContainer : IAdapterContainer
	{
		private readonly FileConnection _connection;

		public FileContainer(FileConnection connection)
		{
			_connection = connection;
		}

		public MetadataDef GetMetadataDef()
		{
			return new MetadataDef { Name = _connection.Folder, Tables = GetMetadataTableNames().Select(GetMetadataTable).ToList() };
		}

		public IEnumerable<string> GetMetadataTableNames()
		{
			return _connection.GetFileNames();
		}

		public MDTableDef GetMetadataTable(string tableName)
		{
			var header = _connection.ReadLines(tableName).FirstOrDefault() ?? new List<string>();
			// Header names are trimmed; an empty file gives a table with no fields.
			return new MDTableDef { Name = Path.GetFileName(tableName), Fields = header.Select(h => h.Trim()).ToList() };
		}

		public IEnumerable<IDictionary<string, string>> GetRows(string tableName)
		{
			var lines = _connection.ReadLines(tableName);
			var header = lines.FirstOrDefault() ?? new List<string>();
			foreach (var line in lines.Skip(1))
			{
				var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				for (var i = 0; i < header.Count; i++)
				{
					// Cells match header names by position: missing trailing cells become empty,
					// cells past the header are dropped, and a repeated header name keeps the
					// value of its last column.
					row[header[i].Trim()] = i < line.Count ? line[i] : string.Empty;
				}

				yield return row;
			}
		}
	}
}
