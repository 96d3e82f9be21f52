/*
 * Answers install and version questions about vendor aspects from the frs_aspect table, and checks
 * whether dbo tables, views, columns and designer names exist, using commands created on one
 * supplied connection. AspectQuery loads the history rows of an aspect once, sorts them by version
 * and keeps them per instance, keyed case-insensitively by vendor id and id. Every version helper
 * reads that sorted array, taking the first entry as the base version and the last as the latest.
 * Table, view and designer names are likewise read once per instance on first use, while column
 * checks and raw SQL run a query on every call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;

namespace DataLayer
{
    /// <summary>
    /// Identifies an aspect by vendor and id; this class keeps reference equality, so dictionary
    /// lookups rely on AspectIdComparer to match two instances with the same values.
    /// </summary>
    public sealed class AspectId
    {
        public string VendorId;
        public string Id;

        public AspectId(string vendorId, string id)
        {
            this.VendorId = vendorId;
            this.Id = id;
        }
    }

    public sealed class Aspect
    {
        public string VendorId;
        public string VendorName;
        public string Id;
        public string Description;
        public int Version;
    }

    public sealed class AspectRecord
    {
        public Aspect Aspect;
        public DateTime InstalledDate;
        public DateTime? UpgradedDate;
        public string RecId;
        public string CreatedBy;
        public string ModifiedBy;
        public DateTime CreatedOn;
        public DateTime ModifiedOn;
        /// <summary>
        /// Same rule GetCurrentVersion applies to history rows: a record counts as existing only
        /// while no upgrade date is recorded.
        /// </summary>
        public bool IsExist
        {
            get
            {
                return UpgradedDate.HasValue == false;
            }
        }
    }

    public sealed class PackageAspect
    {
        public string RecId;
        public string PackageId;
        public bool IsUninstalled;
        public Aspect Aspect;
    }

    internal sealed class AspectQuery
    {
        private IConnection _Connection;
        /// <summary>
        /// Sorted history arrays per aspect; an aspect with no rows is stored as an empty array, so
        /// it is not queried again by this instance.
        /// </summary>
        private Dictionary<AspectId, History[]> _Aspects;
        /// <summary>
        /// dbo table and view names, mapped to true for views and false for base tables.
        /// </summary>
        private Dictionary<string, bool> _Tables;
        /// <summary>
        /// Used only as a case-insensitive set of designer names; every stored value is true.
        /// </summary>
        private Dictionary<string, bool> _DesignerNames;

        /// <summary>
        /// One frs_aspect row; a null UpdateDate or LastModDateTime is held as default DateTime
        /// (DateTime.MinValue), which marks "not upgraded".
        /// </summary>
        private sealed class History
        {
            public int Version;
            public DateTime InstalledDate;
            public DateTime UpgradedDate;
            public string CreatedBy;
            public string ModifiedBy;
            public DateTime CreatedOn;
            public DateTime ModifiedOn;

            public History(int version,
                            DateTime installedDate,
                            DateTime upgradedDate,
                            string createdBy,
                            DateTime createdOn,
                            string modifiedBy,
                            DateTime modifiedOn)
            {
                this.Version = version;
                this.InstalledDate = installedDate;
                this.UpgradedDate = upgradedDate;
                this.CreatedBy = createdBy;
                this.CreatedOn = createdOn;
                this.ModifiedBy = modifiedBy;
                this.ModifiedOn = modifiedOn;
            }
        }

        /// <summary>
        /// Compares VendorId and Id with ordinal case-insensitive rules, so ("V1","a") and
        /// ("v1","A") share one cache entry.
        /// </summary>
        private sealed class AspectIdComparer : IEqualityComparer<AspectId>
        {
            public bool Equals(AspectId x, AspectId y)
            {
                if ((object)x == (object)y)
                {
                    return true;
                }
                if ((object)x == null || (object)y == null)
                {
                    return false;
                }
                return StringComparer.OrdinalIgnoreCase.Compare(x.VendorId, y.VendorId) == 0 &&
                        StringComparer.OrdinalIgnoreCase.Compare(x.Id, y.Id) == 0;
            }

            public int GetHashCode(AspectId obj)
            {
                if ((object)obj == null)
                {
                    return 0;
                }
                // Null parts hash like empty strings; shifting the vendor hash left by 7 before
                // adding the id hash keeps both parts in the result, so swapping vendor and id
                // usually changes the hash.
                return (StringComparer.OrdinalIgnoreCase.GetHashCode(obj.VendorId ?? "") << 7) +
                        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id ?? "");
            }
        }

        public AspectQuery(IConnection connection)
        {
            _Aspects = new Dictionary<AspectId, History[]>(new AspectIdComparer());
            _Tables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _DesignerNames = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _Connection = connection;
        }

        public bool IsExist(AspectId id)
        {
            return IsExist(id.VendorId, id.Id);
        }

        public bool IsUninstalled(AspectId id)
        {
            return IsUninstalled(id.VendorId, id.Id);
        }

        public bool HasApplied(AspectId id, int version)
        {
            return HasApplied(id.VendorId, id.Id, version);
        }

        public int? GetCurrentVersion(AspectId id)
        {
            return GetCurrentVersion(id.VendorId, id.Id);
        }

        public int? GetBaseVersion(AspectId id)
        {
            return GetBaseVersion(id.VendorId, id.Id);
        }

        public int? GetLastVersion(AspectId id)
        {
            return GetLastVersion(id.VendorId, id.Id);
        }

        public bool IsExist(string vendorId, string id)
        {
            return GetCurrentVersion(vendorId, id).HasValue;
        }

        /// <summary>
        /// Uninstalled means the aspect has history (a base version exists) but its latest row
        /// carries an upgrade date, so there is no current version.
        /// </summary>
        public bool IsUninstalled(string vendorId, string id)
        {
            var current = GetCurrentVersion(vendorId, id);
            var bse = GetBaseVersion(vendorId, id);
            return current.HasValue == false && bse.HasValue;
        }

        /// <summary>
        /// Looks at every recorded version, not only the current one.
        /// </summary>
        public bool HasApplied(string vendorId, string id, int version)
        {
            History[] history = GetHistory(vendorId, id);
            if (history != null)
            {
                for (int i = 0; i < history.Length; i++)
                {
                    if (history[i].Version == version)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The highest version is current only while its UpgradedDate is MinValue. Example: rows 1,
        /// 2, 3 where only row 3 has a null UpdateDate give 3; if row 3 also has an UpdateDate, the
        /// result is null.
        /// </summary>
        public int? GetCurrentVersion(string vendorId, string id)
        {
            History[] history = GetHistory(vendorId, id);
            if (history == null || history.Length == 0)
            {
                return null;
            }
            if (history[history.Length - 1].UpgradedDate != DateTime.MinValue)
            {
                return null;
            }
            return history[history.Length - 1].Version;
        }

        public int? GetBaseVersion(string vendorId, string id)
        {
            History[] history = GetHistory(vendorId, id);
            if (history == null || history.Length == 0)
            {
                return null;
            }
            return history[0].Version;
        }

        public int? GetLastVersion(string vendorId, string id)
        {
            History[] history = GetHistory(vendorId, id);
            if (history == null || history.Length == 0)
            {
                return null;
            }
            return history[history.Length - 1].Version;
        }

        /// <summary>
        /// Runs the given SQL text and returns the first column of the first row unboxed as int; a
        /// null or empty string throws ArgumentException.
        /// </summary>
        public int ExecuteSQL(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentException();
            }
            using (var cmd = GetCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.Text;
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// The name is trimmed and matched case-insensitively against designer names loaded once
        /// per instance.
        /// </summary>
        public bool IsBOExist(string name)
        {
            if (name == null || (name = name.Trim()).Length == 0)
            {
                throw new ArgumentException();
            }
            ReadDesignerNames();
            return _DesignerNames.ContainsKey(name);
        }

        /// <summary>
        /// Counts dbo tables and views whose names begin with the trimmed prefix, ignoring case;
        /// e.g. prefix "frs_" over frs_a, FRS_b and other gives 2.
        /// </summary>
        public int TableCount(string startsWith)
        {
            if (startsWith == null || (startsWith = startsWith.Trim()).Length == 0)
            {
                throw new ArgumentException();
            }
            ReadTables();

            var count = 0;
            foreach (var pair in _Tables)
            {
                if (pair.Key.StartsWith(startsWith, StringComparison.OrdinalIgnoreCase))
                {
                    count += 1;
                }
            }
            return count;
        }

        public bool IsTableExist(string name)
        {
            return IsTableExist(name, false);
        }

        /// <summary>
        /// Views count as tables unless excludeView is true, in which case only base tables match.
        /// </summary>
        public bool IsTableExist(string name, bool excludeView)
        {
            if (name == null || (name = name.Trim()).Length == 0)
            {
                throw new ArgumentException();
            }
            ReadTables();
            var view = false;
            return _Tables.TryGetValue(name, out view) && (excludeView == false || view == false);
        }

        public bool IsViewExist(string name)
        {
            if (name == null || (name = name.Trim()).Length == 0)
            {
                throw new ArgumentException();
            }
            ReadTables();
            var view = false;
            return _Tables.TryGetValue(name, out view) && view;
        }

        /// <summary>
        /// Not cached: each call queries INFORMATION_SCHEMA.COLUMNS in the dbo schema with the
        /// trimmed names passed as parameters.
        /// </summary>
        public bool IsColumnExist(string tableName, string columnName)
        {
            if (tableName == null ||
                columnName == null ||
                (tableName = tableName.Trim()).Length == 0 ||
                (columnName = columnName.Trim()).Length == 0)
            {
                throw new ArgumentException();
            }
            using (var cmd = GetCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                                  "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @TableName and COLUMN_NAME = @ColumnName";
                cmd.CommandType = CommandType.Text;
                var param = cmd.CreateParameter();
                param.ParameterName = "@TableName";
                param.DbType = DbType.String;
                param.Direction = ParameterDirection.Input;
                param.Value = tableName;
                cmd.Parameters.Add(param);
                param = cmd.CreateParameter();
                param.ParameterName = "@ColumnName";
                param.DbType = DbType.String;
                param.Direction = ParameterDirection.Input;
                param.Value = columnName;
                cmd.Parameters.Add(param);
                return ((int)cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Both parts are trimmed before they serve as cache key and query parameters, so
        /// surrounding spaces never create separate entries; null or blank parts throw
        /// ArgumentException.
        /// </summary>
        private History[] GetHistory(string vendorId, string id)
        {
            if (vendorId == null ||
                id == null ||
                (vendorId = vendorId.Trim()).Length == 0 ||
                (id = id.Trim()).Length == 0)
            {
                throw new ArgumentException();
            }

            History[] history;
            if (_Aspects.TryGetValue(new AspectId(vendorId, id), out history))
            {
                return history;
            }

            var list = new List<History>();
            using (var cmd = GetCommand())
            {
                cmd.CommandText =
                    "SELECT Version, InstalledDate, UpdateDate, CreatedBy, CreatedDateTime, LastModBy, LastModDateTime " +
                    "FROM frs_aspect WHERE VendorId = @VendorId AND ID = @Id";
                cmd.CommandType = CommandType.Text;
                var p = cmd.CreateParameter();
                p.ParameterName = "@VendorId";
                p.DbType = DbType.String;
                p.Direction = ParameterDirection.Input;
                p.Value = vendorId;
                cmd.Parameters.Add(p);
                p = cmd.CreateParameter();
                p.ParameterName = "@Id";
                p.DbType = DbType.String;
                p.Direction = ParameterDirection.Input;
                p.Value = id;
                cmd.Parameters.Add(p);
                using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                while (reader.Read())
                {
                    // Dates are relabelled as UTC without changing their ticks; null date columns
                    // become default DateTime, which GetCurrentVersion reads as not upgraded.
                    list.Add(new History(reader.GetInt32(0),
                                         new DateTime(reader.GetDateTime(1).Ticks, DateTimeKind.Utc),
                                         reader.IsDBNull(2) == false ?
                                            new DateTime(reader.GetDateTime(2).Ticks, DateTimeKind.Utc) : new DateTime(),
                                         reader.GetString(3),
                                         new DateTime(reader.GetDateTime(4).Ticks, DateTimeKind.Utc),
                                         reader.GetString(5),
                                         reader.IsDBNull(6) == false ?
                                            new DateTime(reader.GetDateTime(6).Ticks, DateTimeKind.Utc) : new DateTime()));
                }
                history = list.ToArray();
                // Sorting ascending by version lets every caller treat index 0 as the base and the
                // last index as the latest, whatever order the rows arrived in.
                Array.Sort(history, (x, y) =>
                {
                    return (x.Version - y.Version);
                });
                // Stored under the trimmed id, matching the lookup key above; empty results are
                // stored too.
                _Aspects.Add(new AspectId(vendorId, id), history);
                return history;
            }
        }

        private void ReadTables()
        {
            // Loaded once per instance; if the query returns no rows the dictionary stays empty
            // and the query runs again on the next call.
            if (_Tables.Count > 0)
            {
                return;
            }

            using (var cmd = GetCommand())
            {
                cmd.CommandText = "SELECT TABLE_NAME, TABLE_TYPE " +
                    "FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo'";
                cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                while (reader.Read())
                {
                    var name = reader.GetString(0);
                    var type = reader.GetString(1);
                    // TABLE_TYPE is compared with VIEW ignoring case; any other type, such as a
                    // base table, is stored as false.
                    _Tables[name] = (string.Compare(type, "VIEW", true) == 0);
                }
            }
        }

        private void ReadDesignerNames()
        {
            // Same load-once rule as ReadTables: an empty result leads to a new query on the next
            // call.
            if (_DesignerNames.Count > 0)
            {
                return;
            }

            using (var cmd = GetCommand())
            {
                cmd.CommandText = "SELECT DesignerName FROM dbo.frs_def_tables";
                cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                while (reader.Read())
                {
                    _DesignerNames[reader.GetString(0)] = true;
                }
            }
        }

        /// <summary>
        /// Every query creates its command on the supplied connection; this class never opens,
        /// closes or disposes that connection.
        /// </summary>
        private DbCommand GetCommand()
        {
            return _Connection.CreateCommand();
        }
    }
}
