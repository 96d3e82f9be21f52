/*
 * Expression functions that read values for the record being evaluated, plus one simplification
 * rule. IfAllSiblings tests this record, its parent and the parent's other children against
 * predicate arguments, then evaluates an action expression only when every test passes.
 * GetSPRValue and GetSRPPrice read a ServiceReqParam row found by service request id and parameter
 * name, and GetBOValue reads one field of a table row found by key. Each of these three opens its
 * own connection and returns string.Empty when no row is found. SimplifyRight rewrites a Right
 * call in place into a Substring0 call with a negated length.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Security.Principal;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using DataLayer;
using DataLayer.DALSecurity;
using DataLayer.MongoUtil;

using DataLayer.Exceptions;
using ServiceManager.Logging;
using ServiceManager.Settings;


namespace DataLayer.Expressions
{
	using MetaDataDefinition.Revisions.R1.ReadOnly;
	using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

	public static partial class ExpressionFunctionImpl
	{
		/// <summary>
		/// Every path returns true, so the result carries no information. The work is the side
		/// effect of evaluating argument 3. Argument 0 is the parent relationship name, argument 1
		/// the parent predicate and argument 2 the sibling predicate. Each early return skips both
		/// the sibling query and the action.
		/// </summary>
		private static object IfAllSiblings(object[] args, ExpressionEvalContext ec)
		{
			// Get sibling predicate.
			IExpressionMetaData siblingPredicateMeta = GetSubExpressionArg(args, 2, "IfAllSiblings", ec.ObjectType, null, ec);

			string cId;

			// cId is the primary key field name of this record's table. The sibling query uses it
			// to leave this record out of its own sibling set.
			cId = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(ec.ObjectType, ec.SessionContext, null).PrimaryKeyFieldRef;
			string thisId = ec.ThisRecord.Id;

			ObjectTransactionFieldResolver ftr = ec.ThisRecord as ObjectTransactionFieldResolver;

			// The sibling predicate is first evaluated against this record alone. The record's
			// resolver is cast with "as", which gives null when ThisRecord is a different resolver
			// type.
			bool matchForSiblings = (bool)ExpressionEvalContext.GetValue(siblingPredicateMeta,
				ftr, null,
				ec.SessionContext, ec.Connection, null, ec.ObjectType, null, null, false, null);

			if (!matchForSiblings)
			{
				return true;
			}
			// The relationship name is wrapped into a parent reference expression, so the name X.Y
			// becomes "$(Parent(X.Y))". The relationship lookup further down splits the name on
			// '.' and uses the second segment, so the name must contain a dot.
			string parentRelationshipName = GetTextArg(args, 0, "IfAllSiblings");

			string parentRelationship = "$(Parent(" + parentRelationshipName + "))";
			// Get parent object reference
			IObjectReference parentRef = ResolveObjectReference(parentRelationship, ec);

			// Without a parent object the condition is treated as satisfied
			if (parentRef == null)
			{
				return true;
			}

			// Get matching parent predicate
			IExpressionMetaData parentPredicateMeta = GetSubExpressionArg(args, 1, "IfAllSiblings", parentRef.TableRef, null, ec);
			bool matchForParent = false;
			// The parent is first looked up among the records the resolver already holds. Only
			// when it is not there is the database queried.
			IFieldResolver parentRec = ec.RecordResolver.GetRecord(parentRef.Id);
			if (parentRec != null)
			{
				matchForParent = (bool)ExpressionEvalContext.GetValue(parentPredicateMeta,
				parentRec, null,
				ec.SessionContext, ec.Connection, null, parentRef.TableRef, null, null, false, null);
			}
			else
			{
				// This fallback query selects the parent row by its primary key, with the parent
				// predicate translated to SQL as a second filter. Any() is true when that row
				// exists and satisfies the predicate.
				ObjectQuery pq = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null);
				pq.Connection = ec.Connection;
				
				var pt1 = pq.AddTable(parentRef.TableRef);
				var pt1Id = pt1.Table.PrimaryKeyFieldRef;
				pq.AddFields(pt1.TableKey, parentPredicateMeta.FieldRefs);

				pq.AddWhere(r => r.of[pt1.TableKey, pt1Id] == (DataValue)parentRef.Id, false);
				pq.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(parentPredicateMeta, new QueryFieldResolver(pt1.TableKey), null, ec.SessionContext), false);
				matchForParent = pq.Any();

			}
				if (!matchForParent)
			{
				// return true – this object is not in the parent's group
				return true;
			}

			// set up subquery to search for siblings of thisRecord
			ObjectQuery q;
			q = new ObjectQuery(ec.SessionContext, false, PasswordFieldBehavior.UI, null);
			q.Connection = ec.Connection;

			var pt = q.AddTable(parentRef.TableRef);
			var ptId = pt.Table.PrimaryKeyFieldRef;

			// The child table gets alias "c" and is inner-joined on its ParentLink_RecID matching
			// the parent key. Each joined row is therefore a child of a parent row.
			var ct = q.AddJoin("c", ec.ObjectType, pt, QueryJoinKind.Inner, r => r.of[pt.TableKey, ptId] == r.of["c", "ParentLink_RecID"]);
			q.AddFields("c", siblingPredicateMeta.FieldRefs);

			// The query keeps children of this parent only and drops the row whose key equals
			// thisId, so just the other siblings remain.
			q.AddWhere(r => r.of[pt.TableKey, ptId] == (DataValue)parentRef.Id && r.of["c", cId] != (DataValue)thisId, false);

			// The relationship is resolved from the child table to the parent table using the
			// second dot segment of the name. When it is not found, an ExpressionException naming
			// the relationship and the child table is thrown.
			IRelationshipMetaData rel = TableExtension.FindRelationship(ct.Table, ec.SessionContext, pt.Table, parentRelationshipName.Split('.')[1], ec.Connection);
			if (rel == null)
			{
				throw new ExpressionException(S._E("Relationship {0} for business object {1} was not found.", parentRelationshipName, ct.Table.DesignerName));
			}
			// The sibling predicate is applied to each resolver returned for the query.
			// Enumerable.All is true for an empty sequence, so a record with no other siblings
			// still has its action run.
			if(GetRecordResolvers(q, parentRef.Id, cId, ct, rel.Tag, ec.RecordResolver, false).All((a) => 
			{
				return (bool)ExpressionEvalContext.GetValue(siblingPredicateMeta,
					a,
					null,
					ec.SessionContext, ec.Connection, null, ec.ObjectType, null, null, false, null);
			}))
			{
				// The action in argument 3 is evaluated against this record, and its value is
				// discarded.
				ExpressionEvalContext.GetValue(GetSubExpressionArg(args, 3, "IfAllSiblings", ec.ObjectType, null, ec),
					ec.ThisRecord,
					null, 
					ec.SessionContext, ec.Connection, null, ec.ObjectType, null, null, false, null);
			}

			return true;
		}

		/// <summary>
		/// Argument 0 is a record id and argument 1 a parameter name. The first matching parameter
		/// row's value is returned, converted according to its DisplayType.
		/// </summary>
		private static object GetSPRValue(object[] args, ExpressionEvalContext ec)
		{
			object recId = GetObjectArg(args, 0, "GetSPRValue");
			object paramName = GetObjectArg(args, 1, "GetSRPValue");
			// recId would be ServiceReq record Id in case of rule validation execution
			// recId would be ServiceReqUIFieldLog record Id in case of Daily Run (Core Service: Update SP runs on behalf of all active users)
			// In daily Run Service, SPs are executed on the records of ServiceReqUIFieldValues
			if (!ec.ThisRecord.TableKey.Equals("ServiceReq"))
			{
				// When the current record is not a ServiceReq, recId is matched against the
				// resolver's RecId values. The first matching record id replaces it; with no
				// match, the argument is used unchanged.
				string _id = ec.RecordResolver.GetIdsByValue("RecId", recId).FirstOrDefault();
				if (_id != null)
				{
					recId = _id;
				}
			}
			// Each call opens and disposes its own connection rather than using ec.Connection.
			using (IConnection conn = new Connection(ec.SessionContext))
			{
				using (Query q = new Query(null))
				{
					q.Connection = conn;
					q.AddTable(new QuerySyntax.Table("ServiceReqParam", "par", null, null, null));
					q.AddJoin("par", new QuerySyntax.Table("ServiceReq", "s", null, null, null), QueryJoinKind.Inner, r => r.tf["s.RecId"] == r.tf["par.ParentLink_RecID"]);
					q.AddFields("par.ParameterValue", "par.DisplayType");
					q.AddWhere(r => r.tf["s.RecId"] == recId);
					q.AddWhere(r => r.tf["par.ParameterName"] == paramName);
					// Only the first row is examined, because every path through the loop body
					// returns.
					foreach (Record r in q)
					{
						object value = r.tf["par.ParameterValue"].GetValue();
						object DisplayType = r.tf["par.DisplayType"].GetValue();

						if (value != null && DisplayType != null)
						{
							string svalue = value.ToString();
							if (!string.IsNullOrEmpty(svalue))
							{
								try
								{
									// DisplayType is matched case-insensitively against datetime,
									// date and time. The value is parsed with en-US rules,
									// treating a time with no zone as local. It is then returned
									// as local time or UTC, depending on the connection's
									// UseServerTimeZone. A failed parse goes on to the list check
									// and then to the raw value.
									if (DisplayType.ToString().Equals("datetime", StringComparison.OrdinalIgnoreCase) || DisplayType.ToString().Equals("date", StringComparison.OrdinalIgnoreCase) || DisplayType.ToString().Equals("Time", StringComparison.OrdinalIgnoreCase))
									{
										CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
										DateTimeStyles styles = DateTimeStyles.AssumeLocal;
										DateTime result;

										if (DateTime.TryParse(svalue, provider, styles, out result))
										{
											// Handle the time zone difference
											if (conn.UseServerTimeZone)
												return result.ToLocalTime();
											else
												return result.ToUniversalTime();
										}

									}

									// For a list value, the "~^" separators become semicolons, so
									// "a~^b" is returned as "a;b".
									if (DisplayType.ToString().Equals("list", StringComparison.OrdinalIgnoreCase))
									{
										// replace all ~^ with semicolon
										return svalue.Replace("~^", ";");
									}
								}
								catch (Exception ex)
								{
									// Any exception during conversion is logged, and null is
									// returned instead of the raw value.
									_logger.LogError("DAT-LYR-000604", SubSystemID.MDL, LoggingContext.FromSessionContext(ec.SessionContext), ex, string.Format("Error occured while inserting data in service request for the value {0}. Exception is {1}", value, ex.ToString()));
									return null;
								}
							}
						}

						// Raw value returned when the value or DisplayType is null, the value is
						// empty, or the type is not handled.
						return value;
					}
				}
			}
			return (string.Empty);

		}

		/// <summary>
		/// Same id resolution and parameter lookup as GetSPRValue. It returns the first row's Price
		/// with no conversion, or string.Empty when no row matches.
		/// </summary>
		private static object GetSRPPrice(object[] args, ExpressionEvalContext ec)
		{
			object recId = GetObjectArg(args, 0, "GetSRPPrice");
			object paramName = GetObjectArg(args, 1, "GetSRPPrice");
			// recId would be ServiceReq record Id in case of rule validation execution
			// recId would be ServiceReqUIFieldLog record Id in case of Daily Run (Core Service: Update SP runs on behalf of all active users)
			// In daily Run Service, SPs are executed on the records of ServiceReqUIFieldValues
			if (!ec.ThisRecord.TableKey.Equals("ServiceReq"))
			{
				string _id = ec.RecordResolver.GetIdsByValue("RecId", recId).FirstOrDefault();
				if (_id != null)
				{
					recId = _id;
				}
			}
			using (IConnection conn = new Connection(ec.SessionContext))
			{
				using (Query q = new Query(null))
				{
					q.Connection = conn;
					q.AddTable(new QuerySyntax.Table("ServiceReqParam", "par", null, null, null));
					q.AddJoin("par", new QuerySyntax.Table("ServiceReq", "s", null, null, null), QueryJoinKind.Inner, r => r.tf["s.RecId"] == r.tf["par.ParentLink_RecID"]);
					q.AddFields("par.Price");
					q.AddWhere(r => r.tf["s.RecId"] == recId);
					q.AddWhere(r => r.tf["par.ParameterName"] == paramName);
					foreach (Record r in q)
					{
						return r.tf["par.Price"].GetValue();
					}

				}
			}
			return (string.Empty);

		}

		private static object GetBOValue(object[] args, ExpressionEvalContext ec)
		{
			using (IConnection conn = new Connection(ec.SessionContext))
			{
				string boRecType = GetTextArg(args, 0, "GetBOValue");
				string boRecId = GetTextArg(args, 1, "GetBOValue");
				string boColName = GetTextArg(args, 2, "GetBOValue");
				string pk = "RecId";
				// A table name containing '#' has its primary key read from the metadata for the
				// full name, and the text before the first '#' is used as the table. Otherwise the
				// key field is "RecId".
				if (boColName.Contains("#"))
				{
					pk = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(boColName, ec.SessionContext, null).PrimaryKeyFieldRef;
					boColName = boColName.Split('#')[0];
				}
				string fieldName = GetTextArg(args, 3, "GetBOValue");
				using (Query q = new Query(null) { Connection = conn })
				{
					q.AddTable(new QuerySyntax.Table(boColName, null, null, null, null));
					q.AddFields(fieldName);
					q.AddWhere(r => r.tf[pk] == (DataValue)boRecId);
					// A row whose value or field type is null is skipped, and the loop moves on.
					// When no row yields a value, the method ends with string.Empty.
					foreach (Record r in q)
					{
						object value = r.tf[fieldName].GetValue();
						object FieldType = r.tf[fieldName].GetFieldType();

						if (value != null && FieldType != null)
						{
							string svalue = value.ToString();
							if (!string.IsNullOrEmpty(svalue))
							{
								try
								{
									// Date, datetime and time field types get the same en-US parse
									// and time-zone conversion as GetSPRValue. Any other type
									// returns the raw value.
									if (FieldType.ToString().Equals("datetime", StringComparison.OrdinalIgnoreCase) || FieldType.ToString().Equals("date", StringComparison.OrdinalIgnoreCase) || FieldType.ToString().Equals("Time", StringComparison.OrdinalIgnoreCase))
									{
										CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
										DateTimeStyles styles = DateTimeStyles.AssumeLocal;
										DateTime result;

										if (DateTime.TryParse(svalue, provider, styles, out result))
										{
											// Handle the time zone difference
											if (conn.UseServerTimeZone)
												return result.ToLocalTime();
											else
												return result.ToUniversalTime();
										}

									}
								}
								catch (Exception ex)
								{
									_logger.LogError("DAT-LYR-000605", SubSystemID.MDL, LoggingContext.FromSessionContext(ec.SessionContext), ex, string.Format("Error occured while inserting data in service request for the value {0}. Exception is {1}", value, ex.ToString()));
									return null;
								}
							}

							return value;
						}
					}

				} 
			}
			return (string.Empty);
		}

		/// <summary>
		/// Acts only when transformations are enabled, and always returns true. Right(t, 3) becomes
		/// Substring0(t, -3). A non-constant length n becomes Substring0(t, -n), with a Negate node
		/// wrapping the original argument.
		/// </summary>
		private static bool SimplifyRight(FunctionNode node, IList<TypedValue> argList, TypeDescriptor requiredType, ExpressionStatus.Status status)
		{
			if (status.doTransformations)
			{
				// Right(text, n) becomes Substring0(text, -n)
				ExpressionNode lengthNode;
				if (!argList[1].IsCTE)
				{
					lengthNode = new UnaryNode
					{
						Op = UnaryOp.Negate,
						Arg = node.Arguments[1]
					};
				}
				else
				{
					// A constant length is negated at validation time through Convert.ToInt32, so
					// the literal -3 replaces 3.
					lengthNode = new LiteralNode
					{
						Value = -Convert.ToInt32(argList[1].Value)
					};
				}
				node.FunctionName = "Substring0";
				// The old length is removed before the new one is appended, so the text stays at
				// index 0 and the negated length lands at index 1.
				node.Arguments.RemoveAt(1);
				node.Arguments.Add(lengthNode);
				status.AddSimplificationMessage(node, S._S("{0} is deprecated. A call to {0} has been replaced by a call to {1}.", "Right", "Substring0"));
				status.transformationsApplied = true;
			}
			return true;
		}
	}
}
