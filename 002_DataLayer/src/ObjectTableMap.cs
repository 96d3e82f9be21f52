/*
 * Resolves textual field references, including related-table paths, composite contract navigation
 * and link-data special fields, against the tables an object query has joined, and turns
 * expression trees into SQL text with those references bound to query column names. New joins
 * found while resolving are first gathered in a pending RequestedJoins batch. AddRequestedJoins
 * then commits the batch into m_tables and appends row-access conditions to m_systemWheres. A
 * table must be added (AddTable) before fields can be resolved, and the first table added becomes
 * FirstTable, which several cached flags depend on. Derived classes supply how a related table or
 * link-data table is actually requested.
 */
using DataLayer.Extensions;
using DataLayer.Security;
using DataLayer.SimpleParser;
using MetaDataDefinition;
using MetaDataDefinition.Parser.ExpressionParser;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using XMLLib;
using static DataLayer.ObjectTableMap;
using Perks = DataLayer.SessionPerks;

namespace DataLayer
{
	public abstract partial class ObjectTableMap
	{
		/// <summary>
		/// Upper bound on nesting in ResolveObjectExpression; each nested node and each expanded
		/// calculated-field expression adds one level, and passing 150 throws a depth-exceeded
		/// exception.
		/// </summary>
		private const int MaximumCallDepth = 150;

		/// <summary>
		/// Session used for metadata lookups, authorization checks, language selection and for
		/// evaluating session-dependent literals in expressions.
		/// </summary>
		internal ISessionContext m_session;
		/// <summary>
		/// Tables committed to the query, keyed by table key; the constructor creates it with
		/// ObjectTable.TableEqualityComparer, and the first entry added becomes m_firstTable.
		/// </summary>
		protected Dictionary<string, ObjectTable> m_tables;
		/// <summary>
		/// Created lazily by AddSubQueryTableItem; FindObjectTable searches it only after committed
		/// and pending tables have failed to match.
		/// </summary>
		protected Dictionary<string, ObjectTable> m_subQueryTables;
		/// <summary>
		/// Maps a key to a composite type value read from a stored record; filled by
		/// InitializeContractLinkFieldCompositeTypeMapping and consulted by
		/// ResolveRelationshipChain to pick a concrete type behind a composite contract.
		/// </summary>
		private Dictionary<string, string> _contractLinkFieldCompositeTypeDictionary;
		/// <summary>
		/// Set by AddTableItem when the map is empty and swapped by ReplaceGroupTable; read by the
		/// cached query-kind flags and the admin filter.
		/// </summary>
		protected ObjectTable m_firstTable;
		/// <summary>
		/// Where fragments added by the map itself (row access conditions and type selector
		/// filters), separate from caller-supplied conditions.
		/// </summary>
		protected List<SQLText> m_systemWheres;
		/// <summary>
		/// Only read here by IsRollupQuery, which tolerates it being null.
		/// </summary>
		protected List<ExpressionField> m_expressionFields;
		/// <summary>
		/// Set while resolving expressions when a Count node or a group function is met; nothing in
		/// this class clears it again.
		/// </summary>
		protected bool m_hasGroupBy;

		protected bool _isCallerHandlingSqlConstraintExceptions;

		/// <summary>
		/// These three flags are computed on first read from FirstTable and then kept, so they must
		/// not be read before a table is added, and a later ReplaceGroupTable does not recompute
		/// them.
		/// </summary>
		private bool? _isFilterBradalinAdminContext;
		private bool? _isIdentityQuery;
		private bool? _isContactQuery;
		/// <summary>
		/// Created on first use of the IdentityStore property.
		/// </summary>
		private IdentityStore _identityStore;

		/// <summary>
		/// Explicit language override; when null or empty, LanguagePack falls back to the session's
		/// language pack on every read.
		/// </summary>
		private string languagePack;
		/// <summary>
		/// UTC time at which the map was constructed.
		/// </summary>
		private readonly DateTime _initializationTimeStamp;

		/// <summary>
		/// Per table key, the field names added through AddLocalizedFields; the HashSet keeps a
		/// name from being stored twice for the same table.
		/// </summary>
		protected Dictionary<string, HashSet<string>> _localizedFields = new Dictionary<string, HashSet<string>>();

		public abstract IDictionary<string, object> Values { get; }
		public abstract IConnection Connection { get; set; }

		internal ISessionContext SessionContext
		{
			get
			{
				return m_session;
			}
		}

		/// <summary>
		/// Only committed tables; pending requested tables and subquery tables are not included.
		/// </summary>
		public IEnumerable<ObjectTable> Tables
		{
			get { return m_tables.Values; }
		}

		public ObjectTable FirstTable
		{
			get
			{
				return m_firstTable;
			}
		}

		public bool IsGrouped
		{
			get
			{
				return m_hasGroupBy;
			}
		}

		public bool IsUnionQuery { get; protected set; }

		public PasswordFieldBehavior PasswordFieldBehavior { get; set; }

		public bool ReturnComplexTypes { get; set; }

		internal IdentityStore IdentityStore
		{
			// Built with the current session the first time it is needed and reused afterwards.
			get { return _identityStore ?? (_identityStore = new IdentityStore(m_session)); }
		}

		public bool IsOuterJoinQuery
		{
			get
			{
				// True as soon as any committed table is joined left or right outer; inner and
				// cross joins do not count.
				return m_tables.Values.Any(j => j.JoinKind == QueryJoinKind.LeftOuter || j.JoinKind == QueryJoinKind.RightOuter);
			}
		}

		public IReadOnlyDictionary<string, string> ContractLinkFieldCompositeTypeDictionary
		{
			// Reading this property creates the empty backing dictionary, which
			// InitializeContractLinkFieldCompositeTypeMapping relies on before it adds to the
			// field directly.
			get { return _contractLinkFieldCompositeTypeDictionary ?? (_contractLinkFieldCompositeTypeDictionary = new Dictionary<string, string>()); }
		}

		public bool IsCallerHandlingSqlConstraintExceptions
		{
			// Anyone may set the flag, but only this class and derived query classes can read it
			// back.
			protected get { return _isCallerHandlingSqlConstraintExceptions; }
			set { _isCallerHandlingSqlConstraintExceptions = value; }
		}

		protected ObjectTableMap(ISessionContext session, PasswordFieldBehavior passwordFieldBehavior = PasswordFieldBehavior.UI)
		{
			m_session = session;
			// The table dictionary compares keys with ObjectTable.TableEqualityComparer; no first
			// table exists until AddTableItem runs.
			m_tables = new SaaS.Shared.SaasDictionary<string, ObjectTable>(ObjectTable.TableEqualityComparer) { DictionaryName = "Tables", KeyNotFoundExceptionMessage = "Table was not present in dictionary." };
		    m_firstTable = null;
			m_systemWheres = new List<SQLText>();
			m_hasGroupBy = false;
			PasswordFieldBehavior = passwordFieldBehavior;
			ReturnComplexTypes = false;
			_initializationTimeStamp = DateTime.UtcNow;
		}

		public bool IsFilterBradalinAdminContext
		{
			get
			{
				// Decided once: sessions holding the Perks.BradalinAdministrator flag are never
				// filtered; with an identity store only contact or identity queries are filtered;
				// without one only queries whose first table is Profile#Employee.
				if (!_isFilterBradalinAdminContext.HasValue)
				{
					// Bit-mask test: the session's perks must contain every bit of the
					// administrator perk.
					if ((m_session.SessionPerks() & Perks.BradalinAdministrator) == Perks.BradalinAdministrator)
					{
						_isFilterBradalinAdminContext = false;
					}
					else if (IdentityStore.Exists)
					{
						_isFilterBradalinAdminContext = IsContactQuery || IsIdentityQuery;
					}
					else
					{
						_isFilterBradalinAdminContext = FirstTable.Table.TableRef == "Profile#Employee";
					}
				}

				return _isFilterBradalinAdminContext.Value;
			}
		}

		public bool IsIdentityQuery
		{
			get
			{
				if (!_isIdentityQuery.HasValue)
				{
					// True when the first table is the identity contract itself, or a composite
					// object that lists that contract among its implemented contracts; cached
					// after the first read.
					_isIdentityQuery = FirstTable.Table.TableRef == "Bradalin_CompositeContract_Identity#" || (FirstTable.Table.ObjectType == ObjectType.CompositeObject && FirstTable.Table.CompositeContracts.Contains("Bradalin_CompositeContract_Identity#"));
				}

				return _isIdentityQuery.Value;
			}
		}

		public bool IsContactQuery
		{
			get
			{
				if (!_isContactQuery.HasValue)
				{
					// Same test as IsIdentityQuery, against the contact contract; cached after the
					// first read.
					_isContactQuery = FirstTable.Table.TableRef == "Bradalin_CompositeContract_Contact#" || (FirstTable.Table.ObjectType == ObjectType.CompositeObject && FirstTable.Table.CompositeContracts.Contains("Bradalin_CompositeContract_Contact#"));
				}

				return _isContactQuery.Value;
			}
		}

		public bool IsRollupQuery
		{
			get
			{
				// A rollup query is recognised only by an expression field aliased exactly
				// "RollupSource"; with no expression field list the answer is false.
				return m_expressionFields?.Any(f => f.FieldAlias == "RollupSource") ?? false;
			}
		}

		public void AddBradalinAdminFilterField()
		{
			// Adds the field a later filter step needs on the first table; grouped queries are
			// skipped entirely, and AddField throws if the session cannot view the chosen field.
			if (IsFilterBradalinAdminContext && !IsGrouped) //No groupings currently allowed
			{
				if (IdentityStore.Exists)
				{
					if (IsContactQuery)
					{
						//A more 'precise' filter would be to also check for ContactNumber field.
						//Since it is a Mongo query, it requires partial results for the filter first, and that is a lot more complicated than just a check for existence of ContactPrimaryEmail
						AddField(FirstTable.TableKey, "PrimaryEmail");
					}
					else if (IsIdentityQuery)
					{
						// Identity queries filter on LoginID; a query that is neither contact nor
						// identity gets no field even with an identity store present.
						AddField(FirstTable.TableKey, "LoginID");
					}
				}
				else
				{
					// Without an identity store the context is only true for the employee profile
					// table, so LoginID is the field added there.
					AddField(FirstTable.TableKey, "LoginID");
				}
			}
		}

		public ObjectTable FindObjectTableByTableRef(string tableRef)
		{
			// Searches committed tables only and returns null when none match; SingleOrDefault
			// throws if the same table ref has been joined twice under different keys.
			return m_tables.Values.SingleOrDefault(t => t.Table.TableRef == tableRef);
		}

		public ObjectTable FindObjectTable(string tableKeyOrRef)
		{
			// No pending joins are passed, so only committed and subquery tables can be found.
			return FindObjectTable(tableKeyOrRef, null);
		}

		protected ObjectTable FindObjectTable(ITableMetaData tableMeta, RequestedJoins requestedJoins)
		{
			return FindObjectTable(tableMeta.TableName, requestedJoins);
		}

		protected ObjectTable FindObjectTable(string tableKey, RequestedJoins requestedJoins)
		{
			// A '#' marks the argument as a table ref to match against TableRef; anything else is
			// treated as a table key and looked up directly.
			bool isRef = (tableKey.IndexOf('#') != -1);
			ObjectTable t = null;
			if (isRef)
			{
				t = m_tables.Values.SingleOrDefault(tt => tt.Table.TableRef == tableKey);
			}
			else
			{
				m_tables.TryGetValue(tableKey, out t);
			}
			// The same name is also looked up among the pending tables of the current request
			// batch, if one exists.
			RequestedObjectTable rt = null;
			if (requestedJoins != null)
			{
				if (isRef)
					rt = requestedJoins.RequestedTables.Values.SingleOrDefault(tt => tt.Table.TableRef == tableKey);
				else
					requestedJoins.RequestedTables.TryGetValue(tableKey, out rt);
			}
			// A name matching both a committed table and a pending one is ambiguous and throws
			// rather than guessing.
			if (t != null)
			{
				if (rt == null)
					return t;
				else
					throw new ObjectQueryTableNotFoundException(S._E("Ambiguous query table reference: {0}.", tableKey));
			}
			if (rt != null)
				return rt;

			// Subquery tables are the last resort; if nothing matches there either, the method
			// throws, so it never returns null.
			if (m_subQueryTables != null)
			{
				if (isRef)
				{
					t = m_subQueryTables.Values.SingleOrDefault(tt => tt.Table.TableRef == tableKey);
				}
				else
				{
					m_subQueryTables.TryGetValue(tableKey, out t);
				}

				if (t != null)
				{
					return t;
				}
			}

			throw new ObjectQueryTableNotFoundException(S._E("Query table reference was not found: {0}.", tableKey));
		}

		private ObjectTable.RelationItem FindRelationItem(ObjectTable ot, RelatedFieldReference relField,  RequestedJoins requestedJoins)
		{
			// A next part starting with '[' is a table specifier rather than a field name, so the
			// specifier overload handles it.
			if (relField.NextFieldRef[0] == '[')
				return FindRelationItem(ot, (RelatedTableSpecifier)relField, requestedJoins);

			ObjectTable.RelationItem ri = null;

			if (requestedJoins != null && requestedJoins.RequestedRelations != null)
			{
				try
				{
					// Pending relations from this table are tried first; SingleOrDefault throws
					// when two of them match, which the catch below reports as an ambiguous path.
					ri = requestedJoins.RequestedRelations.Where(r => r.Key == ot.TableKey)
						.SelectMany(kvp => kvp.Value)
						.SingleOrDefault(r =>
							r.Match(m_session, relField));

					if (ri == null)
					{
						// Second pending pass narrows to relations whose target table is already
						// committed and actually defines the next field in the path.
						ri = requestedJoins.RequestedRelations.Where(r => r.Key == ot.TableKey)
							.SelectMany(kvp => kvp.Value)
							.Where(r => m_tables.ContainsKey(r.TableKey))
							.SingleOrDefault(r =>
								r.Match(m_session, relField) && m_tables[r.TableKey].Table.Fields.ContainsKey(relField.NextFieldRef));
					}
				}
				catch (Exception exc)
				{
					throw new ObjectTableMapAmbiguousCompositeContractRelatedFieldException(S._E("Ambiguous relation path to table {0} in {1}.", relField.TableRef, ot.Table.TableRef).SetLocalized(), exc);
				}
			}

			// Falls back to the table's own committed relations, taking the first whose target is
			// committed and defines the next field; null tells ResolveRelationshipChain to request
			// a new join.
			return ri ?? ot.Relations.FirstOrDefault(r => m_tables.ContainsKey(r.TableKey) && r.Match(m_session, relField, ot.Table, m_tables[r.TableKey].Table)
				&& m_tables[r.TableKey].Table.Fields.ContainsKey(relField.NextFieldRef));
		}

		/// <summary>
		/// Same order as the field overload, pending relations first and then committed ones, but
		/// with no field check because a table specifier names no next field.
		/// </summary>
		protected ObjectTable.RelationItem FindRelationItem(ObjectTable ot, RelatedTableSpecifier relField, RequestedJoins requestedJoins)
		{
			try
			{
				ObjectTable.RelationItem ri = null;

				if (requestedJoins != null && requestedJoins.RequestedRelations != null)
				{
					ri = requestedJoins.RequestedRelations.Where(r => r.Key == ot.TableKey)
						.SelectMany(kvp => kvp.Value)
						.SingleOrDefault(r => r.Match(m_session, relField));
				}

				// Committed relations use FirstOrDefault, so among several matches the first
				// registered one wins; only the pending search can raise the ambiguity exception.
				return ri ?? ot.Relations.FirstOrDefault(r => m_tables.ContainsKey(r.TableKey) && r.Match(m_session, relField, ot.Table, m_tables[r.TableKey].Table));
			}
			catch (Exception exc)
			{
				throw new ObjectTableMapAmbiguousCompositeContractRelatedFieldException(S._E("Ambiguous relation path to table {0} in {1}.", relField.TableRef, ot.Table.TableRef).SetLocalized(), exc);
			}
		}


		/// <summary>
		/// Walks a related-field path one hop per loop iteration. Each hop is parsed from the
		/// current table; an existing or pending relation is reused when one matches, otherwise the
		/// target metadata is loaded, possibly replaced by a concrete composite type, and a new
		/// left outer join is requested. When Parse stops matching, fieldRef is a plain name on
		/// outTable and special ':' suffixes are handled. noAccess and notInCompositeObject return
		/// early with outTable left at the last table reached.
		/// </summary>
		private FindStatus ResolveRelationshipChain(ObjectTable startTable,
			string fieldName,
			out ObjectTable outTable,
			out string fieldRef,
			ref RequestedJoins requestedJoins)
		{
			RelatedFieldReference relatedFieldRef;
			fieldRef = fieldName;
			outTable = startTable;

			while (RelatedFieldReference.Parse(outTable.Table, fieldRef, out relatedFieldRef, m_session, this))
			{
				ObjectTable relatedTable = null;

                ObjectTable.RelationItem foundRelItem = FindRelationItem(outTable, relatedFieldRef, requestedJoins);

				//First see if the relation is already defined by an existing join,...
				if (foundRelItem != null)
				{
					// A relation whose target is not committed must point at a pending table;
					// finding it in neither place means the join bookkeeping is inconsistent,
					// hence the exception.
					if (!m_tables.TryGetValue(foundRelItem.TableKey, out relatedTable))
					{
						RequestedObjectTable rt;
						if (!requestedJoins.RequestedTables.TryGetValue(foundRelItem.TableKey, out rt))
							throw new Exception(S._S("bug: table not found where expected: {0}", foundRelItem.TableKey));
						relatedTable = rt;
					}
				}
				else
				{
					// No relation matched, so the target table's metadata is needed to build a new
					// join; an unknown table ref throws with an HTML-encoded message.
					ITableMetaData relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(
                        relatedFieldRef.TableRef, m_session);
					if (relatedTableMeta == null)
					{
						throw new Exception(
							DataLayer.Html.HtmlHelper.EncodeHtmlIfAny(S._S("ObjectTableMap: table {0} not found for field {1}",
								relatedFieldRef.TableRef, fieldRef)));
					}

					string nextFieldRef = relatedFieldRef.NextFieldRef;
					// True when the next part of the path is a field name rather than a '[' table
					// specifier.
					bool isFieldRef = (nextFieldRef[0] != '[');
					// Traverses a chain of object references and composite contract fields
					if (relatedTableMeta.ObjectType == ObjectType.CompositeContract)
					{
						// We allow accessing attributes of a composite contract from related objects:
						// either because they are in the contract, or because it's a type ref leading to a composite object and the object type from that composite defines the field we want
						ITableMetaData contractMeta = relatedTableMeta;
						ITableMetaData concreteTypeMeta = null;
						string compositeType = null;

						// Three ways to pick a concrete type behind the contract: a field the
						// contract lacks is searched in its derived types (failing that, throw); a
						// link-field hop uses the type recorded for that link field; otherwise the
						// relationship's composite type filters decide.
						if (isFieldRef && !contractMeta.Fields.ContainsKey(nextFieldRef))
						{
							concreteTypeMeta = TableExtension.GetCompositeTableMetaByFieldName(contractMeta, nextFieldRef, m_session);
							if (concreteTypeMeta == null || !concreteTypeMeta.Fields.ContainsKey(nextFieldRef))
								throw new ObjectTableMapCompositeContractRelatedFieldException(S._E("Composite object field {0} not found in either contract {1} nor any of its derived types.", nextFieldRef, contractMeta.TableName).SetLocalized());
						}
						else if (relatedFieldRef.LinkFieldName != null)
						{
							// Looked up by the link field name; when no entry exists the hop stays
							// on the contract itself.
							if(ContractLinkFieldCompositeTypeDictionary.TryGetValue(relatedFieldRef.LinkFieldName, out compositeType))
							{
								concreteTypeMeta = TableExtension.GetCompositeViewTableMetaByCompositeType(contractMeta, compositeType, m_session);
								if (concreteTypeMeta == null)
									throw new ObjectTableMapCompositeContractRelatedFieldException(S._E("Unable to resolve composite type of related field {0} via link field {1} in {2}.", nextFieldRef, relatedFieldRef.LinkFieldName, outTable.Table.TableName).SetLocalized());
							}
						}
						else
						{
							ITableMetaData tableMeta = outTable.Table;
							IRelationshipMetaData rm = TableExtension.FindRelationship(outTable.Table, m_session, relatedTableMeta, relatedFieldRef.RelationshipTag);
							var filters = rm.GetCompositeTypes(contractMeta.TableRef, m_session);
							// With exactly one composite type filter, the first entry of the
							// relationship's CompositeTypeFilter is taken.
							if (filters.Count == 1)
							{
								compositeType = rm.CompositeTypeFilter.First();
							}
							else
							{
								// Several filters: keep recorded types that are among the filters
								// and whose key is a link field on the current table pointing at
								// this contract; only a single survivor is accepted.
								var k = ContractLinkFieldCompositeTypeDictionary.Where(kvp => filters.Any(filter => filter == kvp.Value) && tableMeta.Fields.Values.Any(f => f.Link != null && f.FieldName == kvp.Key && f.Link.LinkTableRef == relatedFieldRef.TableRef)).Select(kvp => kvp.Value);
								if (k.Count() == 1)
								{
									compositeType = k.First();
								}
							}

							if (compositeType != null)
							{
								concreteTypeMeta = TableExtension.GetCompositeViewTableMetaByCompositeType(contractMeta, compositeType, m_session);
							}
						}

						// A concrete type replaces the contract for this hop; the field name is
						// translated to its name in the concrete type, and a missing translation
						// ends the walk with notInCompositeObject.
						if (concreteTypeMeta != null)
						{
							relatedTableMeta = concreteTypeMeta;

							if (isFieldRef)
							{
								string adjustedFieldRef = concreteTypeMeta.GetCompositeConcreteTypeFieldName(nextFieldRef, contractMeta);
								if (adjustedFieldRef == null) return FindStatus.notInCompositeObject;
								nextFieldRef = adjustedFieldRef;
							}

							// The reference is rebuilt against the concrete type, keeping the same
							// link field or relationship tag, so the relation search below can
							// reuse an existing join to that type.
							var relatedField = relatedFieldRef.LinkFieldName != null
								? RelatedTableSpecifier.MakeLinkField(relatedTableMeta.TableRef, relatedFieldRef.LinkFieldName)
								: RelatedTableSpecifier.CreateRelatedTableSpecifier(relatedTableMeta.TableRef, relatedFieldRef.RelationshipTag);
							relatedFieldRef = new RelatedFieldReference(relatedField, nextFieldRef);

                            foundRelItem = FindRelationItem(outTable, relatedFieldRef, requestedJoins);
                            // A matched relation to a table that is neither committed nor pending
                            // cannot be resolved and throws.
                            if (foundRelItem != null && !m_tables.TryGetValue(foundRelItem.TableKey, out relatedTable))
							{
								RequestedObjectTable rt;
								if (!requestedJoins.RequestedTables.TryGetValue(foundRelItem.TableKey, out rt))
								{
									throw new ObjectTableMapCompositeContractRelatedFieldException(
										S._E("Unable to resolve composite object join via key {0}.", foundRelItem.TableKey).SetLocalized());
								}
								relatedTable = rt;
							}
						}
					}
					//Additional check in next iteration, if we are accessing fields in contracts from related object navigations, that may, or may not be part of a contract.
					else if (relatedTableMeta.ObjectType == ObjectType.CompositeObject)
					{
						// Target composite object defines the field and is the same type as the
						// current table; it is resolved through a generated table key, and the hop
						// is rejected with notInCompositeObject unless a committed table with this
						// ref exists or a pending table is found under that key.
						if (relatedTableMeta.Fields.ContainsKey(nextFieldRef) && relatedTableMeta.IsSameType(outTable.Table))
						{
							// Handle case: {Expense}->Expense#A_ItemsOver100[Manager] (traverses from a multi type field entity to the same type view instance present in the data set already), where we look for access via another field in the concrete type
							string d = CreateTableKey(null, relatedTableMeta, requestedJoins);
							if (!m_tables.TryGetValue(d, out relatedTable) && !m_tables.Any(x => x.Value.Table.TableRef == relatedTableMeta.TableRef))
							{
								RequestedObjectTable rt;
								if (requestedJoins != null && requestedJoins.RequestedTables.TryGetValue(d, out rt))
								{
									relatedTable = rt;
								}
								else
								{
									return FindStatus.notInCompositeObject;
								}
							}
						}
						else
						{
							//Additional check in the last iteration, trying to access a field in when we already are traversing in a composite object. This could be because the field is contained in a compositcontract that the current composite object implements.
							if (!relatedTableMeta.Fields.ContainsKey(nextFieldRef) && isFieldRef)
							{
								return FindStatus.notInCompositeObject;
							}

							//Special check: If the first table is a Composite Object, and the field we target is in the contract implemented, we need to return a not in composite object if it is NOT an implemented contract.
							var compositeContract =
								relatedTableMeta.CompositeContracts.SingleOrDefault(
									c => c == startTable.Table.TableRef);

							if (compositeContract != null)
							{
								var contractMeta = Meta.Readonly.Get<ITableMetaData>(
									compositeContract,
									m_session);

								if (!contractMeta.Fields.ContainsKey(nextFieldRef) && isFieldRef)
								{
									return FindStatus.notInCompositeObject;
								}
							}
						}
					}

					// Still no table for this hop, so a new join is requested.
					if (relatedTable == null)
					{
						string tableKey;
						if (startTable.IsSubQueryTable)
						{
							// For the time being, subquery tables are restricted to tables that are not join tables. If we wish to change that
							// to also include join tables, a little more untangling may be required.
							// m_tables is only used for this purpose in object queries that support subqueries.
							// One thing we need to consider is multi instance of the JoinTable in m_tables, like when previously there were two joins in the query
							// of the same table, using 'normal'/unique AddJoin calls
							tableKey = relatedTableMeta.TableName;
						}
						else
						{
							// A null join key yields the table name or the first free "name_N"; an
							// explicit join key throws if it is already in use.
							tableKey = CreateTableKey(relatedFieldRef.JoinKey, relatedTableMeta, requestedJoins);
						}
						// New hops are always left outer joins; the request may add tables and
						// relations to requestedJoins.
						var find = RequestRelatedTableInternal(tableKey, outTable, relatedFieldRef, QueryJoinKind.LeftOuter,
							out relatedTable,
							ref requestedJoins, null);

						// Any other status continues the walk with the table that was returned.
						if (find == FindStatus.noAccess || find == FindStatus.notInCompositeObject)
						{
							return find;
						}
					}
				}

				// Move to the related table and continue with the remainder of the path.
				outTable = relatedTable;
				fieldRef = relatedFieldRef.NextFieldRef;
			}
			// After the last hop, a ':' suffix on the final name may still redirect to a link-data
			// table.
			return ResolveSpecialFieldReference(ref outTable, ref fieldRef, ref requestedJoins);
		}

		private FindStatus ResolveSpecialFieldReference(ref ObjectTable outTable,
			ref string fieldRef,
			ref RequestedJoins requestedJoins)
		{
			// The text after the last ':' names a special field; without a ':' the reference is
			// left unchanged and reported ok.
			int pos = fieldRef.LastIndexOf(':');
			if (pos == -1) return FindStatus.ok;
			string specialName = fieldRef.Substring(pos + 1);

			Func<ObjectTable, IRel2MetaData, string> resolvedFieldRef;
			if (IsLinkDataSpecialField(specialName, out resolvedFieldRef))
			{
				// Everything before the ':' is the rel2 name, e.g. "Approvers:LinkName" gives rel2
				// "Approvers" and special name "LinkName".
				string rel2Name = fieldRef.Substring(0, pos);
				var related = RelatedTableSpecifier.MakeRel2(outTable.Table, rel2Name);
				var rel2 = outTable.Table.Rel2[related.Rel2Name];
				ObjectTable linkDataTable;
				// The link-data table is added or found by the derived class; any status other
				// than ok is passed straight back.
				var find = AddLinkDataTable(null, outTable, rel2Name, out linkDataTable, ref requestedJoins);
				if (find != FindStatus.ok) return find;
				// The resolver chosen by IsLinkDataSpecialField gives the field to use inside the
				// link-data table, and both out values are redirected there.
				string newFieldRef = resolvedFieldRef(linkDataTable, rel2);
				outTable = linkDataTable;
				fieldRef = newFieldRef;
				return FindStatus.ok;
			}
			// A ':' suffix that is not a known special name always throws.
			throw new Exception(S._S("ObjectQuery: unrecognized special field name: {0}", fieldRef));
		}
		private string GetLinkDataIDField(ObjectTable dataTable, IRel2MetaData rel2)
		{
			// The link ID is simply the link-data table's primary key field.
			return dataTable.Table.PrimaryKeyFieldRef;
		}

		private string GetLinkDataNameField(ObjectTable dataTable, IRel2MetaData rel2)
		{
			// The display field is the default; a non-empty down-name field overrides it when the
			// master side is here, and a non-empty up-name field overrides it otherwise.
			string fieldRef = dataTable.Table.DisplayFieldRef;
			if (rel2.MasterHere && !string.IsNullOrEmpty(rel2.LinkTable.LinkDataDownNameField))
				fieldRef = rel2.LinkTable.LinkDataDownNameField;
			if (!rel2.MasterHere && !string.IsNullOrEmpty(rel2.LinkTable.LinkDataUpNameField))
				fieldRef = rel2.LinkTable.LinkDataUpNameField;
			return fieldRef;
		}


		public bool IsLinkDataSpecialField(string f, out Func<ObjectTable, IRel2MetaData, string> a)
		{
			// Only the two exact names "LinkID" and "LinkName" are recognised; any other string
			// returns false with a null resolver.
			if (f == "LinkID"/*F_LinkID*/)
			{
				a = GetLinkDataIDField;
				return true;
			}
			else if (f == "LinkName"/*F_LinkName*/)
			{
				a = GetLinkDataNameField;
				return true;
			}
			else
			{
				a = null;
				return false;
			}
		}

		protected void AddRequestedJoins(RequestedJoins requestedJoins, int iterations = 0, bool applyRowCondition = true, bool interobjectRequest = false)
		{
			// No pending batch means nothing was requested, so there is nothing to commit.
			if (requestedJoins == null) return;

			try
			{

				// A batch whose join conditions reference tables outside their own subtree is
				// re-parented by TryRearrange, which throws when it cannot fix it.
				if (!requestedJoins.CheckWellFormed(FirstTable.TableKey))
				{
					requestedJoins.TryRearrange();
				}

				// Every pending table becomes a committed table; AddTableItem throws if a key is
				// already present.
				foreach (RequestedObjectTable rt in requestedJoins.RequestedTables.Values)
				{
					AddTableItem(rt);
				}

				if (applyRowCondition)
				{
					// Pending relations are attached to their source tables only when row
					// conditions are applied, and each target table then gets its row access
					// condition, outer when it was joined left outer.
					foreach (var requestedRelation in requestedJoins.RequestedRelations)
					{
						// The source table must be committed by now; the dictionary indexer throws
						// otherwise.
						ObjectTable ot = m_tables[requestedRelation.Key];
						ot.Relations.AddRange(requestedRelation.Value);

						foreach (string tableKey in requestedRelation.Value.Select(relItem => relItem.TableKey))
						{
							RequestedObjectTable rt;
							if (requestedJoins.RequestedTables.TryGetValue(tableKey, out rt))
							{
								AddRowAccessWhere(rt, rt.JoinKind == QueryJoinKind.LeftOuter, iterations);

								// A table joined from a data-segregation table during a nested
								// row-access resolution (iterations above zero) is marked as a
								// segregation join table.
								if (ot.IsDataSegregationTable && iterations > 0)
								{
									rt.IsDataSegregationJoinTable = true;
								}
							}
						}
					}
				}

			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Builds the read-access condition for one table and appends it to m_systemWheres.
		/// Converting it to SQL can request further joins, and committing those calls this method
		/// again with the incremented count, which is why recursion is capped.
		/// </summary>
		protected virtual void AddRowAccessWhere(ObjectTable ot, bool useOuterJoin = false, int iterations = 0, bool localValueForRowAccessExpression = true)
		{
			// when row access expressions are dependent on each other, this can be seen as an sort of recursion. 
			// if a recursive chain exceeds a maximum iteration count, then an exception will be thrown, provide context for the problem
			if (++iterations > 10)
			{
				var inTables = string.Join(" and ", Tables.Select(t => t.Table.DesignerName).Distinct().ToArray());
				var errorMessage = new SaaS.Shared.ExceptionMessage
				{
					InternalMessage = string.Format("Maximum iterations reached while trying to resolve a recursive object permission expression with {0}.", inTables),
					LocalizedMessage = S._S("Maximum iterations reached while trying to resolve a recursive object permission expression with {0}.", inTables),
					IsLocalized = true
				};
				throw new DataLayer.Exceptions.ExpressionException(errorMessage);
			}

			System.Linq.Expressions.Expression<Func<Record, bool>> whereEx =
				RowConditionQuery.GetReadAccessWhere(ot, ot.Table, m_session, useOuterJoin, true, localValueForRowAccessExpression);

			// For a super type, each subtype with its own access rule contributes "type selector
			// is not this subtype OR subtype rule", so rows of other subtypes are not filtered by
			// it.
			if (ot.Table.ObjectType == ObjectType.SuperType)
			{
				var subtypeTables = MetadataUtils.FindTableSubtypeInstances(ot.Table.TableRef, m_session);
				var typeSelectorFieldRef = ot.Table.TypeSelectorFieldRef;

				foreach (var tableMeta in subtypeTables)
				{
					var typeExpressionEx = RowConditionQuery.GetReadAccessWhere(ot, tableMeta, m_session, useOuterJoin, false, localValueForRowAccessExpression);
					if (typeExpressionEx != null)
					{
						var subtypeName = tableMeta.SubtypeName;
						//ObjectBuilder choice == null
						Expression<Func<Record, bool>> nullChoiceEx = r =>
							r.of[ot.TableKey, typeSelectorFieldRef] != (DataValue) subtypeName;

						// The combined lambda is built over nullChoiceEx's parameter list.
						typeExpressionEx = Expression.Lambda<Func<Record, bool>>(Expression.OrElse(nullChoiceEx.Body, typeExpressionEx.Body), nullChoiceEx.Parameters);

						// Terms are ANDed in front of what exists so far; with subtypes A and B
						// and a base rule the result is (sel != B || B) && ((sel != A || A) &&
						// base).
						whereEx = whereEx == null
							? typeExpressionEx
							: Expression.Lambda<Func<Record, bool>>(Expression.AndAlso(typeExpressionEx.Body, whereEx.Body), nullChoiceEx.Parameters);
					}
				}
			}

			// No access rule for the table or its subtypes means no where clause and no
			// segregation flag.
			if (whereEx == null)
				return;

			// Marks the table so AddRequestedJoins can flag tables joined from it.
			ot.IsDataSegregationTable = true;
			var whereEx2 = ExpressionConversion.ExpressionToSQLNode(whereEx, new ObjectQueryExpressionConversionContext(Tables));
			// Conversion may request joins; passing iterations on keeps nested row-access
			// resolution counted.
			var whereText = ObjectExpressionToSQLText(whereEx2, true, false, iterations);

			m_systemWheres.Add(whereText);
		}



		/// <summary>
		/// Resolves a path to a field. Returns ok when the field is already part of the query, and
		/// notInResultSet with a fresh ObjectField (Index -1) when it exists in metadata but has
		/// not been added yet. Returns noAccess when the path or the field's view right fails, and
		/// notInCompositeObject from the path walk. Throws when no type in the hierarchy defines
		/// the field.
		/// </summary>
		protected FindStatus FindFieldInternal(ObjectTable startTable, string fieldName,
			out ObjectTable outTable, out ObjectField outField,
			ref RequestedJoins requestedJoins)
		{
			outField = null;
			// Surrounding whitespace is stripped so " Name " and "Name" resolve to the same field.
			fieldName = fieldName.Trim();

			string fieldRef;
			FindStatus status;
			if (startTable.IsSubQueryTable)
			{
				// We are in subquery scope, so we don't add join requests to the object query, so pass an empty requestedJoins.
				RequestedJoins nullRequestedJoins = null;
				// Any join the walk requests lands in this local and is then discarded, so the
				// caller's batch is not touched.
				status = ResolveRelationshipChain(startTable, fieldName, out outTable, out fieldRef, ref nullRequestedJoins);
			}
			else
			{
				status = ResolveRelationshipChain(startTable, fieldName, out outTable, out fieldRef, ref requestedJoins);
			}

			if (status == FindStatus.noAccess || status == FindStatus.notInCompositeObject)
				return status;

			// look for the field in the expected table
			if (outTable.Fields.TryGetValue(fieldRef, out outField))
				return FindStatus.ok;

			ITableMetaData tableMeta;
			// Finds the table in the type hierarchy that actually declares the field, which may be
			// a derived type of outTable.
			if (!outTable.Table.TryFindFieldInTypeHierarchy(fieldRef, m_session, out tableMeta))
			{
				throw new ObjectQueryFieldNotFoundException(S._E("Field '{0}' was not found in business object {1}{2}.", fieldRef, outTable.Table.DesignerName, outTable.Table.IsBaseType() ? " or in any of its derived types" : string.Empty).SetLocalized());
			}
			//Handle the case where the ***starting table*** is a multi-type entity, and we are trying to access a field in a concrete type that the business object is not already joined to.
			//Expenses#Object->ReimbursableExpense#A_ItemsOver100 Expense[Manager]->ReimbursableExpense#A_ItemsOver100
			//If the outTable is resolved as the multi type object, and the concrete type has the field we are searching for, then that field must be added as an outer join on the multitype object primary key.
			if (outTable.Table.ObjectType == ObjectType.CompositeContract && startTable == outTable && outTable.Table.TableRef != tableMeta.TableRef)
			{
				// A field of a concrete type reached directly from a multi-type start table needs
				// its own left outer join, matched on equal primary keys, under a random "jn" +
				// GUID key that cannot collide with an existing key.
				string oldTableKey = outTable.TableKey;
				var oldTablePkField = outTable.Table.PrimaryKeyFieldRef;
				string joinKey = $"jn{Guid.NewGuid().ToString("N")}";
				outTable = AddJoin(joinKey, tableMeta.TableRef, outTable, QueryJoinKind.LeftOuter, r => r.of[oldTableKey, oldTablePkField] == r.of[joinKey, tableMeta.PrimaryKeyFieldRef]);
			}

			// Field metadata comes from the declaring type found above, not from outTable.
			var fd = tableMeta.Fields[fieldRef];

			// View right is checked against the ref of the table the field is read through.
			if (!Authorization.HasFieldRight(m_session, outTable.Table.TableRef, fd.FieldName, SecurityRight.ViewAccess))
			{
				return FindStatus.noAccess;
			}

			outField = new ObjectField { Index = -1, ObjectTable = outTable, Field = fd };

			// Fields backed by a validation list carry its metadata; translation is enabled when
			// the list's stored value field is localizable.
			if (outTable.Table.ValidatedFields.ContainsKey(fd.FieldName))
			{
				var vf = outTable.Table.ValidatedFields[fd.FieldName];
				var vl = vf.ValidatorRef != null ? Meta.Readonly.Get<IValidationListDefinition>(vf.ValidatorRef, m_session) : null;
				if (vl != null)
				{
					var isLocalized = Meta.Readonly.Get<ITableMetaData>(vl.TableRef, m_session).Fields[vl.StoreValue.FieldRef].IsLocalizable;
					outField.EnclosedValidationListTranslation = isLocalized;
					outField.ValidatedFieldMeta = vf;
					outField.ValidationListMeta = vl;
				}
			}

			// The field is known but not yet in the query; callers decide whether to register it.
			return FindStatus.notInResultSet;
		}

		public void InitializeContractLinkFieldCompositeTypeMapping(string tableRef, string recId)
		{
			ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, m_session);
			// Category fields of link fields that target a specific type; with none, no query is
			// run.
			var linkCategoryFields = tableMeta.Fields.Values.Where(f => f.Link?.TargetType == LinkFieldTargetType.specificType).Select(f => f.Link.LinkCategoryFieldRef).ToList();
			if (linkCategoryFields.Count == 0)
				return;

			// A separate query on its own connection reads the record; the connection is disposed
			// when the using block ends.
			using (var conn = new Connection(m_session))
			{
				var localware = new ObjectQuery(m_session, false, PasswordFieldBehavior.UI) {Connection = conn};
				ObjectTable mainTable = localware.AddTable(tableMeta.TableRef);
				localware.AddFields(mainTable.TableKey, linkCategoryFields);
				string fn1 = mainTable.Table.PrimaryKeyFieldRef;
				// Restricts the read to the single record whose primary key equals recId.
				localware.AddWhere(r => r.of[mainTable, fn1] == (DataValue) recId);

				foreach (var row in localware)
				{
					foreach (var linkCategoryField in linkCategoryFields)
					{
						string type = row.of[mainTable, linkCategoryField].FetchString();
						if (!string.IsNullOrEmpty(type))
						{
							// The key is the category field name up to its first '_', e.g.
							// "Owner_Type" with value "X" stores "X" under "Owner".
							string contractAliasName = linkCategoryField.Substring(0, linkCategoryField.IndexOf('_'));
							// Reading the property first guarantees the backing dictionary exists;
							// the first value seen for a key is kept and later ones ignored.
							if (!ContractLinkFieldCompositeTypeDictionary.ContainsKey(contractAliasName))
								_contractLinkFieldCompositeTypeDictionary.Add(contractAliasName, type);
						}
					}
					// Only the first returned row is read.
					break;
				}
			}
		}

		public void InitializeFieldAliases()
		{
			foreach (ObjectTable ot in m_tables.Values)
			{
				ot.InitializeFieldAliases();
			}
		}

		/// <summary>
		/// Also add the "Is Neurons Workflow Executed" field. Else the neuron workflow start filters cannot be evaluated.
		/// </summary>
		/// <param name="ot"></param>
		public void InitializeNeuronWorkflowFields(ObjectTable ot)
		{
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(ot.Table.TableRef, m_session);
			if (!string.IsNullOrEmpty(tableMeta.IsNeuronsWorkflowExecutedFieldRef))
			{
				// Added regardless of whether the flag is otherwise requested, so workflow start
				// filters can be evaluated; AddField throws if the field is not viewable.
				AddField(ot.TableKey, tableMeta.IsNeuronsWorkflowExecutedFieldRef); //Add the script flag anyhow
			}
		}

		public ObjectField GetField(string tableKey, string fieldRef, string otherTableKey)
		{
			// ChooseRecord may rewrite both fieldRef and tableKey using otherTableKey before
			// lookup.
			FieldRefOrigin.ChooseRecord(ref fieldRef, ref tableKey, otherTableKey);
			ObjectTable outTable;
			ObjectField outField;
			RequestedJoins joins = null;
			var table = FindObjectTable(tableKey);
			// Only noAccess is an error here; the field is not registered in its table's fields,
			// but any joins its path needed are committed.
			if (FindStatus.noAccess == FindFieldInternal(table, fieldRef, out outTable, out outField, ref joins))
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to field {0}.{1}.", table.Table.TableRef, fieldRef).SetLocalized());
			AddRequestedJoins(joins, 0, true);
			return outField;
		}

		/// <summary>
		/// Uses the specified table to evaluate a field reference.
		/// </summary>
		/// <param name="table"></param>
		/// <param name="fieldRef"></param>
		/// <param name="otherTable"></param>
		/// <returns></returns>
		protected ObjectField GetFieldInObjectTableInternal(ObjectTable table, string fieldRef, ObjectTable otherTable)
		{
			FieldRefOrigin.ChooseRecord(ref fieldRef, ref table, otherTable);
			ObjectField outField;
			// The query's own field list is checked first, then the table metadata; related paths
			// are not followed and no rights are checked.
			if (!table.Fields.TryGetValue(fieldRef, out outField))
			{
				IFieldMetaData ifd;
				if (!table.Table.Fields.TryGetValue(fieldRef, out ifd))
				{
					throw new ObjectQueryFieldNotFoundException(S._E("Field not found: {0}.{1}.", table.Table.TableRef, DataLayer.Html.HtmlHelper.EncodeHtmlIfAny(fieldRef)).SetLocalized());
				}
				outField = new ObjectField { Field = ifd, ObjectTable = table, Index = -1 };
			}
			return outField;
		}

		/// <summary>
		/// Query the object table map for a field without adding it to the query.
		/// Supports fields in composite contracts, related fields, link data, and rel2 fields.
		/// </summary>
		/// <param name="tableKey">TableKey of the anchoring ObjectTable</param>
		/// <param name="fieldRef">Path to the field, related field, link data field, etc.</param>
		/// <param name="otherTableKey">TableKey references used by Script SDK into ObjectQuery</param>
		/// <returns>The located <see cref="ObjectField"/>, or an exception if the field is not found.</returns>
		public ObjectField FindField(string tableKey, string fieldRef, string otherTableKey = null)
		{
			ObjectTable ot;
			ObjectField ofield;
			ITableMetaData tableMeta;
			RequestedJoins requestedJoins = null;
			FieldRefOrigin.ChooseRecord(ref fieldRef, ref tableKey, otherTableKey);
			ObjectTable m_ot = FindObjectTable(tableKey);
			FindStatus status = FindFieldInternal(m_ot, fieldRef, out ot, out ofield, ref requestedJoins);
			// ok means the field is already in the query, so it is returned as is.
			if (status == FindStatus.ok)
				return ofield;
			// Any pending join means the path leads through a table not yet in the query; since
			// the batch is never committed, the query stays unchanged and the first pending table
			// is named in the error.
			if (requestedJoins != null)
			{
				tableMeta = requestedJoins.RequestedTables.Values.Select(t => t.Table).FirstOrDefault();
				throw new ObjectQueryRelatedFieldException(
					S._E("Field reference '{0}' requires join but the joined table '{1}' has not been added to query.", fieldRef, tableMeta?.DesignerName));
			}

			tableMeta = Meta.Readonly.Get<ITableMetaData>(m_ot.Table.TableRef, m_session);
			// notInResultSet is reported as not found, because this method only returns fields
			// already present; notInCompositeObject falls to the default and returns the null
			// field.
			switch (status)
			{
				case FindStatus.notInResultSet:
					throw new ObjectQueryFieldNotFoundException(S._E("Field not found: {0}.{1}.", tableMeta.DesignerName, fieldRef).SetLocalized());
				case FindStatus.noAccess:
					throw new ObjectQueryAccessDeniedException(S._E("Access denied to field {0}.{1}.", tableMeta.DesignerName, fieldRef).SetLocalized());
				default:
					return ofield;
			}
		}

		public ObjectField AddFieldRank(string tableKey)
		{
			return null;
		}

		public void AddFields(string tableKey, params string[] fieldNames)
		{
			// Forwards to the enumerable overload, which adds each name through AddField.
			AddFields(tableKey, (IEnumerable<string>)fieldNames);
		}

		public void AddFieldsIfViewAccess(string tableKey, params string[] fieldNames)
		{
			// Forwards to the enumerable overload, which skips names the session cannot view.
			AddFieldsIfViewAccess(tableKey, (IEnumerable<string>) fieldNames);
		}

		public void AddFields(string tableKey, IEnumerable<string> fieldNames)
		{
			// Each name goes through AddField, so the first denied field throws and the fields
			// added before it remain.
			foreach (string fn in fieldNames)
			{
				AddField(tableKey, fn, null);
			}
		}

		public void AddFieldsIfViewAccess(string tableKey, IEnumerable<string> fieldNames)
		{
			foreach (string fn in fieldNames)
			{
				// Denied fields are skipped silently; the rest are still added.
				AddFieldIfHasViewAccess(tableKey, fn, null);
			}
		}

		public bool AddLocalizedFields(string tableKey, string tableRef, string fieldName)
		{
			// The field is looked up in the metadata of tableRef, while it is added under
			// tableKey.
			var metaField = TableExtension.FindObjectField(Meta.Readonly.Get<ITableMetaData>(tableRef, m_session), fieldName);
			bool isField = metaField.IsLocalizable;
			// Non-localizable fields are neither added nor recorded, and false is returned.
			if (isField)
			{
				AddField(tableKey, fieldName);
				if (!_localizedFields.ContainsKey(tableKey))
					_localizedFields.Add(tableKey, new HashSet<string>
					{
						fieldName
					});
				else
					_localizedFields[tableKey].Add(fieldName);
			}
			return isField;
		}

		public ObjectField AddField(string tableKey, string fieldName, string otherTableKey = null)
		{
			ObjectField outField;
			RequestedJoins requestedJoins = null;
			// A null requestedJoins starts a fresh batch that the field lookup may fill.
			var status = AddFieldCheckViewAccess(tableKey, fieldName, otherTableKey, out outField, ref requestedJoins);
			// The message names tableKey, or otherTableKey when tableKey is null.
			if (status == FindStatus.noAccess)
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to field {0}.{1}.",tableKey ?? otherTableKey, fieldName).SetLocalized());
			// A field outside the composite object yields null, and the joins gathered for it are
			// dropped.
			if (status == FindStatus.notInCompositeObject)
				return null;
			// Commits the joins the path needed, applying row access conditions to them.
			AddRequestedJoins(requestedJoins, 0, true);
			return outField;
		}

		/// <summary>
		/// Adds a field if the user has view access rights to the object/field; no exception is thrown.
		/// </summary>
		/// <param name="tableKey"></param>
		/// <param name="fieldName"></param>
		/// <param name="otherTableKey"></param>
		/// <returns>Returns the object field if the field was added, otherwise null.</returns>
		public ObjectField AddFieldIfHasViewAccess(string tableKey, string fieldName, string otherTableKey = null, bool applyRowConditions = true)
		{
			ObjectField outField;
			RequestedJoins requestedJoins = null;
			// Denied access returns null and drops pending joins; notInCompositeObject still
			// commits the batch and returns the null field.
			if (FindStatus.noAccess == AddFieldCheckViewAccess(tableKey, fieldName, otherTableKey, out outField, ref requestedJoins))
				return null;
			// Row conditions for the new joins are applied only when applyRowConditions is true.
			AddRequestedJoins(requestedJoins, 0, applyRowConditions);
			return outField;
		}

		public void AddSubQueryTableFromField(string tableKey, string fieldName)
		{
			RequestedJoins requestedJoins = null;
			ObjectTable table = FindObjectTable(tableKey, requestedJoins);
			ObjectTable outTable;
			ObjectField outField;
			// The resolution status is ignored; only the tables requested along the path matter
			// here.
			FindFieldInternal(table, fieldName, out outTable, out outField, ref requestedJoins);

			if (requestedJoins == null) return;

			// Requested tables go into the subquery set instead of the main map; keys already
			// present there are skipped.
			foreach (RequestedObjectTable rt in requestedJoins.RequestedTables.Values)
			{
				AddSubQueryTableItem(rt);
			}
		}

		protected FindStatus AddFieldCheckViewAccess(string tableKeyOrRef, string fieldRef, string otherTableKey, out ObjectField outField, ref RequestedJoins requestedJoins)
		{
			outField = null;
			// ChooseRecord may rewrite the key and field reference; a null key afterwards reports
			// ok with a null field.
			FieldRefOrigin.ChooseRecord(ref fieldRef, ref tableKeyOrRef, otherTableKey);
			if (tableKeyOrRef == null)
				return FindStatus.ok;

			ObjectTable table;
			// On an empty map a table ref adds that table as the first table, with its row access
			// check.
			if (m_tables.Count == 0 && tableKeyOrRef.IndexOf('#') != -1)
			{
				if (FindStatus.noAccess == AddTableCheckViewAccess(tableKeyOrRef, out table))
					return FindStatus.noAccess;
			}
			else
			{
				if (tableKeyOrRef.IndexOf('#') != -1)
				{
					// A table ref must exist in metadata; the instance used is the one keyed by
					// the plain table name, i.e. the first, unnumbered instance.
					ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableKeyOrRef, m_session);
					if (tableMeta == null)
					{
						throw new ObjectQueryTableNotFoundException(S._E("Table not found: {0}.", DataLayer.Html.HtmlHelper.EncodeHtmlIfAny(tableKeyOrRef)).SetLocalized());
					}

					table = FindObjectTable(tableMeta, requestedJoins);
				}
				else
					table = FindObjectTable(tableKeyOrRef, requestedJoins);
			}

			ObjectTable outTable;
			var findStatus = FindFieldInternal(table, fieldRef, out outTable, out outField, ref requestedJoins);
			// Known fields are registered in their table's field dictionary under the field name,
			// replacing an earlier entry with that name.
			if (findStatus == FindStatus.ok || findStatus == FindStatus.notInResultSet)
			{
				outTable.Fields[outField.Field.FieldName] = outField;

				//If the field is a link field, then verify that the user has access to the link field ID to as well.
				if (outField.Field.Link != null)
				{
					ObjectField of;
					// The link ID field is added the same way for link fields; its status is not
					// checked, so a denied ID does not stop the outer field.
					AddFieldCheckViewAccess(outTable.TableKey, outField.Field.Link.LinkIdFieldRef, otherTableKey, out of,
						ref requestedJoins);
				}
				else if (outField.Field.DataType == MetaDataDefinition.DBDataType.Currency)
				{
					// Currency fields get their companion fields through CurrencyController.
					CurrencyController.EnsureCurrencyFields(this, outField);
				}
			}
			return findStatus;
		}

		/// <summary>
		/// Include the specified related table in the ObjectQuery.
		/// The table must have a relationship to another previously added table, which may optionally be named with tableKey.
		/// </summary>
		/// <param name="tableKey">Name for this instance of the related table. May be null for first instance.</param>
		/// <param name="tableRef">TableRef of the related table instance.</param>
		/// <param name="parentTable">previously added table that has a relationship to tableRef. May be null.</param>
		/// <param name="relationshipTag">Names the relationship to use from the parentTable if more than one exist with the same parameters. Blank if none.</param>
		/// <param name="joinKind">Specifies the kind of join that will result : LeftOuter, etc.</param>
		/// <returns>The ObjectQuery ObjectTable that was added.</returns>
		public ObjectTable AddRelatedTable(string tableKey, string tableRef, ObjectTable parentTable, string relationshipTag, QueryJoinKind joinKind, IExpressionMetaData additionalJoinCondition = null)
		{
			RequestedJoins requestedJoins = null;
			// A null relationship tag is treated as an empty tag.
			RelatedTableSpecifier related = RelatedTableSpecifier.CreateRelatedTableSpecifier(tableRef, relationshipTag ?? string.Empty);
			// The extra join condition is handed to the derived class along with the request.
			var t = RequestRelatedTable(tableKey, parentTable, related, joinKind, ref requestedJoins, additionalJoinCondition);
			// Table and any joins it needed are committed together, with row access conditions.
			AddRequestedJoins(requestedJoins, 0, true);
			return t;
		}

		/// <summary>
		/// Include the specified related table in the ObjectQuery.
		/// The table must have a relationship to another previously added table, which may optionally be named with tableKey.
		/// This version takes a condition that is applied as a where condition with respect to the table.
		/// That means when using with a left outer join, only the left table will be filtered, right table records may exist without matches. Same goes for right outer joins. For inner joins, the filter will be shared between the tables.
		/// </summary>
		/// <param name="tableKey">Name for this instance of the related table. May be null for first instance.</param>
		/// <param name="tableRef">TableRef of the related table instance.</param>
		/// <param name="parentTable">previously added table that has a relationship to tableRef. May be null.</param>
		/// <param name="relationshipTag">Names the relationship to use from the parentTable if more than one exist with the same parameters. Blank if none.</param>
		/// <param name="joinKind">Specifies the kind of join that will result : LeftOuter, etc.</param>
		/// <returns>The ObjectQuery ObjectTable that was added.</returns>
		public ObjectTable AddRelatedTableWithCondition(string tableKey, 
			string tableRef, 
			ObjectTable parentTable, 
			string relationshipTag, 
			QueryJoinKind joinKind, 
			Expression<Func<Record, bool>> joinCondition)
		{
			RequestedJoins requestedJoins = null;
			RelatedTableSpecifier related = RelatedTableSpecifier.CreateRelatedTableSpecifier(tableRef, relationshipTag);
			var t = RequestRelatedTable(tableKey, parentTable, related, joinKind, ref requestedJoins);


			// The caller's condition is converted without a resolution context; its fields are
			// bound in AddRelatedTableCondition.
			SQLExpression sqlCondition = ExpressionConversion.ExpressionToSQLNode(joinCondition, null);
			// Resolving the condition may request further joins into the same batch, so they are
			// committed together with the new table.
			AddRelatedTableCondition(t, sqlCondition, ref requestedJoins);
			AddRequestedJoins(requestedJoins, 0, true);
			return t;
		}

		public ObjectTable AddRel2Table(string tableKey, string rel2Name, ObjectTable parentTable, QueryJoinKind joinKind)
		{
			RequestedJoins requestedJoins = null;
			// The rel2 name is resolved against the parent's metadata, so parentTable must not be
			// null here.
			RelatedTableSpecifier related = RelatedTableSpecifier.MakeRel2(parentTable.Table, rel2Name);
			var t = RequestRelatedTable(tableKey, parentTable, related, joinKind, ref requestedJoins);
			AddRequestedJoins(requestedJoins, 0, true);
			return t;
		}

		/// <summary>
		/// Join with an equality test between the parent table recid and the join table recid.
		/// This is also accomplished using navigational relationships, but there are cross-site situations 
		/// where the table being joined does exist on the same site as the parent table - use cross-join in these circumstances if
		/// the desired join is on the record identifier. In all other situations use a navigational relationship - it's cleaner and
		/// requires much lower maintenance if the system's model is changed.
		/// </summary>
		/// <param name="joinKey">join key name to allow for multiple joins of the same type (alias)</param>
		/// <param name="tableRef">TableRef of the related table instance.</param>
		/// <param name="parentTable">previously added table that we are joining from. May be null.</param>
		/// <returns>The ObjectQuery ObjectTable that was added.</returns>
		public ObjectTable AddCrossJoin(string joinKey, string tableRef, ObjectTable parentTable)
		{
			// The join key is required because it serves as both the specifier's join name and the
			// new table's key.
			if (joinKey == null)
				throw new Exception(S._S("ObjectQuery.AddCrossJoin: joinKey must be specified"));
			RelatedTableSpecifier related = RelatedTableSpecifier.MakeJoin(tableRef, joinKey);
			RequestedJoins requestedJoins = null;
			// A cross join has no condition; tables are matched through separate where clauses.
			var t = RequestRelatedTable(joinKey, parentTable, related, QueryJoinKind.Cross, ref requestedJoins);
			AddRequestedJoins(requestedJoins, 0, true);
			return t;
		}

		public ObjectTable AddJoin(string joinKey,
			string tableRef,
			ObjectTable parentTable,
			QueryJoinKind joinKind,
			Expression<Func<Record, bool>> joinCondition)
		{
			// The join key becomes the new table's key, so the condition can refer to the joined
			// table by it.
			if (joinKey == null)
				throw new Exception(S._S("ObjectQuery.AddJoin: joinKey must be specified"));
			RelatedTableSpecifier related = RelatedTableSpecifier.MakeJoin(tableRef, joinKey);
			RequestedJoins requestedJoins = null;
			var t = RequestRelatedTable(joinKey, parentTable, related, joinKind, ref requestedJoins);

			// Converted without context; fields in it are bound, and may request joins, when it is
			// added as the join condition.
			SQLExpression sqlCondition = ExpressionConversion.ExpressionToSQLNode(joinCondition, null);
			AddRelatedTableCondition(t, sqlCondition, ref requestedJoins);
			AddRequestedJoins(requestedJoins, 0, true);
			return t;
		}

		public ObjectTable AddJoin(string joinKey,
			string tableRef,
			ObjectTable parentTable,
			QueryJoinKind joinKind,
			IExpressionMetaData joinCondition)
		{
			if (joinKey == null)
				throw new Exception(S._S("ObjectQuery.AddJoin: joinKey must be specified"));
			RelatedTableSpecifier related = RelatedTableSpecifier.MakeJoin(tableRef, joinKey);
			RequestedJoins requestedJoins = null;
			var t = RequestRelatedTable(joinKey, parentTable, related, joinKind, ref requestedJoins);

			// Unqualified names in the metadata expression bind to the parent table on one side
			// and to the new table on the other.
			SQLExpression sqlCondition = ExpressionConversion.ExpressionToSQLNode(ExpressionToSQL.GetSQLExpression<bool>(joinCondition, new QueryFieldResolver(parentTable.TableKey), new QueryFieldResolver(t.TableKey), m_session), null);
			AddRelatedTableCondition(t, sqlCondition, ref requestedJoins);
			AddRequestedJoins(requestedJoins, 0, true);
			return t;
		}

		private void AddRelatedTableCondition(ObjectTable ot, SQLExpression condition, ref RequestedJoins requestedJoins)
		{
			SQLText text;
			List<string> inaccessibleFields = null;
			// Fields in the condition are resolved and access-checked; denied fields are listed in
			// the exception.
			if (FindStatus.noAccess == ObjectExpressionToSQLTextInternal(condition, true, out text, ref requestedJoins, ref inaccessibleFields))
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to related table fields: {0}.", string.Join(",", inaccessibleFields)).SetLocalized());
			// The resolved text is appended, so several conditions on one join accumulate.
			ot.JoinCondition.Add(text);
		}

		private ObjectTable RequestRelatedTable(string tableKey, ObjectTable parentTable, RelatedTableSpecifier rt, QueryJoinKind joinKind, ref RequestedJoins requestedJoins, IExpressionMetaData additionalJoinCondition = null)
		{
			ObjectTable ot;
			var status = RequestRelatedTableInternal(tableKey, parentTable, rt, joinKind, out ot, ref requestedJoins, additionalJoinCondition);
			// Turns the two failure statuses into exceptions; any other status returns the table.
			if (status == FindStatus.noAccess)
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to table {0}.",rt.TableRef).SetLocalized());
			if (status == FindStatus.notInCompositeObject)
				throw new ObjectQueryRelatedFieldException(S._E("Unable to resolve relationship from {0} to {1} via reference name '{2}'.", parentTable.Table.TableRef, rt.TableRef, rt.RelationshipTag).SetLocalized());
			return ot;
		}

		protected FindStatus AddTableCheckViewAccess(string tableRef, out ObjectTable ot, bool localValueForRowAccessExpression = true)
		{
			ot = null;
			// Unknown table refs throw; missing object view right returns noAccess with ot null
			// and nothing added.
			ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, m_session);
			if (tableMeta == null)
			{
				throw new ObjectQueryTableNotFoundException(S._E("Table not found: {0}.", tableRef).SetLocalized());
			}
			if (!Authorization.HasObjectRight(m_session, tableRef, SecurityRight.ViewAccess))
			{
				return FindStatus.noAccess;
			}

			// Key is the table name, or "name_N" when taken.
			string tableKey = CreateTableKey(null, tableMeta, null);
			// Field names within a table are matched case-insensitively.
			ot = new ObjectTable { TableKey = tableKey, Table = tableMeta, Fields = new SaaS.Shared.SaasDictionary<string, ObjectField>(StringComparer.OrdinalIgnoreCase) { DictionaryName = "Fields", KeyNotFoundExceptionMessage = "Requested field was not present in dictionary." }, Relations = new List<ObjectTable.RelationItem>() };
			// The first table added to an empty map becomes the first table.
			AddTableItem(ot);
			// Sub-type tables share storage with their base, so a type selector filter restricts
			// rows to this subtype.
			if (tableMeta.ObjectType == ObjectType.TypeRef)
			{
				AddTypeSelectorSQLText(ot, tableMeta);
			}

			// The unchecked query variant skips row access conditions entirely.
			if (!(this is RowConditionQuery.UncheckedObjectQuery))
			{
				AddRowAccessWhere(ot, false, 0, localValueForRowAccessExpression);
			}

			return FindStatus.ok;
		}

		protected virtual void AddTypeSelectorSQLText(ObjectTable ot, ITableMetaData tableDef)
		{
			// A sub-type table without a type selector field cannot be filtered and throws.
			if (tableDef.TypeSelectorFieldRef == null)
				throw new Exception(S._S("ObjectQuery: field from sub-type added, but table does not have type selector field. object: {0}", tableDef.TableRef));

			SQLText s = new SQLText();
			string fieldQueryName = GetFieldInObjectTableInternal(ot, tableDef.TypeSelectorFieldRef, null).GetQueryName();
			s.AddText(fieldQueryName + " = ");
			s.AddParameter(tableDef.SubtypeName);
			m_systemWheres.Add(s);
		}

		public ObjectTable AddTable(string tableRef)
		{
			ObjectTable outTable;
			// Same as AddTableWithoutLocalValueRowAccessExpression except that the row access
			// expression uses local values.
			if (FindStatus.noAccess == AddTableCheckViewAccess(tableRef, out outTable))
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to table {0}.", tableRef).SetLocalized());

			return outTable;
		}

		public ObjectTable AddTableWithoutLocalValueRowAccessExpression(string tableRef)
		{
			ObjectTable outTable;
			// Passes false so the row access expression is built without local values.
			if (FindStatus.noAccess == AddTableCheckViewAccess(tableRef, out outTable, false))
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to table {0}.", tableRef).SetLocalized());

			return outTable;
		}

		public void ReplaceGroupTable(ITableMetaData newTableMeta)
		{
			// Every committed table whose ref equals the group base ref of the new metadata is
			// replaced.
			var groupRef = newTableMeta.GroupBaseTableRef();
			foreach (var pair in m_tables.Where(t => t.Value.Table.TableRef == groupRef).ToList())
			{
				// The key is generated while the old table is still present, so a name clash gives
				// the new table a "_N" suffix.
				string tableKey = CreateTableKey(null, newTableMeta, null);
				// The replacement starts with no fields and no relations; anything registered on
				// the old table is not carried over.
				ObjectTable ot = new ObjectTable
				{
					TableKey = tableKey,
					Table = newTableMeta,
					Fields = new SaaS.Shared.SaasDictionary<string, ObjectField>(StringComparer.OrdinalIgnoreCase) { DictionaryName = "Fields", KeyNotFoundExceptionMessage = "Requested field was not present in dictionary." },
					Relations = new List<ObjectTable.RelationItem>()
				};

				m_tables.Remove(pair.Key);
				m_tables.Add(tableKey, ot);

				// Keeps FirstTable pointing at the replacement when the first table was a group
				// table.
				if (m_firstTable.Table.TableRef == groupRef)
				{
					m_firstTable = ot;
				}
			}
		}

		protected string CreateTableKey(string tableKey, ITableMetaData tableDef, RequestedJoins requestedJoins)
		{
			// A null key means "generate": the table name is tried first, then name plus
			// "_subtype" for TypeRef tables plus "_N" from 1 upward until free in committed and
			// pending tables; e.g. "Asset" taken gives "Asset_1".
			if (tableKey == null)
			{
				tableKey = tableDef.TableName;
				string typeSelValue = tableDef.ObjectType == ObjectType.TypeRef ? "_" + tableDef.SubtypeName : string.Empty;

				int count = 0;
				while (m_tables.ContainsKey(tableKey) || (requestedJoins != null && requestedJoins.RequestedTables.ContainsKey(tableKey)))
				{
					tableKey = tableDef.TableName + typeSelValue + "_" + (++count);
				}
			}
			else
			{
				// An explicit key must be unused in both committed and pending tables, otherwise
				// it throws instead of renaming.
				if (m_tables.ContainsKey(tableKey) || (requestedJoins != null && requestedJoins.RequestedTables.ContainsKey(tableKey)))
					throw new Exception(S._S("ObjectTableMap.CreateTableKey: tableKey is already present in the map: {0}", tableKey));
			}

			return tableKey;
		}

		protected void AddTableItem(ObjectTable ot)
		{
			// Whichever table is added to an empty map becomes the first table.
			if (m_tables.Count == 0)
			{
				m_firstTable = ot;
			}
			// Dictionary.Add throws on a duplicate key, so callers must generate unique keys
			// first.
			m_tables.Add(ot.TableKey, ot);
		}

		protected void AddSubQueryTableItem(ObjectTable ot)
		{
			// Created on first use; stays null while no subquery table exists.
			if (m_subQueryTables == null)
			{
				m_subQueryTables = new Dictionary<string, ObjectTable>();
			}

			// A key already present is ignored, and only a newly inserted table is flagged as a
			// subquery table.
			if (!m_subQueryTables.ContainsKey(ot.TableKey))
			{
				ot.IsSubQueryTable = true;
				m_subQueryTables.Add(ot.TableKey, ot);
			}
		}


		protected SQLText ObjectExpressionToSQLText(SQLExpression e, bool requireBoolean = false, bool localizeFieldNames = false, int iterations = 0, bool calculatedFieldsAllowed = true)
		{
			RequestedJoins requestedJoins = null;
			List<string> inaccessibleFields = null;
			SQLText outText;
			// Denied fields throw, naming each one as "TableRef.FieldName".
			if (FindStatus.noAccess == ObjectExpressionToSQLTextInternal(e, requireBoolean, out outText, ref requestedJoins, ref inaccessibleFields, null, localizeFieldNames, calculatedFieldsAllowed))
				throw new ObjectQueryAccessDeniedException(S._E("Access denied to expression fields: {0}.", string.Join(",", inaccessibleFields)).SetLocalized());

			// Committing the joins may add row access conditions, which recurse through
			// AddRowAccessWhere with this iteration count.
			AddRequestedJoins(requestedJoins, iterations, true);

			return outText;
		}

		protected FindStatus ObjectExpressionToSQLTextInternal(SQLExpression e, bool requireBoolean, out SQLText outText,
			ref RequestedJoins requestedJoins, ref List<string> inaccessibleFields, RequestedObjectTable conditionForJoin = null, bool localizeFieldNames = false, bool calculatedFieldsAllowed = true)
		{
			bool containsCalculatedField = false;
			// Resolution rewrites the tree in place, so it must run before ToSQLText renders it.
			var res = ResolveObjectExpression(e.Tree, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, null, 0, calculatedFieldsAllowed);
			outText = e.ToSQLText(requireBoolean);
			// The first text element is flagged when any calculated field was expanded into the
			// expression.
			outText.First().IsCalculatedFieldExpression = containsCalculatedField;
			return res;
		}


		/// <summary>
		/// Depth-first walk that binds every field node with a table key: its name becomes the
		/// query column name and its table key is cleared, or a calculated expression is attached
		/// in its place. Joins requested along the way go into requestedJoins, and denied fields
		/// are collected in inaccessibleFields. Composite nodes stop visiting children at the first
		/// noAccess. visitedCalculationRules stops a calculated field from being expanded again
		/// inside its own expansion chain.
		/// </summary>
		private FindStatus ResolveObjectExpression(SQLExpression.SQLNode node,
			ref RequestedJoins requestedJoins,
			ref List<string> inaccessibleFields,
			RequestedObjectTable conditionForJoin,
			bool localizeFieldNames,
			ref bool containsCalculatedField,
			HashSet<string> visitedCalculationRules,
			int callDepth,
			bool calculatedFieldsAllowed
			)
		{
			// Increments the depth for this call; children receive the incremented value.
			if ((callDepth = ++callDepth) > MaximumCallDepth)
			{
				throw ExpressionUtility.CreateDepthExceededException();
			}

			FindStatus findStatus = FindStatus.ok;
			switch (node.Kind)
			{
				case SQLExpression.NodeKind.Literal:
					{
						var literal = ((SQLExpression.LiteralSQLNode)node);

						// Session-dependent literals are evaluated now with the current session,
						// and the delegate is replaced by its value; other literal types are left
						// alone.
						if (literal.Value != null)
						{
							var type = literal.Value.GetType();
							//We must invoke the Func if it refers to ISessionContext, since we are dealing with type-safe objects.
							if (type == typeof(Func<ISessionContext, bool>))
							{
								literal.Value = ((Func<ISessionContext, bool>)literal.Value).Invoke(m_session);
							}
							else if (type == typeof(Func<ISessionContext, string>))
							{
								literal.Value = ((Func<ISessionContext, string>)literal.Value).Invoke(m_session);
							}
							else if (type == typeof(Func<ISessionContext,int>))
							{
								literal.Value = ((Func<ISessionContext, int>)literal.Value).Invoke(m_session);
							}
							else if (type == typeof(Func<ISessionContext, double>))
							{
								literal.Value = ((Func<ISessionContext, double>)literal.Value).Invoke(m_session);
							}
							else if (type == typeof(Func<ISessionContext, DateTime>))
							{
								literal.Value = ((Func<ISessionContext, DateTime>)literal.Value).Invoke(m_session);
							}
							else if (type == typeof(Func<ISessionContext, Currency>))
                            {
								literal.Value = ((Func<ISessionContext, Currency>)literal.Value).Invoke(m_session);
							}
							else if (type == typeof(Func<ISessionContext, object>))
							{
								literal.Value = ((Func<ISessionContext, object>)literal.Value).Invoke(m_session);
							}
						}

						break;
					}
				case SQLExpression.NodeKind.Array:
					{
						var arr = (SQLExpression.ArraySQLNode)node;
						foreach (SQLExpression.SQLNode n in arr.Elements)
						{
							var status = ResolveObjectExpression(n, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
							// Stops at the first denied element; later elements stay unresolved.
							if (status == FindStatus.noAccess)
								return status;
						}
						break;
					}
				case SQLExpression.NodeKind.Field:
					{
						var fieldNode = (SQLExpression.FieldSQLNode)node;
						// Nodes without a table key were already bound or are plain names, so they
						// are not resolved again.
						if (fieldNode.TableKey != null)
						{
							ObjectTable outTable;
							ObjectField outField;

							var table = FindObjectTable(fieldNode.TableKey, requestedJoins);
							findStatus = FindFieldInternal(table, fieldNode.FieldName, out outTable, out outField, ref requestedJoins);

							// Denied fields are recorded as "StartTableRef.FieldPath", using the
							// table the path started from.
							if (findStatus == FindStatus.noAccess)
							{
								(inaccessibleFields ?? (inaccessibleFields = new List<string>())).Add(table.Table.TableRef + "." + fieldNode.FieldName);
							}
							else
							{
								if (findStatus == FindStatus.notInCompositeObject)
								{
									// A path that leaves the composite object is an error inside
									// expressions rather than a soft status.
									throw new ObjectQueryFieldNotFoundException(S._E("Field '{0}' was not found in business object {1}.",
										fieldNode.FieldName, table.Table.DesignerName).SetLocalized());
								}
								else
								{
									IFieldCalculateRule vf;
									// A missing rule leaves vf null.
									outField.ObjectTable.Table.CalculatedRules.TryGetValue(outField.Field.FieldName, out vf);

									//Determine execution time until further - either if row is on rule, or always on execution
									bool usesCalculatedField = calculatedFieldsAllowed && vf != null && (vf.Calculated == CalculatedType.ComputedValue || vf.RecalculateOnLoad);
									// Calculated use needs the caller's permission and either a
									// computed-value rule or recalculation on load; a stored field
									// without it binds to its column.
									if (outField.Field.Stored && !usesCalculatedField)
									{
										fieldNode.FieldName = GetFieldName(outField, localizeFieldNames);
									}
									else
									{
										// Fallback runs when a calculated field was already
										// visited in this chain, or there is no rule, or the rule
										// has no expression: stored fields use their column, link
										// fields their link ID field, anything else becomes a NULL
										// literal.
										if (usesCalculatedField && (visitedCalculationRules != null && visitedCalculationRules.Contains(outField.GetQueryName())) || vf == null || vf.CalculatedExpression == null)
										{
											if (outField.Field.Stored)
											{
												fieldNode.FieldName = GetFieldName(outField, localizeFieldNames);
											}
											else if (outField.Field.Link != null)
											{
												string linkIdFLName = outField.Field.Link.LinkIdFieldRef;
												if (outField.ObjectTable.Table.Fields.ContainsKey(linkIdFLName))
												{
													// The link ID field is qualified with the table key
													// when this table defines it.
													linkIdFLName = outField.ObjectTable.TableKey + "." + linkIdFLName;
												}
												fieldNode.FieldName = linkIdFLName;
											}
											else
											{
												fieldNode.CalculatedField = new SQLExpression {Tree = new SQLExpression.LiteralSQLNode(null)};
											}
										}
										else
										{
											//We just adjust manually instead of passing in resolver to method
											var tableKeyOfExpression = outField.ObjectTable.TableKey;
											//j.func(Record) => func(Record), because we know that calculated expressions are an unbound lambda. 'this' is not a valid term in a SQL expression.
											var tempVisitCR = visitedCalculationRules ?? new HashSet<string>();
											// When a set was passed in, this adds to that same
											// set, so sibling nodes visited later also see this
											// field as visited.
											tempVisitCR.Add(outField.GetQueryName());
											containsCalculatedField = true;

											var currentFieldQueryResolver = new QueryFieldResolver(tableKeyOfExpression);
											// The rule expression is bound to the field's own
											// table key, so unqualified names in it refer to that
											// table.
											var sqlExpression = ExpressionToSQL.GetSQLExpression<object>(vf.CalculatedExpression, currentFieldQueryResolver, null, m_session);
											fieldNode.CalculatedField = ExpressionConversion.ExpressionToSQLNode(sqlExpression, null);

											// The expansion is resolved like any other subtree and
											// its status replaces the field's status.
											findStatus = ResolveObjectExpression(fieldNode.CalculatedField.Tree, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, tempVisitCR, callDepth, calculatedFieldsAllowed);
										}
									}

									// Stored fields used in a join condition are recorded on that
									// pending join for CheckWellFormed.
									if(conditionForJoin != null && outField.Field.Stored)
										conditionForJoin.AddTableReferencedInCondition(outField.ObjectTable.TableKey);

									// Clearing the key marks the node as bound, so later passes
									// skip it.
									fieldNode.TableKey = null;
								}
							}
						}
						break;
					}
				case SQLExpression.NodeKind.Unary:
					{
						var un = (SQLExpression.UnarySQLNode)node;
						findStatus = ResolveObjectExpression(un.Arg, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						break;
					}
				case SQLExpression.NodeKind.Binary:
					{
						SQLExpression.BinarySQLNode bin = (SQLExpression.BinarySQLNode)node;
						findStatus = ResolveObjectExpression(bin.Left, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						// The right side is only resolved when the left side was not denied.
						if (FindStatus.noAccess != findStatus) findStatus = ResolveObjectExpression(bin.Right, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						break;
					}
				case SQLExpression.NodeKind.In:
					{
						// Only the tested argument is resolved; the list values are not, and a
						// node of this kind that is not an InSQLNode is skipped.
						var i = node as SQLExpression.InSQLNode;
						if (i != null)
						{
							findStatus = ResolveObjectExpression(i.Arg, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						}
						break;
					}
				case SQLExpression.NodeKind.Between:
					{
						var btw = (SQLExpression.BetweenSQLNode)node;
						findStatus = ResolveObjectExpression(btw.Argument, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						if (FindStatus.noAccess != findStatus)
						{
							findStatus = ResolveObjectExpression(btw.Start, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
							if (FindStatus.noAccess != findStatus) findStatus = ResolveObjectExpression(btw.End, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						}
						break;
					}
				case SQLExpression.NodeKind.Count:
					{
						var c = (SQLExpression.CountSQLNode)node;
						if (c.Arg != null)
						{
							findStatus = ResolveObjectExpression(c.Arg, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						}
						// Any count makes the query grouped.
						m_hasGroupBy = true;
						break;
					}
				case SQLExpression.NodeKind.Condition:
					{
						var cond = (SQLExpression.ConditionSQLNode)node;
						findStatus = ResolveObjectExpression(cond.Condition, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						if (FindStatus.noAccess != findStatus)
						{
							findStatus = ResolveObjectExpression(cond.IfTrue, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
							if (FindStatus.noAccess != findStatus) findStatus = ResolveObjectExpression(cond.IfFalse, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, visitedCalculationRules, callDepth, calculatedFieldsAllowed);
						}
						break;
					}
				case SQLExpression.NodeKind.Function:
					{
						var f = (SQLExpression.FunctionSQLNode)node;
						// One group function anywhere is enough to mark the query grouped.
						m_hasGroupBy |= f.Function.IsGroupFunction;
						foreach (SQLExpression.SQLNode n in f.Arguments)
						{
							var tempVisitCR = visitedCalculationRules;
							// Field arguments of group functions, and of functions that forbid
							// calculated fields, are resolved and checked directly, then marked
							// visited so the recursive pass binds them to their stored column or
							// link ID rather than expanding their calculation.
							if ((f.Function.IsGroupFunction && n.Kind == SQLExpression.NodeKind.Field)
								//If a function must not resolve calculated fields, then we must check access for the fields, and not return the function processed in query, that would circumvent restrictions made to fields in expression.
								|| (f.Function.NoCalculatedFields && n.Kind == SQLExpression.NodeKind.Field))
							{
								var field = n as SQLExpression.FieldSQLNode;
								ObjectTable outTable;
								ObjectField outField;
								var nTableKey = field.TableKey;
								var nFieldName = field.FieldName;
								// An unbound name of the form "key.field" is split at the first
								// '.', e.g. "Asset.Status" gives key "Asset" and field "Status".
								if (nTableKey == null && !string.IsNullOrEmpty(field.FieldName))
								{
									var fieldSp = field.FieldName.IndexOf('.');
									if (fieldSp >= 0)
									{
										nTableKey = field.FieldName.Substring(0, fieldSp);
										nFieldName = field.FieldName.Substring(fieldSp + 1);
									}
								}
								var table = FindObjectTable(nTableKey, requestedJoins);
								findStatus = FindFieldInternal(table, nFieldName, out outTable, out outField, ref requestedJoins);
								if (FindStatus.noAccess == findStatus)
								{
									(inaccessibleFields ?? (inaccessibleFields = new List<string>())).Add(table.Table.TableRef + "." + nFieldName);
									// Leaves the argument loop with noAccess; remaining arguments
									// stay unresolved.
									break;
								}
								tempVisitCR = visitedCalculationRules ?? new HashSet<string>();
								tempVisitCR.Add(outField.GetQueryName());
							}
							// Each argument uses either the shared set or the one extended above.
							findStatus = ResolveObjectExpression(n, ref requestedJoins, ref inaccessibleFields, conditionForJoin, localizeFieldNames, ref containsCalculatedField, tempVisitCR, callDepth, calculatedFieldsAllowed);
							if (FindStatus.noAccess == findStatus)
								break;
						}
						break;
					}
				default:
					// Any node kind not listed above always throws.
					throw new Exception(S._S("SQLNode: unknown kind: {0}", node));
			}
			return findStatus;
		}

        public string GetFieldName(ObjectField of, bool localizeFieldNames)
        {
            string fieldQueryName = of.GetQueryName();
			// The per-language column is used only when localization is requested, the field is
			// localizable and the current language pack differs from the session's native
			// language.
			if (localizeFieldNames && of.Field.IsLocalizable && m_session.NativeLanguageId() != LanguagePack)
			{
				return GetLocalizedFieldNameByFieldAndCulture(fieldQueryName, LanguagePack);
			}
			return fieldQueryName;
		}

		public static string GetLocalizedFieldNameByFieldAndCulture(string fieldQueryName, string culture)
        {
			// Hyphens become underscores, e.g. ("Title", "fr-CA") gives "Title_fr_CA".
			return $"{fieldQueryName}_{culture.Replace('-', '_')}";
		}

		/// <summary>
		/// Current language pack from the session.
		/// </summary>
		protected string LanguagePack {
			get {
				// An explicitly set pack wins; otherwise the session's pack is read on every
				// access without being cached.
				if (string.IsNullOrEmpty(languagePack))
				{
					if (m_session == null)
					{
						// Without a session there is no fallback language, so this throws.
						throw new InvalidOperationException("Session is not initialized.");
					}
					return m_session.LanguagePack();
				}
				return languagePack;
			}
			set { languagePack = value; }
		}

        public abstract void SetValue(string fieldName, object value, string culture = null, bool ignorePasswords = false);
		public abstract void Execute();

		/// <summary>
		/// A join requested during resolution but not yet committed; isLeaf and isWellFormed are
		/// scratch flags written by CheckWellFormed and read by TryRearrange.
		/// </summary>
		protected class RequestedObjectTable : ObjectTable
		{
			internal List<string> TableKeysReferencedInCondition;
			internal bool isLeaf;
			internal bool isWellFormed;
			internal void AddTableReferencedInCondition(string tableKey)
			{
				// A condition that refers to the table itself adds nothing; other keys are
				// appended, duplicates included.
				if (tableKey == TableKey) return;
				if (TableKeysReferencedInCondition == null)
				{
					TableKeysReferencedInCondition = new List<string>();
				}
				TableKeysReferencedInCondition.Add(tableKey);
			}
		}

		/// <summary>
		/// One batch of pending joins: tables keyed by table key and relations keyed by their
		/// source table key.
		/// </summary>
		protected class RequestedJoins
		{
			internal Dictionary<string, RequestedObjectTable> RequestedTables;
			internal Dictionary<string, List<ObjectTable.RelationItem>> RequestedRelations;

			/// <summary>
			/// A pending table is well formed when every table its join condition references, other
			/// than its parent, is one of its descendants among the pending tables. A referenced
			/// table outside the batch counts as not well formed. Leaf status is also computed: a
			/// table is a leaf when no pending table names it as parent.
			/// </summary>
			internal bool CheckWellFormed(string firstTableKey)
			{
				bool allWellFormed = true;
				foreach (var consideredTable in RequestedTables.Values)
				{
					consideredTable.isLeaf = true;
				}
				foreach (var checkedTable in RequestedTables.Values)
				{
					RequestedObjectTable parent;
					// Any table that is some pending table's parent is not a leaf.
					if (RequestedTables.TryGetValue(checkedTable.ParentTableKey, out parent))
						parent.isLeaf = false;
					checkedTable.isWellFormed = true;
					if (checkedTable.TableKeysReferencedInCondition != null)
					{
						foreach (var tableKey in checkedTable.TableKeysReferencedInCondition)
						{
							if (tableKey == checkedTable.ParentTableKey)
								continue;
							RequestedObjectTable crt;
							RequestedTables.TryGetValue(tableKey, out crt);
							bool wl = false;
							// Walks parent keys upward from the referenced table; reaching a table
							// whose parent is the checked table proves it is a descendant.
							while (crt != null)
							{
								if (crt.ParentTableKey == checkedTable.TableKey)
								{
									wl = true;
									break;
								}
								RequestedTables.TryGetValue(crt.ParentTableKey, out crt);
							}
							// One failing reference is enough; the remaining references of this
							// table are not checked.
							if (!wl)
							{
								checkedTable.isWellFormed = false;
								allWellFormed = false;
								break;
							}
						}
					}
				}
				return allWellFormed;
			}

			internal void TryRearrange()
			{
				// Relies on the flags from the preceding CheckWellFormed call.
				foreach (var checkedTable in RequestedTables.Values)
				{
					if (!checkedTable.isWellFormed)
					{
						// Only a leaf can be moved safely, since no other pending table hangs from
						// it.
						if (!checkedTable.isLeaf)
							throw new Exception(S._S("unable to build well-formed join"));
						// The table is re-parented to the single table its condition references;
						// with zero or several references there is no unique new parent.
						if (checkedTable.TableKeysReferencedInCondition.Count != 1)
							throw new Exception(S._S("unable to build well-formed join"));
						checkedTable.ParentTableKey = checkedTable.TableKeysReferencedInCondition[0];
					}
				}
			}
		}

		/// <summary>
		/// Result of resolving a table or field; fieldFound is another name for ok.
		/// </summary>
		protected enum FindStatus
		{
			ok,
			fieldFound = ok,
			/// <summary>
			/// Field exists in metadata but has not yet been added to the query.
			/// </summary>
			notInResultSet,
			noAccess,
			notInCompositeObject,
		}

		#region empty interface members
		/// <summary>
		/// Implemented by derived queries to join a related table, adding it and its relation to
		/// requestedJoins and reporting access or composite failures through the status.
		/// </summary>
		protected abstract FindStatus RequestRelatedTableInternal(
			string tableKey, ObjectTable parentTable, RelatedTableSpecifier rt, QueryJoinKind joinKind,
			out ObjectTable outTable, ref RequestedJoins requestedJoins, IExpressionMetaData additionalJoinCondition);

		/// <summary>
		/// Implemented by derived queries to join the link-data table behind a rel2 relationship;
		/// ResolveSpecialFieldReference uses it for the LinkID and LinkName suffixes.
		/// </summary>
		protected abstract FindStatus AddLinkDataTable(string tableKey,
			ObjectTable parentTable, string rel2Name,
			out ObjectTable outTable, ref RequestedJoins requestedJoins);
		#endregion empty interface members
	}
}
