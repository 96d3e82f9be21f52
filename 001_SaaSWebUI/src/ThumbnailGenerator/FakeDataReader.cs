/*
 * Acts as an IDataReader that invents plausible row values so a grid can be drawn for a thumbnail
 * without real data. The provider maps each ordinal to field and table metadata and says whether
 * that field is the sorted one and in which direction. Fields with a validation list draw random
 * entries from that list's table, queried once per validator and cached. The sorted field is
 * served from a pre-generated list that is sorted once and walked by a cursor. Other fields get
 * random numbers or recent dates by data type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using  DataLayer;
using DBDataType = MetaDataDefinition.DBDataType;

namespace SaaS.WebUI.ThumbnailGenerator
{
	#region FakeDataReader
	public class FakeDataReader : IDataReader
	{
		/// <summary>
		/// Supplies field and table definitions by ordinal, whether a field is sorted, and the sort
		/// direction.
		/// </summary>
		private FakeGridDataProvider _provider;
		private ISessionContext _SessionContext;
		private Random r = new Random();
		/// <summary>
		/// Cache of lookup values keyed by ValidatorRef, so each validation list is queried at most
		/// once per reader.
		/// </summary>
		private Dictionary<string, List<object>> pickupsStore = new Dictionary<string, List<object>>();
		/// <summary>
		/// Number of rows expected; the sorted list is made three times this size.
		/// </summary>
		private int _recordCount;
		/// <summary>
		/// Built lazily on the first sorted-field request and kept for the reader's lifetime.
		/// </summary>
		private List<object> sortedValues;
		/// <summary>
		/// Cursor into sortedValues: the count of sorted values already handed out, which is also
		/// the index of the next one.
		/// </summary>
		private int readedSortedValues;

		public FakeDataReader( ISessionContext ctx, FakeGridDataProvider provider, int recordCount )
			{
			_SessionContext = ctx;
			_provider = provider;
			_recordCount = recordCount;
			}

		/// <summary>
		/// Reads up to 50 distinct rows of the validation list table into a list, then caches that
		/// list under the validator's reference.
		/// </summary>
		private void FillPickupValues(IValidatedFieldMetaData vfmd)
			{
			IValidationListDefinition vlrmd = Meta.Readonly.Get<IValidationListDefinition>(vfmd.ValidatorRef, _SessionContext);

			List<Object> values = new List<Object>();
			
			try
				{
				using (IConnection pickupCn = new Connection(_SessionContext))
					{
					var vldQuery = new ObjectQuery(_SessionContext);
					vldQuery.Connection = pickupCn;
					ObjectTable ot = vldQuery.AddTable(vlrmd.TableRef);
					vldQuery.AddField(ot.TableKey, vlrmd.StoreValue.FieldRef);

					if (vlrmd.DisplayValue.FieldRef != vlrmd.StoreValue.FieldRef)
						{
						vldQuery.AddField(ot.TableKey, vlrmd.DisplayValue.FieldRef);
						}

					// Only rows whose store value, and display value when it is a separate field,
					// are non-null are fetched.
					vldQuery.AddWhere( pickupRec => pickupRec.of[ot, vlrmd.StoreValue.FieldRef] != null, false );

					if (vlrmd.DisplayValue.FieldRef != vlrmd.StoreValue.FieldRef)
						{
						vldQuery.AddWhere( pickupRec => pickupRec.of[ot, vlrmd.DisplayValue.FieldRef] != null, false );
						}

					vldQuery.Top = 50;

					vldQuery.Distinct();


					foreach (var pickupRecord in vldQuery)
						{
						object storeValue = pickupRecord.of[ot, vlrmd.StoreValue.FieldRef ].GetValue();
						object displayValue = pickupRecord.of[ot, vlrmd.DisplayValue.FieldRef].GetValue();

						if (storeValue != null)
							{
							// The display value is used only when its runtime type matches the
							// store value's, so the generated value keeps the field's type;
							// otherwise the store value is used.
							if (displayValue != null && storeValue.GetType().ToString() == displayValue.GetType().ToString())
								{
								values.Add(displayValue);
								}
							else
								{
								values.Add(storeValue);
								}
							}
						}
					}
				}
			catch (Exception)
				{
				}

			// Runs even after a swallowed exception, so a failed or partial query is cached as it
			// stands and is not retried.
			pickupsStore.Add(vfmd.ValidatorRef, values);
			}

		/// <summary>
		/// Fills the cache on first use, then picks one entry uniformly at random; an empty list
		/// yields null, which IsDBNull reports as a null cell.
		/// </summary>
		public Object GetValidatedValue(IValidatedFieldMetaData vfmd)
			{
			if( ! pickupsStore.ContainsKey(vfmd.ValidatorRef) )
				{
				FillPickupValues(vfmd);
				}

			List<Object> values = pickupsStore[vfmd.ValidatorRef];

			if( values.Count > 0 )
				{
				int idx = r.Next(values.Count);
				return values[idx];
				}
			return null;
			}

		#region IDataReader Members

		#region Sortable values

		/// <summary>
		/// Generates values with the ordinary generator, sorts them with FieldComparer, then serves
		/// them in order so consecutive rows look sorted.
		/// </summary>
		private object GetSortedValue( IFieldMetaData fmd, ITableMetaData tmd, bool newGeneration )
			{
			if( sortedValues == null )
				{
				sortedValues = new List<object>();

				// With a recordCount of 10 this makes 30 values.
				for( int i = 0; i < _recordCount * 3; i++ )
					{
					sortedValues.Add( GetValue( fmd, tmd ) );
					}

				FieldComparer c = new FieldComparer( fmd, _provider.IsSortAscending() );
				sortedValues.Sort( c );
				}

			// With readedSortedValues at 2, a new generation moves it to 3 and returns index 2; a
			// peek returns index 2 without moving the cursor, which is the value the next new
			// generation will return.
			if( newGeneration )
				{
				readedSortedValues++;
				return sortedValues[readedSortedValues - 1];
				}

			return sortedValues[readedSortedValues];
			}

		/// <summary>
		/// Orders generated values by the field's declared data type, swapping the operands for
		/// descending order.
		/// </summary>
		internal class FieldComparer : IComparer<object>
			{
			private IFieldMetaData _fmd;
			private bool _ascending;

			internal FieldComparer( IFieldMetaData fmd, bool ascending )
				{
				_fmd = fmd;
				_ascending = ascending;
				}

			public int Compare( object x, object y )
				{
				switch( _fmd.DataType )
					{
					case DBDataType.Int16:
					case DBDataType.Int32:
					case DBDataType.Int64:
					case DBDataType.Money:
						return CompareInts( x, y );
					case DBDataType.Date:
					case DBDataType.Time:
						return CompareDateTimes( x, y );
					case DBDataType.ClobTemporary:
					case DBDataType.StringTemporary:
					case DBDataType.ClobManaged:
					case DBDataType.StringManaged:
					case DBDataType.ClobExternal:
					case DBDataType.StringExternal:
						return CompareStrings( x, y );
					}

				// Types not listed compare as equal, so their sorted order is unspecified.
				return 0;
				}

			private int CompareInts( object x, object y )
				{
				long ix = Convert.ToInt64( x );
				long iy = Convert.ToInt64( y );

				if( _ascending )
					{
					return ix.CompareTo( iy );
					}

				return iy.CompareTo( ix );
				}

			private int CompareDateTimes( object x, object y )
				{
				DateTime dx = (DateTime)x;
				DateTime dy = (DateTime)y;

				if( _ascending )
					{
					return DateTime.Compare( dx, dy );
					}

				return DateTime.Compare( dy, dx );
				}

			private int CompareStrings( object x, object y )
				{
				// Null strings sort as empty strings, ahead of any non-empty string when
				// ascending.
				string sx = x == null ? String.Empty : x.ToString();
				string sy = y == null ? String.Empty : y.ToString();

				if( _ascending )
					{
					return String.Compare( sx, sy );
					}

				return String.Compare( sy, sx );
				}
			}

		#endregion

		/// <summary>
		/// Most IDataReader members throw NotSupportedException, Close and Dispose included, so a
		/// using block around this reader throws on exit.
		/// </summary>
		public void Close()
			{
			throw new NotSupportedException();
			}

		public int Depth
			{
			get { throw new NotSupportedException(); }
			}

		public DataTable GetSchemaTable()
			{
			throw new NotSupportedException();
			}

		public bool IsClosed
			{
			get { throw new NotSupportedException(); }
			}

		public bool NextResult()
			{
			throw new NotSupportedException();
			}

		public bool Read()
			{
			throw new NotSupportedException();
			}

		public int RecordsAffected
			{
			get { throw new NotSupportedException(); }
			}

		public void Dispose()
			{
			throw new NotSupportedException();
			}
		#endregion

		#region IDataRecord Members

		public int FieldCount
			{
			get { throw new NotSupportedException(); }
			}

		public bool GetBoolean( int i )
			{
			throw new NotSupportedException();
			}

		public byte GetByte( int i )
			{
			throw new NotSupportedException();
			}

		public long GetBytes( int i, long fieldOffset, byte[] buffer, int bufferoffset, int length )
			{
			throw new NotSupportedException();
			}

		public char GetChar( int i )
			{
			throw new NotSupportedException();
			}

		public long GetChars( int i, long fieldoffset, char[] buffer, int bufferoffset, int length )
			{
			throw new NotSupportedException();
			}

		public IDataReader GetData( int i )
			{
			throw new NotSupportedException();
			}

		public string GetDataTypeName( int i )
			{
			throw new NotSupportedException();
			}

		public DateTime GetDateTime( int i )
			{
			return (DateTime)GetValue(i);
			}

		/// <summary>
		/// A null or non-numeric value becomes 0 instead of an exception.
		/// </summary>
		public decimal GetDecimal( int i )
			{
			object o = GetValue(i);
			try
				{
				return Convert.ToDecimal(o);
				} 
			catch (Exception)
				{
				return 0;
				}
			}

		public double GetDouble( int i )
			{
			throw new NotSupportedException();
			}

		/// <summary>
		/// Reports the type of a freshly generated value, so for the sorted field this call also
		/// advances the cursor.
		/// </summary>
		public Type GetFieldType( int i )
			{
			object o = GetValue(i);

			if (o != null)
				{
				return o.GetType();
				} 

			return null;
			}

		public float GetFloat( int i )
			{
			throw new NotSupportedException();
			}

		public Guid GetGuid( int i )
			{
			throw new NotSupportedException();
			}

		/// <summary>
		/// Ignores the ordinal and returns random values from 0 to 65535.
		/// </summary>
		public Int16 GetInt16( int i )
			{
			return (Int16)r.Next( 0x10000 );
			}

		public Int32 GetInt32( int i )
			{
			return r.Next( 0x10000 );
			}

		public Int64 GetInt64( int i )
			{
			throw new NotSupportedException();
			}

		public string GetName( int i )
			{
			throw new NotSupportedException();
			}

		public int GetOrdinal( string name )
			{
			throw new NotSupportedException();
			}

		public string GetString( int i )
			{
			object o = GetValue(i);

			if (o != null)
				{
				return o.ToString();
				}
			return String.Empty;
			}

		public object GetValue( int i )
			{
			return GetValue( i, true );
			}

		/// <summary>
		/// A null field definition gives null; the sorted path applies only when a table definition
		/// exists and the provider marks the field as sorted.
		/// </summary>
		public object GetValue( int i, bool newGeneration )
			{
			IFieldMetaData fmd = _provider.GetFieldDef(i);
			if( fmd == null ) return null;
			ITableMetaData tmd = _provider.GetTableDef(i);
			if( tmd != null && _provider.IsSortedField( fmd, tmd ) )
				{
				return GetSortedValue( fmd, tmd, newGeneration );
				}

			return GetValue( fmd, tmd );
			}

		/// <summary>
		/// Validated fields, looked up by field name in the table metadata, take precedence over
		/// the data-type switch.
		/// </summary>
		private object GetValue( IFieldMetaData fmd, ITableMetaData tmd )
			{
			if( tmd != null && tmd.ValidatedFields.ContainsKey( fmd.FieldName ) )
				{
				return GetValidatedValue( tmd.ValidatedFields[fmd.FieldName] );
				}

			switch( fmd.DataType )
				{
				case DBDataType.Decimal:
				case DBDataType.Int16:
				case DBDataType.Int32:
				case DBDataType.Int64:
					// Numeric types get an int from 0 to 999.
					return r.Next( 1000 );
				case DBDataType.Boolean:
					// Booleans are returned as an int from 0 to 254.
					return r.Next( 255 );
				case DBDataType.Date:
				case DBDataType.Time:
					// Dates are the current UTC time minus 0, 1 or 2 whole days.
					return DateTime.UtcNow.AddDays( -1 * r.Next( 3 ) );
				}

			return null;
			}

		public int GetValues( object[] values )
			{
			throw new NotSupportedException();
			}

		/// <summary>
		/// Passes false so checking for null peeks at the sorted value instead of using it up.
		/// </summary>
		public bool IsDBNull( int i )
			{
			return GetValue( i, false ) == null;
			}

		public object this[string name]
			{
			get { throw new NotSupportedException(); }
			}

		public object this[int i]
			{
			get { throw new NotSupportedException(); }
			}
		#endregion
		}
	#endregion FakeDataReader
	}
