using MetaDataDefinition.Revisions;
using R1 = MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.Shared.Types;
using ServiceManager.Shared.Reporting;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DataLayer.Expressions;

public class ExpressionLegacy
	{
	private static Dictionary<string, HashSet<MethodInfo>> _sqlFunctions = null;
	private static readonly object _sqlFunctionDictionaryLock = new object();

	public static Dictionary<string, HashSet<MethodInfo>> SupportedSqlFunctions
		{
		get
			{
			if( _sqlFunctions == null )
				{
				lock( _sqlFunctionDictionaryLock )
					{
					if( _sqlFunctions == null ) // double locked
						{
						var sqlFunctions = new Dictionary<string, HashSet<MethodInfo>>( StringComparer.OrdinalIgnoreCase );

						foreach( var method in typeof( SQLFunctions ).GetMethods( BindingFlags.Public | BindingFlags.Static ) )
							{
							if( !sqlFunctions.TryGetValue( method.Name, out HashSet<MethodInfo> methods ) )
								{
								methods = new HashSet<MethodInfo>();
								sqlFunctions.Add( method.Name, methods );
								}
							methods.Add( method );
							}


						_sqlFunctions = sqlFunctions;
						}
					}
				}
			return _sqlFunctions;
			}
		}

	public static bool IsSupportedSqlFunction( string functionName )
		{
		return SupportedSqlFunctions.ContainsKey( functionName );
		}

	/// <summary>
	/// Returns true if the specified string is the designator for the "other" table
	/// </summary>
	/// <param name="s"> the full table designator or a field designator</param>
	/// <param name="status"> the parser status contianing the other table designator</param>
	/// <returns></returns>
	public static bool IsOtherTable( string s, ExpressionStatus.Status status )
		{
		return status.otherTableDesignator != null
			   && s.StartsWith( status.otherTableDesignator, StringComparison.OrdinalIgnoreCase )
			   && ( s.Length == status.otherTableDesignator.Length
					||
					(
					 s.Length == status.otherTableDesignator.Length + 1
					 &&
					 s[ s.Length - 1 ] == '.'
					)
				  )
			   || s.Equals( "OtherObject", StringComparison.OrdinalIgnoreCase );
		}


	/// <summary>
	/// Final reduction of a period-separated string by the parser. Returns the full field reference, annotated so as to correctly reference table aliases.
	/// </summary>
	/// <param name="table"> </param>
	/// <param name="otherTable"> </param>
	/// <param name="f"> A period-separated sequence of field references </param>
	/// <param name="status"> The parser status information </param>
	/// <returns></returns>
	public static string ResolveParserField( R1.ReadOnly.ITableMetaData table, R1.ReadOnly.ITableMetaData otherTable, List<string> f, ExpressionStatus.Status status )
		{
		// if it's a variable, just put it back together and return it
		if( (status.allowVariables) &&
			f.Count == 1 && f[ 0 ].StartsWith( "@" ) )
			{
			return f[ 0 ];

			}

		string s = string.Empty;

		if( f.Count == 0 )
			{
			status.AddParseError( S._S( "Malformed field reference." ) );
			return s;
			}

		R1.ReadOnly.ITableMetaData t = table;
		bool resolvedLink = false;
		bool deferDoNotCheckFields = false;
		bool doNotCheckFields = status.doNotCheckFields;

		for( int i = 0; i < f.Count - 1; i++ )
			{
			if( f[ i ].Equals( "this", StringComparison.OrdinalIgnoreCase ) )
				{
				continue;
				}
			else if( f[ i ].StartsWith( "context:", StringComparison.OrdinalIgnoreCase ) )
				{
				var contextTableId = f[ i ].Split( ':' )[ 1 ];
				if( status.relatedTableRefs != null && status.relatedTableRefs.ContainsKey( contextTableId ) )
					{
					s += status.relatedTableRefs[ contextTableId ];
					doNotCheckFields = true;
					}
				else
					throw new InvalidOperationException( S._S( "Invalid reference to [Context:Name] object without named object available in this context" ) );
				continue;
				}
			else if( f[ i ].Equals( "related", StringComparison.OrdinalIgnoreCase ) )
				{
				if( status.relatedTableRefs != null && status.relatedTableRefs.ContainsKey( "Related" ) )
					{
					s += status.relatedTableRefs[ "Related" ];
					doNotCheckFields = true;
					}
				else
					throw new InvalidOperationException( S._S( "Invalid reference to [Related] object without related object available in this context" ) );
				continue;
				}
			else if( f[ i ].Equals( "outer", StringComparison.OrdinalIgnoreCase ) )
				{
				s += "(outer)";
				doNotCheckFields = true;
				continue;
				}
			else if( IsOtherTable( f[ i ], status ) )
				{
				s += "(other)";
				t = otherTable;
				if( otherTable == null && !status.doNotCheckOtherFields )
					{
					throw new InvalidOperationException( S._S( "Invalid reference to (other) object without other object available in this context" ) );
					}
				doNotCheckFields = status.doNotCheckOtherFields;
				}
			else
				{
				// link to a new table based on the relationship table reference
				string key;
				if( doNotCheckFields )
					{
					key = f[ i ];
					if( !key.Contains( "->" ) )
						{
						key = "[" + key + "]";  // must bracket here cause we aren't going to ParseRelatedTableReference
						}
					}
				else if( f[ i ] == "top." || f[ i ] == "parent." ) // bracket it to distinguish TABLE.top. and TABLE.parent. from TABLE.top / TABLE.parent
					{
					key = "[" + f[ i ] + "]";
					deferDoNotCheckFields = true;
					}
				else
					{

					var relatedTable = new RelatedTableSpecifier( null );

					if( !ParseRelatedTableReference( f[ i ], t, null, relatedTable, status ) )
						{
						return "";
						}

					R1.ReadOnly.ITableMetaData newTable = Meta.Readonly.Get<R1.ReadOnly.ITableMetaData>( relatedTable.TableRef, status.context, status.outerConnection );
					if( newTable == null )
						{
						status.AddParseError( S._S( "Table not found: {0}", relatedTable.TableRef ) );
						break;
						}

					if( relatedTable.RelationshipTag != null && t.FindRelationship( status.context, newTable, relatedTable.RelationshipTag, status.outerConnection ) == null )
						{
						status.AddParseError( S._S( "Relationship not found for tables {0} and {1} {2}", t.TableRef, newTable.TableRef, relatedTable.RelationshipTag ) );
						break;
						}
					key = relatedTable.MakeRelKey();
					if(!relatedTable.IsRel2())
						{ 
						key = "[" + key + "]";  // must bracket here cause we aren't going to ParseRelatedTableReference
						}

					if( newTable != null )
						{
						t = newTable;
						}

					resolvedLink = true;    // we're using the table reference instead of tablename.fieldnam
					}

				s += key;
				}
			}

		var lastField = f[ f.Count - 1 ];

		if( !resolvedLink && ( status.context == null || doNotCheckFields || table == null || deferDoNotCheckFields ) )
			{
			s += lastField;
			}
		else
			{
			if( t != null )
				{

				var testField = ExpressionParser2.GetObjectField( t, null, lastField, status.context );

                if (testField == null)
                    {
                    status.AddParseError(S._S("Field {0} is not found in table {1}", lastField, t.DesignerName));
                    status.missingFields.Add(t.TableRef + "." + lastField);
                    }
                else
					{
					s += lastField;
					}
				}
			}


		return s;
		}

	/// <summary>
	/// Returns the restored expression string from the parser field list.
	/// Used when parser must just pull out tokens, like &lt;SelectionListName&gt;.&lt;SQLField&gt;
	/// </summary>
	/// <param name="f"> A period-separated sequence of field references </param>
	/// <param name="status"> The parser status information </param>
	/// <returns></returns>
	public static string MashParserField( List<string> f, ExpressionStatus.Status status )
		{
		// if it's a variable, just put it back together and return it
		if( ( status.allowVariables ) &&
			f.Count == 1 && f[ 0 ].StartsWith( "@" ) )
			{
			return f[ 0 ];

			}

		string s = string.Empty;

		if( f.Count == 0 )
			return "";

		bool doNotCheckFields = status.doNotCheckFields;

		for( int i = 0; i < f.Count - 1; i++ )
			{
			if( f[ i ].Equals( "this", StringComparison.OrdinalIgnoreCase ) )
				{
				continue;
				}
			else if( IsOtherTable( f[ i ], status ) )
				{
				s += "(other)";
				doNotCheckFields = status.doNotCheckOtherFields;
				}
			else
				{
				// link to a new table based on the relationship table reference
				string key;
				if( doNotCheckFields )
					{
					key = f[ i ];
					if( !key.Contains( "->" ) )
						{
						key = "[" + key + "]";  // must bracket here cause we aren't going to ParseRelatedTableReference
						}
					}
				else if( f[ i ] == "top." || f[ i ] == "parent." ) // bracket it to distinguish TABLE.top. and TABLE.parent. from TABLE.top / TABLE.parent
					{
					key = "[" + f[ i ] + "]";
					}
				else
					{
					key = f[ i ];
					if( !key.Contains( "->" ) )
						{
						key = "[" + key + "]";  // must bracket here cause we aren't going to ParseRelatedTableReference
						}
					}

				s += key;
				}
			}

		var lastField = f[ f.Count - 1 ];

		s += lastField;
		return s;
		}



	/// <summary>
	/// Resolves the TableRef/Relationship name to the physical table and relationship.
	/// For "Link.{Linkfield name}" - parses as a Rel2 link
	/// For "Join:{JoinID} " parses an implicit join reference
	/// For "{TableStaticID}.{RelName}" - parses as a Rel3 link
	/// </summary>
	/// <param name="relTableRef"> </param>
	/// <param name="startTable"> </param>
	/// <param name="map"> the ObjectTableMap of the query, required for resolving [Join:] expressions</param>
	/// <param name="relatedTableSpec"> </param>
	/// <param name="status"> </param>
	/// <returns></returns>
	public static bool ParseRelatedTableReference( string relTableRef, R1.ReadOnly.ITableMetaData startTable, ObjectTableMap map, RelatedTableSpecifier relatedTableSpec, ParserStatus status, ISessionContext sessionContext = null )
		{
		RelatedTableSpecifier relatedSpec = null;
		if( relTableRef.EndsWith( "->" ) )
			{
			var linkName = relTableRef.Substring( 0, relTableRef.Length - 2 );
			relatedSpec = RelatedTableSpecifier.TryMakeRel2( startTable, linkName, status );
			if( relatedSpec == null )
				{
				return false;
				}
			}
		else if( relTableRef.StartsWith( "link:" ) )
			{
			var linkField = relTableRef.Substring( "link:".Length );

			var context = sessionContext ?? ((status is ExpressionStatus.Status status1) ? status1.context : map?.m_session);

			var f = ExpressionParser2.GetObjectField( startTable, null, linkField, context );
			if( f == null )
				{
				status.AddError( S._S( "Reference to a non-existent link field {0} in related object specifier {1} from {2}.", linkField, relTableRef, startTable.TableRef ) );
				return false;
				}
			var rel = f.Link;
			if( rel == null )
				{
				status.AddError( S._S( "Invalid link field definition: No relationship is associated with the link related object specifier {0} of {1}.", relTableRef, startTable.TableRef ) );
				return false;
				}

			if( rel.LinkTableRef == null )
				{
				status.AddError( S._S( "No link field is specified in the link: related object specifier {0} from {1}", relTableRef, startTable.TableRef ) );
				return false;
				}

			relatedSpec = RelatedTableSpecifier.MakeLinkField( rel.LinkTableRef, linkField );

			}
		else if( relTableRef.StartsWith( "join:" ) )
			{
			var linkId = relTableRef.Substring( "join:".Length );
			if( map == null )
				{
				status.AddError( S._S( "ObjectQuery must be specified for resolving [join:] field references" ) );
				return false;
				}
			relatedSpec = RelatedTableSpecifier.MakeJoin( map.FindObjectTable( linkId ).Table.TableRef, linkId );
			}
		else
			{
			int dotIdx = relTableRef.IndexOf( '.' );
			if( dotIdx == -1 )
				{
				status.AddWarning( S._S( "Incorrect field reference: missing . in {0}", relTableRef ) );
				return false;
				}
			var tableRef = relTableRef.Substring( 0, dotIdx );
			var relName = dotIdx == relTableRef.Length - 1 ? "" : relTableRef.Substring( dotIdx + 1 );
			relatedSpec = RelatedTableSpecifier.CreateRelatedTableSpecifier( tableRef, relName );
			}

		relatedTableSpec.Assign( relatedSpec );
		return true;
		}
	}
