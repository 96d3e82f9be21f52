/*
 * Provides an expression function that looks up one field value from a table while an expression
 * is evaluated. Eval reads the table, field and optional conditions arguments, and returns null
 * when the table or field is null. Otherwise it calls ConditionalEvalFieldImpl, which opens a
 * connection, adds a where clause per name:value condition, orders by LastModDateTime descending
 * and returns the named field of the first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Shared.Collections.Extensions;
using static MetaDataDefinition.Revisions.R1.ExpressionEvaluation;

namespace DataLayer.Expressions
{
	public class ConditionalEvalField : IExpressionFunction
	{
		/// <summary>
		/// Returns the fieldName value of the first row after filtering and newest-first ordering,
		/// or null when no row comes back.
		/// </summary>
		private string ConditionalEvalFieldImpl(string tableRef, string fieldName, string conditions, ISessionContext context)
		{
			// Reads every static field of SystemTableNames through reflection; a tableRef equal to
			// any of those values yields null without a query.
			if (typeof(SystemTableNames).GetFields().Select(x => x.GetValue(null)).Cast<string>().Contains(tableRef))
			{
				return null;
			}

			// Conditions are comma-separated name:value pairs, so "Status:Open,Type:A" becomes
			// [Status, Open] and [Type, A]; a null conditions string leaves the query unfiltered.
			IEnumerable<string[]> andConditions = conditions?.Split(',').Select(x => x.Split(':'));

			try
			{
				using (var connection = new Connection(context))
				using (var query = new Query(null) { Connection = connection })
				{
					query.AddTable(tableRef);
					if (andConditions != null)
					{
						foreach (string[] cond in andConditions)
						{
							// Entries without exactly one colon, such as "Status" or "a:b:c", are
							// skipped rather than rejected.
							if (cond.Length == 2)
							{
								var match = cond[0].ToString();
								var toMatch = cond[1].ToString();
								query.AddWhere<Record>(x => x.tf[match] == toMatch);
							}
						}
					}

					// Sorting newest first makes FirstOrDefault pick the most recently modified
					// matching row.
					query.AddOrderBy<Record, DataValue>(x => x.tf["LastModDateTime"], MetaDataDefinition.Revisions.R1.QuerySyntax.OrderByDirection.Descending);

					return query.Select(r => r.tf[fieldName].GetString()).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}


		public string Name
		{
			get { return "ConditionalEvalField"; }
		}

		public ExpressionFunctionImpl.FunctionImpl Implementation
		{
			get
			{
				return new ExpressionFunctionImpl.FunctionImpl()
				{
					MinimumArgumentCount = 2,
					MaximumArgumentCount = 3,
					Category = "System Functions",
					Visibility = ExpressionFunction.DesignerVisibility.None,
					Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Browser,
					ResultType = typeof(string),
					ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "" },
					ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
					{
						new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "tableRef" },
						new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "fieldName" },
						new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "conditions" },
					},
					Eval = (args, ec) =>
					{
						/// Function arguments are:
						///		tableName
						///		fieldName
						///		conditions
						///	
						string tableRef = ExpressionFunctionImpl.GetTextArg(args, 0, Name);
						string fieldName = ExpressionFunctionImpl.GetTextArg(args, 1, Name);
						string conditions = ExpressionFunctionImpl.GetTextArg(args, 2, Name);

						// A null table or field name yields null without opening a connection,
						// while a null conditions value is passed on and means no filtering.
						if (tableRef == null || fieldName == null)
						{
							return null;
						}

						return ConditionalEvalFieldImpl(tableRef, fieldName, conditions, ec.SessionContext);
					}
				};
			}
		}

		public bool IsEnabled
		{
			get { return true; }
		}
	}
}
