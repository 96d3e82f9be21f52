using System;
using System.Collections.Generic;


namespace DataLayer
{
	public static class DdlController
	{
		private static readonly Dictionary<string, SQLDdlTracker> s_DdlTracker = new Dictionary<string, SQLDdlTracker>(StringComparer.OrdinalIgnoreCase);

		internal static IDdl GetDdl(IConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException();
			}

			switch (connection.Mode)
			{
				case ExecutionMode.Immediate:
					return DdlInternal.DDL;
				case ExecutionMode.Tracking:
					lock (s_DdlTracker)
					{
						if (s_DdlTracker.TryGetValue(connection.ApplicationID, out SQLDdlTracker ddl) && ddl != null)
						{
							return ddl;
						}
					}
					break;
			}

			throw new ApplicationException();
		}

		public static bool IsTrackingEnabled(string applicationId)
		{
			if (string.IsNullOrEmpty(applicationId))
			{
				return false;
			}

			lock (s_DdlTracker)
			{
				return s_DdlTracker.ContainsKey(applicationId);
			}
		}
		public static bool IsTrackingEnabled(IConnection connection)
		{
			return connection.Mode == ExecutionMode.Tracking;
		}


		/// <summary>
		/// To use SchemasController, DataLayer.Contract needs to be a signed assembly.
		/// This assembly can not be signed because of AWS dependency.
		/// Due to this reason using object, as parameter type. Providing method to use SchemasController till the time 
		/// DatabaseSchema is strongly named.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="schema"></param>
		public static void BeginTracking(IConnection connection, object schema)
		{
			if (connection.Mode == ExecutionMode.Tracking)
			{
				throw new ApplicationException("Connection is already tracking DDL changes.");
			}

			if (connection.Transaction != null)
			{
				throw new ApplicationException("Commit or Rollback existing trannsaction before starting DDL tracking.");
			}

			lock (s_DdlTracker)
			{
				if (s_DdlTracker.ContainsKey(connection.ApplicationID))
				{
					throw new ApplicationException("Only one instance of DDL change tracker allowed per application.");
				}

				connection.SetExecutionMode(ExecutionMode.Tracking);
				s_DdlTracker.Add(connection.ApplicationID, new SQLDdlTracker(connection, (MSSQLServer.Schema)schema));
			}
		}
		
		public static object EndTracking(IConnection connection, bool commit = true)
		{
			if (connection.Mode != ExecutionMode.Tracking)
			{
				throw new ApplicationException("This connection is not tracking any DDL changes.");
			}

			if (connection.Transaction != null)
			{
				throw new ApplicationException("Commit or Rollback existing trannsaction before ending DDL tracking.");
			}

			lock (s_DdlTracker)
			{
				connection.SetExecutionMode(ExecutionMode.Immediate);

				if (s_DdlTracker.TryGetValue(connection.ApplicationID, out SQLDdlTracker ddl))
				{
					s_DdlTracker.Remove(connection.ApplicationID);
				}

				if (ddl == null)
				{
					return null;
				}

				return commit ? ddl.Schema : ddl.BaseSchema;
			}
		}

		/// <summary>
		/// To use SchemasController, DataLayer.Contract needs to be a signed assembly.
		/// This assembly can not be signed because of AWS dependency.
		/// Due to this reason using object, as parameter type. Providing method to use SchemasController till the time 
		/// DatabaseSchema is strongly named.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="schema"></param>
		/// <param name="overrideSchema"></param>
		public static bool BeginTracking(IConnection connection, object schema, bool overrideSchema)
		{
			if (!overrideSchema)
			{
				throw new ApplicationException("The tracking DDL schema changes can not be overrided.");

			}
			if (connection.Transaction != null)
			{
				throw new ApplicationException("Commit or Rollback existing trannsaction before starting DDL tracking.");
			}

			lock (s_DdlTracker)
			{
				if (s_DdlTracker.TryGetValue(connection.ApplicationID, out SQLDdlTracker ddl))
				{
					ddl.Schema = (MSSQLServer.Schema)schema;
					connection.SetExecutionMode(ExecutionMode.Tracking);
					return true;
				}

				s_DdlTracker.Add(connection.ApplicationID, new SQLDdlTracker(connection, (MSSQLServer.Schema)schema));

				connection.SetExecutionMode(ExecutionMode.Tracking);

				return false;
			}
		}
	}
}
