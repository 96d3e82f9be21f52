namespace DataLayer
{
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Globalization;
	using System.Linq;
	using System.Text.RegularExpressions;
	using DataLayer.DbMaintenance;
	using DataLayer.Localization;
	using Logging;
	using MetaDataDefinition.Revisions.R1;
	using MetaDataDefinition.Revisions.R1.ReadOnly;
	using Microsoft.Data.SqlClient;
	using static QuerySyntax;

	/// <summary>
	/// These are limits used when validating user-supplied schema names. Table and column names
	/// share the 128-character limit.
	/// </summary>
	static class DbValidationInfo
	{
		public const int MaxTableNameLength = 128;
		public const int MaxColumnNameLength = 128;
		public const int MaxColumnsInTable = 1024;
		public const int MaxSizeCharDataType = 8000;
		public const int MaxSizeNCharDataType = 4000;
		public const int MaxDigitsForNumberField = 28;

		/// <summary>
		/// Every entry, including the first and the last, sits between commas so that the
		/// comma-wrapped search in IsReservedword sees each one as a whole word. Any new entry must
		/// keep a comma on both sides and must not contain a comma itself.
		/// </summary>
		const string ReservedWords =
			",ABSOLUTE,ACCESS,ACK,ACTION,ACTIVITYLOG,ADD,ADJUST,ADJUSTING,AFTER,ALIAS,ALL,ALLOCATE,ALPHANUMERIC" +
			",ALTER,AND,ANY,APPLY,ARE,AS,ASC,ASCII,ASSERTION,AT,ATOMIC,ATTRIBUTE,AUDIT,AUTHORITY,AUTHORIZATION,AUTOCOMMIT" +
			",AUTOINCREMENT,AVG,BACKUP,BACKWARD,BEFORE,BEGIN,BELL,BETWEEN,BINARY,BIT,BM,BOOLEAN,BOTH,BREAK,BROWSE" +
			",BTITLE,BULK,BY,BYE,BYTE,CACHE,CASCADE,CASCADED,CASE,CAST,CATALOG,CENTER,CHAR,CHAR_LENGTH,CHARACTER" +
			",CHARACTER_LENGTH,CHECK,CHECKPOINT,CLIENT,CLOSE,CLUSTER,CLUSTERED,COALESCE,COLLATE,COLLATION,COLAUTH" +
			",COLUMN,COMMANDSIZE,COMMENT,COMMIT,COMPRESS,COMPRESSION,COMPUTE,CONFIGURE,CONFIRM,CONNECT,CONNECTION" +
			",CONSTRAINT,CONSTRAINTS,CONTINUE,CONTROLROW,CONVERT,COPY,CORRESPONDING,COUNT,COUNTER,CREATE,CREATOR" +
			",CROSS,CURRENCY,CURRENT,CURRENT_DATE,CURRENT_TIME,CURRENT_TIMESTAMP,CURRENT_USER,CURSOR,CURSORNAME" +
			",DATA,DATABASE,DATABASES,DATE,DATEPICTURE,DATETIME,DATETIMEPICTURE,DAY,DAYS,DB2,DBA,DBAREA,DBASPACE" +
			",DBCC,DBDIR,DEALLOCATE,DEBUG,DEC,DECHO,DECIMAL,DECLARE,DEFAULT,DEFERRABLE,DEFERRED,DEINSTALL,DELETE" +
			",DESC,DESCRIBE,DESCRIPTOR,DEVICESIZE,DIAGNOSTICS,DIF,DIRECT,DISALLOW,DISCONNECT,DISK,DISTINCT,DISTINCTROW" +
			",DO,DOMAIN,DONE,DOUBLE,DROP,DUMMY,DUMP,DUP,DURATION,DYNAMIC,EACH,ECHO,EDIT,ELSE,ELSEIF,END,END_EXEC" +
			",ENDIF,EQV,ERASE,ERRLVL,ERROREXIT,ERRORLEVEL,ERRORS,ESCAPE,ETIME,ETONE,EVENT,EXCEPT,EXCEPTION,EXCLUSIVE" +
			",EXEC,EXECUTE,EXISTS,EXIT,EXPIREDATE,EXPLAIN,EXTENSION,EXTERNAL,EXTRACT,FALSE,FETCH,FETCHTHROUGH,FILE" +
			",FILLFACTOR,FILTER,FILTERROW,FIRST,FLOAT,FLOAT4,FLOAT8,FLOPPY,FOR,FOREIGN,FOUND,FROM,FULL,GENERAL" +
			",GET,GETDEFAULT,GLOBAL,GO,GOTO,GRANT,GRANTEE,GROUP,HASHED,HAVING,HEADING,HELP,HISFILESIZE,HOLD,HOLDLOCK" +
			",HOUR,HOURS,ID,IDENTIFIED,IDENTITY,IDENTITY_INSERT,IDENTITYCOL,IEEEDOUBLE,IEEESINGLE,IF,IGNORE,IMMEDIATE" +
			",IMP,IN,INCLUDE,INCREMENT,INDENT,INDEX,INDEXES,INDICATOR,INIT,INITIAL,INITIALLY,INLINE,INMESSAGE,INNER" +
			",INOUT,INPUT,INSENSITIVE,INSERT,INSTALL,INSTEAD,INT,INTEGER,INTEGER1,INTEGER2,INTEGER4,INTERSECT,INTERVAL" +
			",INTO,IS,ISOLATION,IXNAME,JOIN,KEY,KILL,LABEL,LANGUAGE,LAST,LEADING,LEAVE,LEFT,LEVEL,LIKE,LIMIT,LINENO" +
			",LINESIZE,LINESPACE,LINEWRAP,LIST,LM,LOAD,LOADBUFFER,LOADVERSION,LOCAL,LOCALLY,LOCATION,LOCK,LOG,LOGBACKUP" +
			",LOGFILEPREALLOC,LOGFILESIZE,LOGICAL,LOGICAL1,LOGS,LONG,LONGBINARY,LONGINFERS,LONGLENGTH,LONGOFFSET,LONGTEXT" +
			",LOOP,LOWER,MATCH,MAX,MAXEXTENTS,MEMBERSHIP,MEMO,MICROSECOND,MICROSECONDS,MIN,MINUS,MINUTE,MINUTES" +
			",MIRROREXIT,MOD,MODE,MODIFY,MODULE,MONEY,MONTH,MONTHS,NAMED,NAMES,NATIONAL,NATURAL,NCHAR,NEW,NEWDB,NEWPAGE" +
			",NEXT,NEXTLOG,NO,NOAUDIT,NOCHECK,NOCOMPRESS,NODE,NOINIT,NONCLUSTERED,NOPREBUILD,NOT" +
			",NOT NULL,NOTE,NOUNLOAD,NOWAIT,NULL,NULLIF,NULLS,NUMBER,NUMERIC,OCTET_LENGTH,OF,OFF,OFFLINE,OFFSETS,OLD" +
			",OLEOBJECT,ON,ONCE,ONLINE,ONLY,OPEN,OPTIMIZEDBULK,OPTION,OPTIONS,OR,ORDER,OTHERS,OUT,OUTER,OUTMESSAGE" +
			",OUTPUT,OVER,OVERLAPS,OWNERACCESS,PAD,PAGE,PAGESIZE,PARAMETERS,PARTIAL,PARTITIONS,PASSWORD,PAUSE,PCTFREE" +
			",PERCENT,PERFORM,PERM,PERMANENT,PICTURE,PIPE,PIVOT,PLAN,PLANONLY,POSITION,POST,PRECISION,PREPARE,PRESERVE" +
			",PRESERVECONTEXT,PRIMARY,PRINT,PRINTLEVEL,PRIOR,PRIVILEGES,PROC,PROCEDURE,PROCESSEXIT,PUBLIC,PUT,QUALIFIER" +
			",QUIT,RAISERROR,RAW,READ,READONLY,READONLYDATABASE,READTEXT,REAL,RECONFIGURE,RECOVERY,REFERENCE,REFERENCES" +
			",REFERENCING,REFINTCHECK,REL,RELATIVE,RELEASE,REMARK,RENAME,REORGANIZE,REPLICATION,REPORT,RESIGNAL,RESOURCE" +
			",RESTORE,RESTRICT,RESTRICTION,RESULT,RESUME,RETAINDAYS,RETRIEVE,RETURN,REVOKE,RIGHT,RM,ROLLBACK,ROLLFORWARD" +
			",ROW,ROWCOUNT,ROWID,ROWLABEL,ROWNUM,ROWS,RULE,RUN,SAVE,SAVEPOINT,SCHEDULE,SCHEMA,SCREEN,SCROLL,SCROLLROW" +
			",SECOND,SECONDS,SECTION,SELECT,SELECTLISTNAME,SEQUENCE,SERIALIZABLE,SERVER,SESSION,SESSION_USER,SET,SETUSER" +
			",SHARE,SHORT,SHOW,SIGNAL,SINGLE,SIZE,SMALLINT,SNAPSHOT,SOME,SORTSPACE,SPACE,SPANLIMIT,SPOOL,SQL,SQLBASE" +
			",SQLCODE,SQLERROR,SQLSTATE,START,STATEMENT,STATISTICS,STDEV,STDEVP,STOGROUP,STORE,STRING,SUBSTRING" +
			",SUBTITLE,SUBTRANS,SUBTRANSACTION,SUCCESSFUL,SUM,SYNCREATOR,SYNNAME,SYNONYM,SYSDATE,SYSDATETIME" +
			",SYSTEM,SYSTEM_USER,SYSTIME,SYSTIMEZONE,TABAUTH" +
			",TABLE,TABLEID,TAPE,TBNAME,TCOUNT,TEMP,TEMPORARY,TEXT,TEXTSIZE,THEN,TIME,TIMEOUT,TIMEPICTURE,TIMESTAMP" +
			",TIMEZONE,TIMEZONE_HOUR,TIMEZONE_MINUTE,TM" +
			",TO,TOP,TPONE,TRAILING,TRAN,TRANSACTION,TRANSFORM,TRANSLATE" +
			",TRIGGER,TRIM,TRUE,TRUNCATE,TSEQUAL,TTITLE,TYPE,UID,UNCOMMITTED,UNDO,UNION,UNIQUE,UNKNOWN,UNLOAD,UPDATE" +
			",UPDATETEXT,UPPER,USAGE,USE,USER,USERERROR,USING,VALIDATE,VALUE,VALUES,VAR,VARBINARY,VARCHAR,VARCHAR2" +
			",VARIABLE,VARP,VARYING,VERSION,VIEW,VOLUME,WAIT,WAITFOR,WHEN,WHENEVER,WHERE,WHILE,WIDTH,WITH,WITHOUT,WKS" +
			",WORK,WRAP,WRITE,WRITETEXT,XOR,YEAR,YEARS,YESNO,ZONE,DISTRIBUTED,";

		static bool IsReservedword(string sWord)
		{
			// Wrapping the word in commas means only a whole list entry can match. For example,
			// "ADD" becomes ",ADD," and is found, while "ADDRESS" becomes ",ADDRESS," and is not.
			// A word containing a comma could match across two entries, but IsIdentifierValid
			// rejects commas before this runs.
			sWord = "," + sWord + ",";
			return ReservedWords.IndexOf(sWord, StringComparison.InvariantCultureIgnoreCase) >= 0;
		}

		/// <summary>
		/// Checks run in a fixed order, and the first failure sets msg and returns false. On
		/// success, msg is left unchanged.
		/// </summary>
		public static bool IsIdentifierValid(string sName, int nMaxLength, ref string msg)
		{
			// This check must come before sName[0] below, which would throw on an empty string.
			if (string.IsNullOrEmpty(sName))
			{
				msg = S._S("Name not specified");
				return false;
			}

			// An overlong name throws ApplicationException instead of returning false with msg
			// set, so callers get an exception for this case only. The message reads, for example,
			// "Maximum length is 128".
			if (sName.Length > nMaxLength)
			{
				string str = "Name is too long. Maximum length is {0}";
				var strArray = new[] { nMaxLength.ToString() };
				throw new ApplicationException(S._S(str, strArray));
			}

			// char.IsLetter accepts any Unicode letter, not only ASCII. A leading digit fails:
			// "1abc" is rejected here, while "abc1" passes.
			char first = sName[0];
			if ((!char.IsLetter(first)) && (first != '_') && (first != '@'))
			{
				msg = S._S("First character must be a letter, underscore (_) or at-sign (@)");
				return false;
			}

			// \w already covers letters, digits and underscore, so this matches only characters
			// outside that set plus @, $ and #. For example, "my-table" or "my table" fails here.
			var regice = new Regex(@"[^\w@$#]");
			if (regice.IsMatch(sName))
			{
				msg = S._S("Only characters allowed are letters, digits, at-signs (@), dollar signs ($), underscores (_) and pound signs (#)");
				return false;
			}

			// The reserved-word check comes last, after the name is known to contain only word
			// characters, so the comma-delimited lookup cannot be spanned.
			if (IsReservedword(sName))
			{
				msg = S._S("It is a reserved word");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Table names follow the general identifier rules with a limit of MaxTableNameLength
		/// (128).
		/// </summary>
		public static bool IsTableNameValid(string sName, ref string msg)
		{
			if (!IsIdentifierValid(sName, MaxTableNameLength, ref msg))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Column names follow the general identifier rules with a limit of MaxColumnNameLength
		/// (128).
		/// </summary>
		public static bool IsFieldNameValid(string sName, ref string msg)
		{
			if (!IsIdentifierValid(sName, MaxColumnNameLength, ref msg))
			{
				return false;
			}

			return true;
		}
	}

	/// <summary>
	/// Wrapper functions for DDL to avoid embedding DDL directly in calling code. This is mostly due to the fact that up until SQL 2000, DDL does not support parameterization.
	///
	/// </summary>
	public static class DDL
	{
		/// <summary>
		/// Returns the query timeout configured (in the <b>DDLQueryTimeout</b> configuration key), or 1800 seconds (30 minutes) if nothing is configured, for use with potentially long-running DDL statements.
		/// </summary>
		/// <returns>The configured DDL query timeout value</returns>
		public static int GetQueryTimeout()
		{
			// A missing key becomes "", which fails to parse and leaves ddlTimeout at 0. Any
			// parsed value under 120, including zero and negatives, also falls back to 1800. For
			// example, "90" gives 1800 and "600" gives 600.
			int.TryParse(ConfigurationManager.AppSettings["DDLQueryTimeout"] ?? "", out int ddlTimeout);
			if (ddlTimeout < 120)
			{
				return 30 * 60;
			}

			return ddlTimeout;
		}

		/// <summary>
		/// <p>Returns a DB query timeout, typically calculated for non-DDL operations from thread context and not as DDL, used in places where time constraints of operation are such that the hard-coded 120 seconds timeout is unreasonable.</p>
		/// <p>Gets the value from the configuration key <b>ThreadLevelDbDmlTimeoutSeconds</b>, defaulting to 300 (5 minutes) when a value is not specified in the configuration.</p>
		/// </summary>
		/// <returns>The configured DB query timeout in seconds</returns>
		public static int GetConfiguredThreadLevelDbDmlTimeoutSeconds()
		{
			// A missing, unparsable or too-small value gives 300. For example, "45" gives 300 and
			// "900" gives 900.
			int.TryParse(ConfigurationManager.AppSettings["ThreadLevelDbDmlTimeoutSeconds"] ?? "", out int dmlTimeout);
			if (dmlTimeout < 60)
			{
				// by default, set it to legacy 5 minutes, but override with configuration value where found valid
				return 5 * 60;
			}

			return dmlTimeout;
		}

		/// <summary>
		/// Drops a table if it exists.
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Real table name to drop</param>
		public static void QuietDropTable(IConnection connection, string tableName)
		{
			// The existence check and the drop are two separate calls. A missing table is skipped
			// silently instead of raising an error.
			if (SchemaQuery.TableExists(connection, tableName))
			{
				DropTable(connection, tableName);
			}
		}

		/// <summary>
		/// Drops a constraint, if it exists
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table where constraint exists</param>
		/// <param name="constraintName">Name of the constraint to drop</param>
		public static void QuietDropConstraint(IConnection connection, string tableName, string constraintName)
		{
			// Null is forwarded as the fourth argument of the existence check.
			if (SchemaQuery.ConstraintExists(connection, tableName, constraintName, null))
			{
				DropConstraint(connection, tableName, constraintName);
			}
		}

		/// <summary>
		/// Drops a trigger, if it exists
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table where trigger exists</param>
		/// <param name="triggerName">Name of the trigger to drop</param>
		public static void QuietDropTrigger(IConnection connection, string triggerName, string tableName)
		{
			// The public parameter order is (triggerName, tableName). The call passes the object
			// kind as the literal "trigger" and no system object table.
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.DropObjectIfExists(connection, triggerName, "trigger", tableName, null);
		}

		/// <summary>
		/// Drops a database and clears all connection pools.
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="dbName">Logical name of the database to be dropped</param>
		internal static void DropDatabase(IConnection connection, string dbName)
		{
			// Pools are cleared only after Execute returns. If the drop throws, the pools are left
			// as they were.
			var db = new DropDatabase(dbName) { Connection = connection };
			db.Execute();
			Connection.ClearAllPools();
		}

        /// <summary>
        /// Drops an object if it exists
        /// </summary>
        /// <param name="objectName">Name of the object to drop</param>
        /// <param name="objectType">Type of the object</param>
        /// <param name="connection">Database connection</param>
        /// <param name="sysObjectTableName">Name of the system object table to look the object up in</param>
        public static void DropObjectIfExists(string objectName, string objectType, IConnection connection, string sysObjectTableName = null)
        {
            var ddl = DdlController.GetDdl(connection);
            // No table name is given here, unlike QuietDropTrigger, so the lookup is by object
            // name and type only.
            ddl.DropObjectIfExists(connection, objectName, objectType, null, sysObjectTableName);
        }

		public static void DropUserDataTypeIfExists(IConnection connection, string name, string schema = null)
		{
			DdlInternal.DropUserDataTypeIfExists(connection, name, schema);
		}

		public static void CreateUserDataTypeTable(IConnection connection, Table table, IEnumerable<DBColumn> columns)
		{
			DdlInternal.CreateUserDataTypeTable(connection, table, columns);
		}

		/// <summary>
		/// Creates a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="table">Table information</param>
		/// <param name="columns">Columns to create in the table</param>
		public static void CreateTable(IConnection connection, Table table, IEnumerable<DBColumn> columns)
		{
			// Every wrapper in this class resolves its IDdl from the connection on each call. No
			// implementation is cached here.
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateTable(connection, table, columns);
		}

		/// <summary>
		/// Drops a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table to drop</param>
		public static void DropTable(IConnection connection, string tableName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.DropTable(connection, tableName);
		}

		/// <summary>
		/// Renames a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="oldName">Name of the table to be renamed</param>
		/// <param name="newName">New name to give to the table</param>
		public static void RenameTable(IConnection connection, string oldName, string newName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.RenameTable(connection, oldName, newName);
		}

		public static void CreateTableView(IConnection connection, string tableName, string viewName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateTableView(connection, tableName, viewName);
		}

		public static void CreateView(IConnection connection, string sqlStmt, string viewName, IList<Table2ViewColumn> viewColumns)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateView(connection, sqlStmt, viewName, viewColumns);
		}

		/// <summary>
		/// Creates a table from a query
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="table">Table information</param>
		public static void CreateTableFromQuery(IConnection connection, Table table)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateTableFromQuery(connection, table);
		}

		/// <summary>
		/// Add a column to a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table to add the column in</param>
		/// <param name="column">Definition of the column to add</param>
		public static void AddColumn(IConnection connection, string tableName, DBColumn column)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AddColumn(connection, tableName, column);
		}

		/// <summary>
		/// Rename an existing column
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table</param>
		/// <param name="oldName">Existing column's current name</param>
		/// <param name="newName">New name for the column</param>
		public static void RenameColumn(IConnection connection, string tableName, string oldName, string newName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.RenameColumn(connection, tableName, oldName, newName);
		}

		public static void ExecuteSPtoStoreDiscoveryId(IConnection connection, string discoveryIds)
		{
			var ddl = DdlController.GetDdl(connection);
			ddl.ExecuteSPtoStoreDiscoveryId(connection, discoveryIds);
		}

		/// <summary>
		/// Alter column properties of an existing column in a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table</param>
		/// <param name="column">Definition of the column to add</param>
		public static void AlterColumn(IConnection connection, string tableName, DBColumn column)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AlterColumn(connection, tableName, column);
		}

		/// <summary>
		/// Drop an existing column from a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table</param>
		/// <param name="columnName">Name of the column to drop</param>
		public static void DropColumn(IConnection connection, string tableName, string columnName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.DropColumn(connection, tableName, columnName);
		}

		public static void AddPrimaryKeyConstraint(IConnection connection, string tableName, ColumnConstraint constraint)
		{
			// This relies on Table's explicit conversion from string and then forwards to the
			// Table overload below.
			AddPrimaryKeyConstraint(connection, (Table)tableName, constraint);
		}

		/// <summary>
		/// This uses the same string-to-Table conversion as AddPrimaryKeyConstraint.
		/// </summary>
		public static void AddUniqueConstraint(IConnection connection, string tableName, ColumnConstraint constraint)
		{
			AddUniqueConstraint(connection, (Table)tableName, constraint);
		}

		/// <summary>
		/// This uses the same string-to-Table conversion as AddPrimaryKeyConstraint.
		/// </summary>
		public static void AddDefaultValueConstraint(IConnection connection, string tableName, ColumnConstraint constraint)
		{
			AddDefaultValueConstraint(connection, (Table)tableName, constraint);
		}

		/// <summary>
		/// Adds a primary key constraint to a table
		/// </summary>
        /// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table adding the constraint</param>
		/// <param name="constraint">Definition of the constraint</param>
		public static void AddPrimaryKeyConstraint(IConnection connection, Table tableName, ColumnConstraint constraint)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AddPrimaryKeyConstraint(connection, tableName, constraint);
		}

		/// <summary>
		/// Adds a unique index to a table
		/// </summary>
        /// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table to add the unique index</param>
		/// <param name="constraint">Definition of the unique index</param>
		public static void AddUniqueConstraint(IConnection connection, Table tableName, ColumnConstraint constraint)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AddUniqueConstraint(connection, tableName, constraint);
		}

		/// <summary>
		/// Adds a default value constraint for a column
		/// </summary>
        /// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table containing the column</param>
		/// <param name="constraint">Definition of the constraint</param>
		public static void AddDefaultValueConstraint(IConnection connection, Table tableName, ColumnConstraint constraint)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AddDefaultValueConstraint(connection, tableName, constraint);
		}

		/// <summary>
		/// Adds a foreign key constraint to a table
		/// </summary>
        /// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table to add the constraint to</param>
		/// <param name="constraint">Definition of the foreign key constraint</param>
		public static void AddForeignKeyConstraint(IConnection connection, string tableName, ForeignKeyConstraint constraint)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AddForeignKeyConstraint(connection, tableName, constraint);
		}

		/// <summary>
		/// Drops a constraint
		/// </summary>
        /// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table having the constraint</param>
		/// <param name="constraintName">Name of the constraint to drop</param>
		public static void DropConstraint(IConnection connection, string tableName, string constraintName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.DropConstraint(connection, tableName, constraintName);
		}

		/// <summary>
		/// Creates an index on a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="table">Table information</param>
		/// <param name="indexName">Name of the index to create</param>
		/// <param name="isUnique">True if the index is a unique index</param>
		/// <param name="columns">Columns of the index</param>
		/// <param name="isClustered">Clustered index?</param>
		/// <param name="includeColumns">Include columns</param>
		/// <param name="condition">Filter condition</param>
		public static void CreateIndex(IConnection connection, Table table, string indexName, bool isUnique, IEnumerable<IndexColumn> columns, bool isClustered = false, IEnumerable<IndexColumn> includeColumns = null, string condition = null)
        {
			// Optional arguments keep their defaults: nonclustered, no included columns and no
			// filter, unless the caller passes them.
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateIndex(connection, table, indexName, isUnique, columns, isClustered, includeColumns, condition);
		}

		/// <summary>
		/// Drops an index from a table
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="tableName">Name of the table having the index</param>
		/// <param name="indexName">Name of the index to drop</param>
		public static void DropIndex(IConnection connection, string tableName, string indexName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.DropIndex(connection, tableName, indexName);
		}

		public static void CreateDefaultFullTextCatalog(IConnection connection)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateDefaultFullTextCatalog(connection);
		}

		/// <summary>
		/// Drop full text index on a table.
		/// </summary>
		/// <param name="connection">Database connection.</param>
		/// <param name="tableName">Name of the table</param>
		public static void DropFullTextSearchIndex(IConnection connection, string tableName)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.DropFullTextSearchIndex(connection, tableName);
		}

		/// <summary>
		/// Columns in add are added and names in remove are dropped, in a single call to the IDdl
		/// implementation.
		/// </summary>
		internal static void AlterFullTextSearchIndex(IConnection connection, string tableName, List<FullTextSearchIndexColumn> add, List<string> remove)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.AlterFullTextSearchIndex(connection, tableName, add, remove);
		}

		internal static void CreateFullTextSearchIndex(IConnection connection, string tableName, FullTextSearchIndex index)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateFullTextSearchIndex(connection, tableName, index);
		}

        public static void RecreateFullTextSearchIndex(IConnection conn, ISessionContext sessionContext, ITableMetaData t)
        {
            // Metadata without a full-text index makes this a no-op. This method only creates; it
            // issues no drop.
            if (t.FullTextSearchIndex == null)
            {
                return;
            }

            // This builds a case-insensitive map from a culture's English name to its language
            // pack code, for example "French (France)" to "fr-FR". new CultureInfo throws for an
            // unknown culture name. ToDictionary throws if two packs share the same English name.
            var languagePackToLcidMap = LocalizationUtils.GetSupportedLanguagePacks(sessionContext, conn)
                .Select(lp => new KeyValuePair<string, string>(new CultureInfo(lp).EnglishName, lp))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
            var fullTextIndexColumns = FTSDelta.GetFullTextIndexColumns(t, languagePackToLcidMap, conn, sessionContext).Select(f => f.Value).ToList();
            // If no columns qualify, nothing is created.
            if (fullTextIndexColumns.Any())
            {
                ColumnConstraint primaryKeyConstraint = SchemaQuery.GetTablePrimaryKeyConstraint(conn, t.TableName);
                // The primary key name already in the database is preferred. The name derived from
                // metadata is used only when the table has no primary key or its name is null. SQL
                // Server requires a unique key index for a full-text index, which the primary key
                // supplies.
                string primaryKeyName = primaryKeyConstraint != null && primaryKeyConstraint.name != null
                    ? primaryKeyConstraint.name
                    : DBMaintainOperations.GetPrimaryKeyConstraintName(t);

                FullTextSearchIndex index = new FullTextSearchIndex(primaryKeyName, fullTextIndexColumns);

                CreateFullTextSearchIndex(conn, t.TableName, index);
            }

        }

        /// <summary>
        /// This is the same as the overload above, except that column selection is limited to
        /// applicableFtsFields.
        /// </summary>
        public static void RecreateFullTextSearchIndex(IConnection conn, ISessionContext sessionContext, ITableMetaData t,
            Dictionary<string, FieldMetaData> applicableFtsFields)
        {
            if (t.FullTextSearchIndex == null)
            {
                return;
            }

            var languagePackToLcidMap = LocalizationUtils.GetSupportedLanguagePacks(sessionContext, conn)
                .Select(lp => new KeyValuePair<string, string>(new CultureInfo(lp).EnglishName, lp))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
            // The column list comes from applicableFtsFields in addition to the table metadata.
            var fullTextIndexColumns = FTSDelta.GetFullTextIndexColumns(t, languagePackToLcidMap, applicableFtsFields, conn, sessionContext).Select(f => f.Value).ToList();
            if (fullTextIndexColumns.Any())
            {
                ColumnConstraint primaryKeyConstraint = SchemaQuery.GetTablePrimaryKeyConstraint(conn, t.TableName);
                string primaryKeyName = primaryKeyConstraint != null && primaryKeyConstraint.name != null
                    ? primaryKeyConstraint.name
                    : DBMaintainOperations.GetPrimaryKeyConstraintName(t);

                FullTextSearchIndex index = new FullTextSearchIndex(primaryKeyName, fullTextIndexColumns);

                CreateFullTextSearchIndex(conn, t.TableName, index);
            }

        }


        public static void CreateInsteadOfUpdateTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context, IConnection connection, IEnumerable<string> languagePacks)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateInsteadOfUpdateTrigger(triggerName, viewTable, context, connection, languagePacks);
		}
		public static void CreateInsteadOfInsertTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context, IConnection connection, IEnumerable<string> languagePacks)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateInsteadOfInsertTrigger(triggerName, viewTable, context, connection, languagePacks);
		}

		public static void CreateInsteadOfDeleteTrigger(string triggerName, ITableMetaData viewTable, ISessionContext context, IConnection connection, IEnumerable<string> languagePacks)
		{
			IDdl ddl = DdlController.GetDdl(connection);
			ddl.CreateInsteadOfDeleteTrigger(triggerName, viewTable, context, connection, languagePacks);
		}

		/// <summary>
		/// When tableName is omitted, null is forwarded as the table.
		/// </summary>
		public static void DropTrigger(IConnection connection, string triggerName, string tableName = null)
		{
            IDdl ddl = DdlController.GetDdl(connection);
            // IDdl.DropTrigger takes the table before the trigger name, which is the reverse of
            // this method's parameters. Keep the swap if either signature changes.
            ddl.DropTrigger(connection, tableName, triggerName);
		}

		/// <summary>
		/// Checks if the exception is due to a missing column object in the query
		/// </summary>
		/// <param name="ex"><see cref="Exception"/> instance</param>
		/// <returns><c>true</c> if the exception is DbColumnNotFoundException [DbErrorCode = 207]</returns>
		public static bool IsDbColumnNotFoundException(Exception ex)
		{
			// The whole InnerException chain is walked, so a SqlException wrapped in other
			// exceptions is still found. Only the single InnerException link is followed at each
			// level.
			Exception e = ex;
			while (e != null)
			{
				if (e is SqlException sqlex)
				{
					SqlErrorCollection coll = sqlex.Errors;
					// Every error in the collection is checked, not just the first, because SQL
					// Server can report several errors for one batch.
					for (int i = 0; i < coll.Count; i++)
					{
						if (coll[i].Number == 207)
						{
							return true;
						}
					}
				}

				e = e.InnerException;
			}

			return false;
		}

		/// <summary>
		/// Executes update stored proc on Users table.
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="users">Stored procedure parameters</param>
		public static void ExecuteSPtoCreateUpdateUsers(IConnection connection, string users)
		{
			// One command object serves both statements. The scalar result is discarded, and the
			// command is then switched to a stored procedure.
			using (var sel_cmd = connection.CreateCommand())
			{
				sel_cmd.CommandType = System.Data.CommandType.Text;
				// The command text is fixed, and nothing from the caller enters it.
				sel_cmd.CommandText = "select schema_name() as schema_name";
				sel_cmd.ExecuteScalar();

				// Parameters are added only after the switch, so the first query runs with an
				// empty parameter collection.
				sel_cmd.CommandType = System.Data.CommandType.StoredProcedure;
				sel_cmd.CommandText = "sp_InsertOrUpdateUsers";

				var objnameParam = sel_cmd.CreateParameter();
				objnameParam.ParameterName = "@objname";
				objnameParam.Direction = System.Data.ParameterDirection.Input;
				objnameParam.DbType = System.Data.DbType.String;
				// The whole users string goes into the single @objname parameter. Any structure
				// inside it is interpreted by the stored procedure, not here.
				objnameParam.Value = users;

				sel_cmd.Parameters.Add(objnameParam);

				sel_cmd.ExecuteNonQuery();
			}
		}
	}
}
