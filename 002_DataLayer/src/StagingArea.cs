/*
 * Records a staging area and builds its database objects. StagingArea is the row shape for
 * uf_def_stagingareas, with its column types given by attributes. CreateStagingArea works in three
 * steps on one shared connection: it inserts the definition row, creates a schema named by the id,
 * then runs a create-table-from-query for each type table.
 */
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Oracle;
using MetaDataDefinition.SqlServer;
using System;
using System.Data.Common;

namespace DataLayer
{
    public class StagingArea
    {
        [Id]
        public string Id;

        [DBField(DataType = DBDataType.Alfa_30, Length = 200)]
        public string Owner;

        [DBField(DataType = DBDataType.Alfa_2, Length = 40)]
        public string MetaRevision;

        [DBField(DataType = DBDataType.Timestamp)]
        public DateTime LastModified;

        [DBField(DataType = DBDataType.Bool)]
        public bool IsActive;
    }

    public class StagingAreaMaintain
    {
        /// <summary>
        /// Creates staging area in database
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="id"></param>
        public static void CreateStagingArea(string owner, string id, ISessionContext context)
        {
            // Declared outside the try so the finally block can reach it; the null-conditional
            // dispose covers a failure inside the Connection constructor.
            IConnection connection = null;
            try
            {
                connection = new Connection(context);
                StagingArea staging = new StagingArea();
                staging.Id = id;
                staging.Owner = owner;
                // A new area starts inactive, and LastModified uses UTC.
                staging.IsActive = false;
                staging.LastModified = DateTime.UtcNow;
                using (Insert ins = new Insert("uf_def_stagingareas"))
                {
                    ins.Connection = connection;
                    ins.SetValues(staging);
                    ins.Execute();   

                    CreateSchema createSchema = new CreateSchema(id);
                    createSchema.Connection = connection;
                    createSchema.Execute();

                    var typeTables = MetaDBMaintain.GetTypeTables();
                    foreach(var typeTable in typeTables)
                    {
                        // The target table is built from the type table with the staging id as its
                        // third argument, and the same type table is added as the source.
                        CreateTableFromQuery createTableFromQuery = new CreateTableFromQuery(new QuerySyntax.Table(typeTable.Value, null, id));
                        createTableFromQuery.AddTable(typeTable.Value);
                        createTableFromQuery.Connection = connection;
                        // Each copy uses the DDL query timeout.
                        createTableFromQuery.Timeout = DDL.GetQueryTimeout();
                        createTableFromQuery.Execute();
                    }
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }
    }
}
