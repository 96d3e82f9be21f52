using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.DbMaintenance
{
	internal class TableSet
	{
		private readonly Dictionary<string, ITableMetaData> _currentTableDictionary = new Dictionary<string, ITableMetaData>();
		private string _currentTableName;
		private string _currentTableRef;
		private string _currentCompositeBaseTable;
		private string _currentCompositeType;
		private List<string> _currentCompositeContracts;

		public readonly Dictionary<string, TableMetaData> DeletedTableDictionary = new Dictionary<string, TableMetaData>();

		public readonly Dictionary<string, TableMetaData> NewTableDictionary = new Dictionary<string, TableMetaData>();
		private string _newTableName;
		private string _newTableRef;

		public readonly Dictionary<string, TableMetaData> UpdatedTableDictionary = new Dictionary<string, TableMetaData>();
		private readonly Dictionary<string, TableMetaData> _unchangedTableDictionary = new Dictionary<string, TableMetaData>();
		private string _newCompositeBaseTable;
		private string _newCompositeType;
		private List<string> _newCompositeContracts;
		private ITableMetaData _currentAuditTable;

		public DbTableSchemaChange TableSchemaChange;

		/// <summary>
		/// Takes a lists of new and updated tables from the SOM and combines them with a List of current tables from the
		/// database. The lists are combined and then separated into groups named for their table, with records for each version of the table.
		/// Each group is then processed to identify changes between the versions. For each group, the changes are put into a DbTableSchemaChange_Create,
		/// DbTableSchemaChange_Alter, DbTableSchemaChange_Rename, or DbTableSchemaChange_Drop object, depending on the nature of the changes.
		/// </summary>
		/// <param name="newTables"> Table definitions from the SOM, representing the current desired structure. </param>
		/// <param name="updatedTables"> Table definitions from the SOM for tables that were updated. </param>
		/// <param name="deletedTables"> Table definitions from the SOM for tables that were deleted. </param>
		/// <param name="context"> SessionContext from a recently logged in deployment account. </param>
		/// <param name="allTables"> pass in this parameter with a pre-fetched list of all 
		/// tables for development time operations </param>
		/// <returns> The IDictionary of table names and objects that represent the current structure and definitions of the
		/// database. </returns>
		internal static Dictionary<string, TableSet> GetTableSetDictionary(IEnumerable<ITableMetaData> newTables, IEnumerable<ITableMetaData> updatedTables, IEnumerable<ITableMetaData> deletedTables, ISessionContext context, IConnection connection, IList<ITableMetaData> allTables = null)
		{
			var tableSetDictionary = new Dictionary<string, TableSet>();

			if(newTables != null )
            {
				foreach(TableMetaData tableMeta in newTables )
                {
					if( !GetOrCreateTableSet( tableSetDictionary, tableMeta.TableName, out TableSet tableSet ) )
                    {
						tableSet._newTableName = tableMeta.TableName;
						tableSet._newTableRef = tableMeta.TableRef;
						tableSet._newCompositeBaseTable = tableMeta.CompositeBase;
						tableSet._newCompositeType = tableMeta.CompositeType;
						tableSet._newCompositeContracts = tableMeta.CompositeContracts;
					}
					tableSet.NewTableDictionary.Add( tableMeta.TableRef, tableMeta );
                }
            }

			if (updatedTables != null)
			{
				foreach (TableMetaData tableMeta in updatedTables)
				{
					if (!GetOrCreateTableSet(tableSetDictionary, tableMeta.TableName, out TableSet tableSet))
					{
						tableSet._newTableName = tableMeta.TableName;
						tableSet._newTableRef = tableMeta.TableRef;
						tableSet._newCompositeBaseTable = tableMeta.CompositeBase;
						tableSet._newCompositeType = tableMeta.CompositeType;
						tableSet._newCompositeContracts = tableMeta.CompositeContracts;
					}
					tableSet.UpdatedTableDictionary.Add(tableMeta.TableRef, tableMeta);
				}
			}

			if (deletedTables != null)
			{
				foreach (TableMetaData tableMeta in deletedTables )
                {
					if( !GetOrCreateTableSet( tableSetDictionary, tableMeta.TableName, out TableSet tableSet ) )
                    {
						tableSet._currentTableName = tableMeta.TableName;
						tableSet._currentTableRef = tableMeta.TableRef;
						tableSet._currentCompositeBaseTable = tableMeta.CompositeBase;
						tableSet._currentCompositeType = tableMeta.CompositeType;
						tableSet._currentCompositeContracts = tableMeta.CompositeContracts;
					}
					tableSet.DeletedTableDictionary.Add(tableMeta.TableRef, tableMeta);
                }
			}

			if (allTables == null)
			{
				List<string> tableNames = tableSetDictionary.Keys.ToList();
				Expression<Func<Record, bool>> filter = r => SQLFunctions.In(r.tf["t.TableName"], tableNames);//Read current simple information for the current version of releavent tables
				allTables = Meta.Readonly.GetAll<ITableMetaData>(context, filter).OrderBy(t => t.TableRef).ToList();
			}

			foreach (KeyValuePair<string, TableSet>  pair in tableSetDictionary)
			{
				TableSet tableSet = pair.Value;
				foreach (TableMetaData tableMeta in allTables.Where(t => t.TableName == pair.Key))
				{
					tableSet._currentTableDictionary.Add(tableMeta.TableRef, tableMeta);
					tableSet._currentTableName = tableMeta.TableName;
					tableSet._currentTableRef = tableMeta.TableRef;
					tableSet._currentCompositeBaseTable = tableMeta.CompositeBase;
					tableSet._currentCompositeType = tableMeta.CompositeType;
					tableSet._currentCompositeContracts = tableMeta.CompositeContracts;
				}

				//Fix the definitions in the current table dictionary to match the new versions if the names have changed,
				//otherwise we'll be creating the wrong tables and indexes with the wrong names.
				var finalTable = allTables.FirstOrDefault(t => tableSet.UpdatedTableDictionary.ContainsKey(t.TableRef));
				if( finalTable != null )
                {
					tableSet._currentTableRef = finalTable.TableRef;
                }

				if( tableSet._newTableName == null && tableSet._currentTableDictionary.Count != tableSet.DeletedTableDictionary.Count )
                {
					tableSet._newTableName = tableSet._currentTableName;
					tableSet._newTableRef = tableSet._currentTableRef;
					tableSet._newCompositeBaseTable = tableSet._currentCompositeBaseTable;
					tableSet._newCompositeType = tableSet._currentCompositeType;
					tableSet._newCompositeContracts = tableSet._currentCompositeContracts;
                }

				//Also, load up the current audit table if there is one
				if( tableSet._currentTableName != null && !AuditHistoryTableMetadata.IsAuditTableName( tableSet._currentTableName ) )
                {
					string auditTableRef = AuditHistoryTableMetadata.GetAuditTableRef( tableSet._currentCompositeBaseTable ?? tableSet._currentTableName );
					tableSet._currentAuditTable = Meta.Readonly.Get<ITableMetaData>( auditTableRef, context, connection );
				}
			}

			//Pull in all the unchanged tables so that index and data type definitions can be pulled from them too
			foreach( TableSet tableSet in tableSetDictionary.Values )
            {
				foreach( TableMetaData tableMeta in tableSet._currentTableDictionary.Values )
                {
					tableSet._unchangedTableDictionary.Add( tableMeta.TableRef, tableMeta );
                }
				foreach( TableMetaData tableMeta in tableSet.UpdatedTableDictionary.Values )
                {
					tableSet._unchangedTableDictionary.Remove( tableMeta.TableRef );
                }
				foreach( TableMetaData tableMeta in tableSet.DeletedTableDictionary.Values )
                {
					tableSet._unchangedTableDictionary.Remove( tableMeta.TableRef );
                }
            }

			FillTableSchemaChanges( tableSetDictionary, context );

			return tableSetDictionary;
		}

		private static bool GetOrCreateTableSet( IDictionary<string, TableSet> tableSetDictionary, string tableName, out TableSet tableSet )
        {
			if( tableSetDictionary.TryGetValue( tableName, out tableSet ) )
            {
				return true;
            }
			tableSet = new TableSet();
			tableSetDictionary.Add( tableName, tableSet );
			return false;
        }

		private static void FillTableSchemaChanges( IDictionary<string, TableSet> tableSetDictionary, ISessionContext sessionContext )
		{
			foreach (TableSet tableSet in tableSetDictionary.Values)
			{
				if (tableSet._currentTableName == null)
				{
					tableSet.TableSchemaChange = new DbTableSchemaChange_Create(GetNewTableStructure(tableSet), sessionContext);
				}
				else if (tableSet._newTableName == null)
				{
					tableSet.TableSchemaChange = new DbTableSchemaChange_Drop(tableSet._currentCompositeBaseTable ?? tableSet._currentTableName, tableSet._currentTableName, tableSet._currentAuditTable);
				}
				else if (tableSet._currentTableName == tableSet._newTableName || tableSet._currentTableName == tableSet._newCompositeBaseTable )
				{
					tableSet.TableSchemaChange = new DbTableSchemaChange_Alter(GetCurrentTableStructure(tableSet), GetNewTableStructure(tableSet), tableSet._currentAuditTable, sessionContext);
				}
				else
				{
					tableSet.TableSchemaChange = new DbTableSchemaChange_Rename(tableSet._currentTableName, GetNewTableStructure(tableSet), tableSet._currentAuditTable, sessionContext);
				}
			}
		}

		private static TableMetaData GetNewTableStructure(TableSet tableSet)
		{
			if( !tableSet.NewTableDictionary.TryGetValue( tableSet._newTableRef, out TableMetaData template ) )
            {
				tableSet.UpdatedTableDictionary.TryGetValue( tableSet._newTableRef, out template );
            }

			ObjectType objectType = template != null ? template.ObjectType : ObjectType.TableView;
			var newTable = new TableMetaData
			{
				TableName = tableSet._newTableName,
				TableRef = tableSet._newTableRef,
				ObjectType = objectType,
				CompositeBase = tableSet._newCompositeBaseTable,
				CompositeType = tableSet._newCompositeType,
				CompositeContracts = tableSet._newCompositeContracts,
				Fields = GetNewTableFields(tableSet),
				Indexes = GetNewTableIndexes(tableSet),
				FullTextSearchIndex = GetNewFullTextSearchIndexMeta(tableSet),
				AuditedFieldsAndRelationships = GetNewTableAuditedFieldsAndRelationships(tableSet)
			};
			SetNewTablePrimaryKey(tableSet, newTable);
			return newTable;
		}

		private static TableMetaData GetCurrentTableStructure(TableSet tableSet)
		{
			ITableMetaData currentTable = tableSet._currentTableDictionary[tableSet._currentTableRef];
			var oldTable = new TableMetaData
			{
				TableName = tableSet._currentTableName,
				TableRef = tableSet._currentTableRef,
                ObjectType = currentTable.ObjectType,
				CompositeBase = tableSet._currentCompositeBaseTable,
				CompositeType = tableSet._currentCompositeType,
				CompositeContracts = tableSet._currentCompositeContracts,
				Fields = GetCurrentTableFields(tableSet),
				Indexes = GetCurrentTableIndexes(tableSet),
				FullTextSearchIndex = GetCurrentFullTextSearchIndexMeta(tableSet)
			};
			SetCurrentTablePrimaryKey(tableSet, oldTable);
			return oldTable;
		}

		#region Current Table Structure
		/// <summary>
		/// Merges two fields to ensure that the resultant field can accommodate the largest value of the two.
		/// </summary>
		/// <param name="f1"> First field to compare </param>
		/// <param name="f2"> Second field to compare </param>
		/// <returns> A field merger of the two fields. </returns>
		private static FieldMetaData MergeFields(IFieldMetaData f1, IFieldMetaData f2)
		{
			if ( DBDataTypeMetaData.FieldMetaDataToDBColumn(f1) is DBColumnText && f1.Length != f2.Length)
			{
				return new FieldMetaData
				{
					FieldName = f1.FieldName,
					DataType = f1.DataType,
					Stored = true,
				    Length = Math.Max(f1.Length, f2.Length),
				    Nullable = f1.Nullable || f2.Nullable
				};
			}
			else
			{
				return f1 as FieldMetaData;
			}
		}


		/// <summary>
		/// Extract all the field names from the old version of the table.
		/// </summary>
		/// <param name="tableSetSet"> set of records with different versions of a table. </param>
		/// <returns> List of field names from the current state of a table set. This list contains every unique field from every version of the table. </returns>
		private static Dictionary<string, FieldMetaData> GetCurrentTableFields(TableSet tableSetSet)
		{
			var fields = new Dictionary<string, FieldMetaData>(StringComparer.OrdinalIgnoreCase); // column names compare as on SQL Server
			foreach (ITableMetaData tableMeta in tableSetSet._currentTableDictionary.Values)
			{
				foreach (FieldMetaData fieldMeta in tableMeta.Fields.Values.Where(f => f.Stored))
				{
					if (!fields.ContainsKey(fieldMeta.FieldName))
					{
						fields.Add(fieldMeta.FieldName, fieldMeta);
					}
					else
					{
						//Because we could have two fields with the same name but different sizes, especially with composites, we'll need to figure out which one is going to be stored in the database, since that's what we're matching.
						fields[fieldMeta.FieldName] = MergeFields(fields[fieldMeta.FieldName], fieldMeta);
					}
				}
			}
			return fields;
		}

		private static FullTextSearchIndexMetaData GetCurrentFullTextSearchIndexMeta(TableSet tableSetSet)
		{
			var fullTextSearchIndexMeta = new FullTextSearchIndexMetaData();
			foreach (TableMetaData tableMeta in tableSetSet._currentTableDictionary.Values)
			{
				if( tableMeta.FullTextSearchIndex != null )
                {
					if( string.IsNullOrEmpty( tableMeta.SubtypeName ) )
                    {
						fullTextSearchIndexMeta.ChangeTracking = tableMeta.FullTextSearchIndex.ChangeTracking;
						fullTextSearchIndexMeta.StopList = tableMeta.FullTextSearchIndex.StopList;
                    }

					foreach (KeyValuePair<string, FullTextSearchIndexField> fieldPair in tableMeta.FullTextSearchIndex.Fields)
					{
						if (!fullTextSearchIndexMeta.Fields.ContainsKey(fieldPair.Key))
						{
							fullTextSearchIndexMeta.Fields.Add(fieldPair.Key, fieldPair.Value);
						}
					}
				}
			}

			if( fullTextSearchIndexMeta.Fields.Count == 0 )
            {
				return null;
            }
			return fullTextSearchIndexMeta;
		}

		private static Dictionary<string, IndexMetaData> GetCurrentTableIndexes(TableSet tableSet)
		{
			var indexes = new Dictionary<string, IndexMetaData>();
			foreach (TableMetaData tableMeta in tableSet._currentTableDictionary.Values)
			{
				foreach (IndexMetaData indexMeta in tableMeta.Indexes.Values)
				{
					if (!indexes.ContainsKey(indexMeta.IndexName))
					{
						indexes.Add(indexMeta.IndexName, indexMeta);
					}
				}
			}
			return indexes;
		}

		private static void SetCurrentTablePrimaryKey(TableSet tableSetSet, TableMetaData currentTable)
		{
			foreach (TableMetaData tableMeta in tableSetSet._currentTableDictionary.Values)
			{
				if( string.IsNullOrEmpty( tableMeta.SubtypeName ) )
                {
					currentTable.PrimaryKeyFieldRef = tableMeta.PrimaryKeyFieldRef;
					currentTable.ClusteredPrimaryKey = tableMeta.ClusteredPrimaryKey;
					return;
				}
			}
		}
		#endregion

		#region New Table Structure

		/// <summary>
		/// Extract all the field names from the new version of the table.
		/// </summary>
		/// <param name="tableSetSet"> set of records with different versions of a table. </param>
		/// <returns> List of field names for the new version. </returns>
		private static Dictionary<string, FieldMetaData> GetNewTableFields(TableSet tableSetSet)
		{
			var fields = new Dictionary<string, FieldMetaData>(StringComparer.OrdinalIgnoreCase); // column names compare as on SQL Server
			foreach (TableMetaData tableMeta in tableSetSet.NewTableDictionary.Values)
			{
				foreach (IFieldMetaData fieldMeta in tableMeta.Fields.Values.Where(f => f.Stored))
				{
					if (!fields.ContainsKey(fieldMeta.FieldName))
					{
						fields.Add(fieldMeta.FieldName, fieldMeta as FieldMetaData);
					}
					else
					{
						//Because we could have two fields with the same name but different sizes, especially with composites, we'll need to figure out which one is going to be stored in the database, since that's what we're matching.
						fields[fieldMeta.FieldName] = MergeFields(fields[fieldMeta.FieldName], fieldMeta);
					}
				}
			}
			foreach (TableMetaData tableMeta in tableSetSet.UpdatedTableDictionary.Values)
			{
				foreach (IFieldMetaData fieldMeta in tableMeta.Fields.Values.Where(f => f.Stored))
				{
					if (!fields.ContainsKey(fieldMeta.FieldName))
					{
						fields.Add(fieldMeta.FieldName, fieldMeta as FieldMetaData);
					}
					else
					{
						//Because we could have two fields with the same name but different sizes, especially with composites, we'll need to figure out which one is going to be stored in the database, since that's what we're matching.
						fields[fieldMeta.FieldName] = MergeFields(fields[fieldMeta.FieldName], fieldMeta);
					}
				}
			}
			foreach( TableMetaData tableMeta in tableSetSet._unchangedTableDictionary.Values )
            {
				foreach (IFieldMetaData fieldMeta in tableMeta.Fields.Values.Where(f => f.Stored))
				{
					if (!fields.ContainsKey(fieldMeta.FieldName))
					{
						fields.Add(fieldMeta.FieldName, fieldMeta as FieldMetaData);
					}
					else
					{
						//Because we could have two fields with the same name but different sizes, especially with composites, we'll need to figure out which one is going to be stored in the database, since that's what we're matching.
						fields[fieldMeta.FieldName] = MergeFields(fields[fieldMeta.FieldName], fieldMeta);
					}
				}
			}
			return fields;
		}


		private static FullTextSearchIndexMetaData GetNewFullTextSearchIndexMeta(TableSet tableSetSet)
		{
			var fullTextSearchIndexMeta = new FullTextSearchIndexMetaData();
			foreach (ITableMetaData tableMeta in tableSetSet.NewTableDictionary.Values.Where( t => t.FullTextSearchIndex != null ) )
			{
				if(string.IsNullOrEmpty(tableMeta.SubtypeName))
                {
					fullTextSearchIndexMeta.ChangeTracking = tableMeta.FullTextSearchIndex.ChangeTracking;
					fullTextSearchIndexMeta.StopList = tableMeta.FullTextSearchIndex.StopList;
				}

				foreach (KeyValuePair<string, FullTextSearchIndexField> fieldPair in tableMeta.FullTextSearchIndex.Fields)
				{
					if (!fullTextSearchIndexMeta.Fields.ContainsKey(fieldPair.Key))
					{
						fullTextSearchIndexMeta.Fields.Add(fieldPair.Key, fieldPair.Value as FullTextSearchIndexField);
					}
				}
			}
			foreach (ITableMetaData tableMeta in tableSetSet.UpdatedTableDictionary.Values.Where(t => t.FullTextSearchIndex != null))
			{
				if (string.IsNullOrEmpty(tableMeta.SubtypeName))
				{
					fullTextSearchIndexMeta.ChangeTracking = tableMeta.FullTextSearchIndex.ChangeTracking;
					fullTextSearchIndexMeta.StopList = tableMeta.FullTextSearchIndex.StopList;
				}

				foreach (KeyValuePair<string, FullTextSearchIndexField> fieldPair in tableMeta.FullTextSearchIndex.Fields)
				{
					if (!fullTextSearchIndexMeta.Fields.ContainsKey(fieldPair.Key))
					{
						fullTextSearchIndexMeta.Fields.Add(fieldPair.Key, fieldPair.Value as FullTextSearchIndexField);
					}
				}
			}
			foreach( ITableMetaData tableMeta in tableSetSet._unchangedTableDictionary.Values.Where( t => t.FullTextSearchIndex != null ) )
            {
				if (string.IsNullOrEmpty(tableMeta.SubtypeName))
				{
					fullTextSearchIndexMeta.ChangeTracking = tableMeta.FullTextSearchIndex.ChangeTracking;
					fullTextSearchIndexMeta.StopList = tableMeta.FullTextSearchIndex.StopList;
				}

				foreach (KeyValuePair<string, FullTextSearchIndexField> fieldPair in tableMeta.FullTextSearchIndex.Fields)
				{
					if (!fullTextSearchIndexMeta.Fields.ContainsKey(fieldPair.Key))
					{
						fullTextSearchIndexMeta.Fields.Add(fieldPair.Key, fieldPair.Value as FullTextSearchIndexField);
					}
				}
			}
			if( fullTextSearchIndexMeta.Fields.Count == 0 )
            {
				return null;
            }
			return fullTextSearchIndexMeta;
		}

		private static Dictionary<string, IndexMetaData> GetNewTableIndexes(TableSet tableSet)
		{
			var indexes = new Dictionary<string, IndexMetaData>();
			foreach (TableMetaData tableMeta in tableSet.NewTableDictionary.Values)
			{
				foreach (IndexMetaData indexMeta in tableMeta.Indexes.Values)
				{
					if (!indexes.ContainsKey(indexMeta.IndexName))
					{
						indexes.Add(indexMeta.IndexName, indexMeta);
					}
				}
			}
			foreach (TableMetaData tableMeta in tableSet.UpdatedTableDictionary.Values)
			{
				foreach (IndexMetaData indexMeta in tableMeta.Indexes.Values)
				{
					if (!indexes.ContainsKey(indexMeta.IndexName))
					{
						indexes.Add(indexMeta.IndexName, indexMeta);
					}
				}
			}
			foreach (TableMetaData tableMeta in tableSet._unchangedTableDictionary.Values)
			{
				foreach (IndexMetaData indexMeta in tableMeta.Indexes.Values)
				{
					if (!indexes.ContainsKey(indexMeta.IndexName))
					{
						indexes.Add(indexMeta.IndexName, indexMeta);
					}
				}
			}

			return indexes;
		}


		/// <summary>
		/// Extract all the audited fields and relationship names from the new version of the table.
		/// </summary>
		/// <param name="tableSetSet"> set of records with different versions of a table. </param>
		/// <returns> List of field and relationship names for the new version. </returns>
		private static List<string> GetNewTableAuditedFieldsAndRelationships(TableSet tableSetSet)
		{
			var auditedFieldsAndRelationships = new List<string>();
			foreach (TableMetaData tableMeta in tableSetSet.NewTableDictionary.Values.Where(t => t.AuditedFieldsAndRelationships != null))
			{
				foreach (string auditedFieldOrRelationship in tableMeta.AuditedFieldsAndRelationships)
				{
					if (!auditedFieldsAndRelationships.Contains(auditedFieldOrRelationship))
					{
						auditedFieldsAndRelationships.Add(auditedFieldOrRelationship);
					}
				}
			}
			foreach (TableMetaData tableMeta in tableSetSet.UpdatedTableDictionary.Values.Where(t => t.AuditedFieldsAndRelationships != null))
			{
				foreach (string auditedFieldOrRelationship in tableMeta.AuditedFieldsAndRelationships)
				{
					if (!auditedFieldsAndRelationships.Contains(auditedFieldOrRelationship))
					{
						auditedFieldsAndRelationships.Add(auditedFieldOrRelationship);
					}
				}
			}

			foreach( TableMetaData tableMeta in tableSetSet._unchangedTableDictionary.Values.Where( t => t.AuditedFieldsAndRelationships != null ) )
            {
				foreach( string auditedFieldOrRelationship in tableMeta.AuditedFieldsAndRelationships )
                {
					if( !auditedFieldsAndRelationships.Contains( auditedFieldOrRelationship ) )
					{
						auditedFieldsAndRelationships.Add( auditedFieldOrRelationship );
					}
				}
			}

			return auditedFieldsAndRelationships;
		}

		private static void SetNewTablePrimaryKey(TableSet group, TableMetaData newTable)
		{
			foreach (TableMetaData record in group.NewTableDictionary.Values)
			{
				if( string.IsNullOrEmpty( record.SubtypeName ) )
                {
					newTable.PrimaryKeyFieldRef = record.PrimaryKeyFieldRef;
					newTable.ClusteredPrimaryKey = record.ClusteredPrimaryKey;
					return;
				}
			}
			foreach (TableMetaData record in group.UpdatedTableDictionary.Values)
			{
				if (string.IsNullOrEmpty(record.SubtypeName))
				{
					newTable.PrimaryKeyFieldRef = record.PrimaryKeyFieldRef;
					newTable.ClusteredPrimaryKey = record.ClusteredPrimaryKey;
					return;
				}
			}
			foreach( TableMetaData record in group._unchangedTableDictionary.Values )
            {
				if (string.IsNullOrEmpty(record.SubtypeName))
				{
					newTable.PrimaryKeyFieldRef = record.PrimaryKeyFieldRef;
					newTable.ClusteredPrimaryKey = record.ClusteredPrimaryKey;
					return;
				}
			}
		}

		#endregion
	}
}
