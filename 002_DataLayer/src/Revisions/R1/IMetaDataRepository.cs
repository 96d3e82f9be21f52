/*
 * Write-side contract for metadata: get, insert, update and delete by type, each with a session
 * and an optional outer connection. Patch variants sit beside plain insert and update, and each of
 * these returns a T.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Revisions.R1
{
	public interface IMetaDataRepository
	{
		T Get<T>(string id, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData;

		T Insert<T>(T value, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData;

		T PatchInsert<T>(T value, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData;

		T Update<T>(T metadata, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData;

		T PatchUpdate<T>(T value, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData;

		void Delete<T>(string id, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData;

		/// <summary>
		/// Exposes a map from metadata types to string table names.
		/// </summary>
		IDictionary<Type, string> GetTypeTables();
	}
}
