/*
 * Runs re-linq query models against the data layer's ObjectQuery. CreateObjectQuery lets a model
 * visitor fill a new ObjectQuery and, when nothing selects any field, adds the fields the visitor
 * recorded. ExecuteCollection compiles the visitor's projection expression into a delegate and
 * applies it lazily to an ObjectEnumerable, so the query runs only when the result is enumerated.
 * Each enumerator opens its own Connection on the query's session and closes it when disposed; the
 * scalar and single variants take one element from the collection result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.QuerySupport;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Parsing.Structure;
using SaaS.Shared;
using SaaS.Shared.Collections.Extensions;
using SaaS.Shared.Extensions;

namespace DataLayer.QuerySupport
{
	public class ObjectQueryExecutor : IQueryExecutor
	{
		#region Constructors
		public ObjectQueryExecutor(ISessionContext sessionContext)
		{
			SessionContext = sessionContext;
		} 
		#endregion

		protected ISessionContext SessionContext { get; private set; }

		#region Virtual Methods
		protected virtual IObjectQueryModelVisitor CreateQueryModelVisitor(ObjectQuery objectQuery)
		{
			return new ObjectQueryModelVisitor(objectQuery);
		}

		protected virtual ObjectQuery CreateObjectQuery(QueryModel queryModel, out IObjectQueryModelVisitor objectQueryModelVisitor)
		{
			ObjectQuery objectQuery = new ObjectQuery(SessionContext, false, PasswordFieldBehavior.UI, null);
			objectQueryModelVisitor = CreateQueryModelVisitor(objectQuery);
			queryModel.Accept(objectQueryModelVisitor);

			//If the query has no select field expressions and no table has any select fields, then add all the fields of that table(s)
			#region Ensure none of the tables has no select fields
			if (objectQuery.ExpressionFields.None())
			{
				// All is also true when the query has no tables. Example: recorded pairs
				// (a,"name"), (a,""), (b,"id") give alias a the field name followed by every other
				// field of its table, and give alias b only id; an empty field name means all
				// remaining fields.
				if (objectQuery.Tables.All(table => table.Fields.Count == 0))
				{
					Dictionary<string, List<string>> tableFieldNames = new Dictionary<string, List<string>>();
					foreach (KeyValuePair<string, string> objectTableFieldName in objectQueryModelVisitor.ObjectTableFieldNames)
					{
						List<string> fieldNames;
						string objectTableAlias = objectTableFieldName.Key;
						string fieldName = objectTableFieldName.Value;
						ObjectTable objectTable = objectQueryModelVisitor.ObjectTables[objectTableAlias];
						if (!tableFieldNames.TryGetValue(objectTableAlias, out fieldNames))
						{
							fieldNames = new List<string>();
							tableFieldNames.Add(objectTableAlias, fieldNames);
						}

						if (fieldName.IsNullOrEmpty())
						{
							List<string> remainingFieldNames = objectTable.Table.Fields.Keys.Except(fieldNames).ToList();
							fieldNames.AddRange(remainingFieldNames);
						}
						else if (!fieldNames.Contains(fieldName))
						{
							fieldNames.Add(fieldName);
						}
					}

					tableFieldNames.ForEach(keyValuePair => keyValuePair.Value.ForEach(fieldName => objectQuery.AddField(keyValuePair.Key, fieldName)));
				}
			}
			#endregion

			// The recorded pairs are cleared whether or not they were used above.
			objectQueryModelVisitor.ObjectTableFieldNames.Clear();

			return objectQuery;
		}
		#endregion

		#region IQueryExecutor Members

		public virtual IEnumerable<T> ExecuteCollection<T>(QueryModel queryModel)
		{
			IObjectQueryModelVisitor objectQueryModelVisitor;
			ObjectQuery objectQuery = CreateObjectQuery(queryModel, out objectQueryModelVisitor);
			// The visitor's GetCollection expression, taking its SequenceParameter, maps the raw
			// record sequence to the projected results, and Cast<T> keeps the whole chain
			// deferred.
			Func<IEnumerable<Record>, IEnumerable> lambdaFunc = Expression.Lambda<Func<IEnumerable<Record>, IEnumerable>>(objectQueryModelVisitor.GetCollection, objectQueryModelVisitor.SequenceParameter).Compile();
			ObjectEnumerable objectEnumerable = new ObjectEnumerable(objectQuery);
			IEnumerable<T> genericEnumerable = lambdaFunc(objectEnumerable).Cast<T>();

			//Do not close the object enumerable, otherwise Lazy<T> properties wouldn't be able to get objects during the iteration. The only drawback
			//from not closing the object enumerable is the connection 'could' remain open after iteration. But if the caller doesn't do a dispose or
			//foreach'es on it, then there's no way to track.
			return genericEnumerable;
		}

		public virtual T ExecuteScalar<T>(QueryModel queryModel)
		{
			// Single throws if the query yields zero elements or more than one.
			return ExecuteCollection<T>(queryModel).Single();
		}

		public virtual T ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty)
		{
			IEnumerable<T> genericEnumerable = ExecuteCollection<T>(queryModel);
			// With returnDefaultWhenEmpty, an empty result gives default(T); more than one element
			// throws in both branches.
			if (!returnDefaultWhenEmpty)
				return genericEnumerable.Single();
			else
				return genericEnumerable.SingleOrDefault();
		}

		#endregion

		#region Nested Types

		/// <summary>
		/// Wraps the ObjectQuery as a record sequence; enumerating it twice creates two
		/// enumerators, each with its own connection.
		/// </summary>
		private class ObjectEnumerable : IEnumerable<Record>
		{
			#region Fields
			private readonly ObjectQuery objectQuery;
			#endregion

			#region Constructors
			public ObjectEnumerable(ObjectQuery objectQuery)
			{
				this.objectQuery = objectQuery;
			}
			#endregion

			#region IEnumerable Members
			public IEnumerator<Record> GetEnumerator()
			{
				return new ObjectEnumerator(objectQuery);
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
			#endregion
		}

		private class ObjectEnumerator : DisposableBase, IEnumerator<Record>
		{
			#region Fields
			private readonly ObjectQuery objectQuery;
			private readonly IEnumerator<Record> enumerator;
			#endregion

			#region Constructors
			public ObjectEnumerator(ObjectQuery objectQuery)
			{
				this.objectQuery = objectQuery;
				// Each GetEnumerator call assigns a new Connection to the ObjectQuery before
				// asking the query for its own record enumerator.
				this.objectQuery.Connection = new Connection(objectQuery.m_session);
				this.enumerator = this.objectQuery.GetEnumerator();
			}
			#endregion

			#region Overrides
			protected override void ReleaseManagedResources()
			{
				// Runs on disposal: the record enumerator is released first, then the connection
				// is closed, disposed and cleared from the query.
				this.enumerator.Dispose();
				this.objectQuery.Connection.Close();
				this.objectQuery.Connection.Dispose();
				this.objectQuery.Connection = null;
			}
			#endregion

			#region IEnumerator Members
			public Record Current
			{
				get
				{
					return this.enumerator.Current;
				}
			}

			object IEnumerator.Current
			{
				get
				{
					return this.Current;
				}
			}

			public bool MoveNext()
			{
				return this.enumerator.MoveNext();
			}

			public void Reset()
			{
				this.enumerator.Reset();
			}
			#endregion
		}

		#endregion
	}
}
