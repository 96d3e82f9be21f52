/*
 * Declares a delegate type in the partial ExpressionFunctionImpl class for code that merges two
 * values into one.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json.Linq;
using SaaS.Shared;
using SaaS.Shared.Types;
using ServiceManager.Shared.Reporting;
using System.Data.SqlTypes;
using System.Security.Principal;

namespace DataLayer.Expressions
	{
	public static partial class ExpressionFunctionImpl
		{
		/// <summary>
		/// Operands and result are typed as object, so callers cast the result themselves; the
		/// evaluation context is passed alongside.
		/// </summary>
		internal delegate object Combine( object a, object b, IExpressionEvalContext ec );
		}
	}
