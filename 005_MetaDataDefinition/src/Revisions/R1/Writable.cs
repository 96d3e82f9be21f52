/*
 * Static helpers that forward getting, inserting, updating and deleting a metadata object by id to
 * Meta.Writable, using the same session. T must be a class that implements both IReadOnlyMetaData
 * and IMetaData. The optional outerConnection defaults to null and is passed on unchanged.
 */
using DataLayer;

namespace MetaDataDefinition.Revisions.R1
{
	public static class Writable
	{
		public static T Get<T>(string id, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData
		{
			return Meta.Writable.Get<T>(id, session, outerConnection);
		}

		public static T Insert<T>(T value, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData
		{
			return Meta.Writable.Insert(value, session, outerConnection);
		}

		public static T Update<T>(T value, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData
		{
			return Meta.Writable.Update(value, session, outerConnection);
		}

		public static void Delete<T>(string id, ISessionContext session, IConnection outerConnection = null)
			where T : class, IReadOnlyMetaData, IMetaData
		{
			Meta.Writable.Delete<T>(id, session, outerConnection);
		}
	}
}
