/*
 * Provides an expression visitor that rebuilds each supported node from its visited children, so a
 * derived visitor overrides only the node kinds it translates and the rest pass through. Node
 * kinds without an override fall to re-linq's throwing visitor, which here raises
 * NotSupportedException naming the expression and its type. Constants, parameters, query source
 * references and subqueries are leaves: they are returned as they are and are not descended into.
 * The model visitor passed in is kept for derived classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Parsing;

namespace DataLayer.QuerySupport
{
	public class ObjectQueryExpressionVisitorBase : ThrowingExpressionVisitor, IObjectQueryExpressionVisitor
	{
		#region Constructors
		public ObjectQueryExpressionVisitorBase(IObjectQueryModelVisitor objectQueryModelVisitor)
		{
			ObjectQueryModelVisitor = objectQueryModelVisitor;
		}
		#endregion

		#region Properties
		protected IObjectQueryModelVisitor ObjectQueryModelVisitor { get; private set; }
		#endregion

		protected override Exception CreateUnhandledItemException<T>(T unhandledItem, string visitMethod)
		{
			// typeof(T) is the static type of the item as passed, which can be a base type rather
			// than its runtime type.
			return new NotSupportedException(string.Format("The expression '{0}' (type: {1}) is not supported by this LINQ provider.", unhandledItem, typeof(T)));
		}

		protected override Expression VisitBinary(BinaryExpression binary)
		{
			// Left is visited before right, so derived visitors with side effects see the operands
			// in source order.
			Expression left = Visit(binary.Left);
			Expression right = Visit(binary.Right);
			return Expression.MakeBinary(binary.NodeType, left, right, binary.IsLiftedToNull, binary.Method, binary.Conversion);
		}

		protected override Expression VisitConditional(ConditionalExpression conditional)
		{
			Expression test = Visit(conditional.Test);
			Expression ifTrue = Visit(conditional.IfTrue);
			Expression ifFalse = Visit(conditional.IfFalse);
			return Expression.Condition(test, ifTrue, ifFalse);
		}

		protected override Expression VisitConstant(ConstantExpression constant)
		{
			return constant;
		}

		protected override ElementInit VisitElementInit(ElementInit elementInit)
		{
			// Select is lazy: the arguments are visited only when Expression.ElementInit
			// enumerates the sequence.
			IEnumerable<Expression> arguments = elementInit.Arguments.Select(Visit);
			return Expression.ElementInit(elementInit.AddMethod, arguments);
		}

		protected override Expression VisitInvocation(InvocationExpression invocation)
		{
			Expression expression = Visit(invocation.Expression);
			IEnumerable<Expression> arguments = invocation.Arguments.Select(Visit);
			return Expression.Invoke(expression, arguments);
		}

		protected override Expression VisitLambda<T>(Expression<T> lambda)
		{
			// The body is visited before the parameters; parameters come back unchanged from
			// VisitParameter, and the Cast fails if a derived visitor returns another node kind.
			Expression body = Visit(lambda.Body);
			IEnumerable<ParameterExpression> parameters = lambda.Parameters.Select(Visit).Cast<ParameterExpression>();
			return Expression.Lambda(lambda.Type, body, parameters);
		}

		protected override Expression VisitListInit(ListInitExpression listInit)
		{
			IEnumerable<ElementInit> initializers = listInit.Initializers.Select(VisitElementInit);
			// The new expression is visited first, as a call argument, and the initializers later,
			// when ListInit enumerates them; the cast requires Visit to return a NewExpression.
			return Expression.ListInit((NewExpression)Visit(listInit.NewExpression), initializers);
		}

		protected override MemberAssignment VisitMemberAssignment(MemberAssignment memberAssignment)
		{
			Expression expression = Visit(memberAssignment.Expression);
			return Expression.Bind(memberAssignment.Member, expression);
		}

		protected override Expression VisitMember(MemberExpression member)
		{
			return Expression.MakeMemberAccess(Visit(member.Expression), member.Member);
		}

		protected override Expression VisitMemberInit(MemberInitExpression memberInit)
		{
			IEnumerable<MemberBinding> bindings = memberInit.Bindings.Select(VisitMemberBinding);
			return Expression.MemberInit((NewExpression)Visit(memberInit.NewExpression), bindings);
		}

		protected override MemberBinding VisitMemberBinding(MemberBinding memberBinding)
		{
			// Dispatches on the binding kind; a kind not matched here is returned unchanged.
			if (memberBinding is MemberAssignment)
			{
				return VisitMemberAssignment((MemberAssignment)memberBinding);
			}

			if (memberBinding is MemberListBinding)
			{
				return VisitMemberListBinding((MemberListBinding)memberBinding);
			}

			if (memberBinding is MemberMemberBinding)
			{
				return VisitMemberMemberBinding((MemberMemberBinding)memberBinding);
			}

			return memberBinding;
		}

		protected override MemberListBinding VisitMemberListBinding(MemberListBinding listBinding)
		{
			IEnumerable<ElementInit> initializers = listBinding.Initializers.Select(VisitElementInit);
			return Expression.ListBind(listBinding.Member, initializers);
		}

		protected override MemberMemberBinding VisitMemberMemberBinding(MemberMemberBinding memberMemberBinding)
		{
			IEnumerable<MemberBinding> bindings = memberMemberBinding.Bindings.Select(VisitMemberBinding);
			return Expression.MemberBind(memberMemberBinding.Member, bindings);
		}


		protected override Expression VisitMethodCall(MethodCallExpression methodCall)
		{
			// The target object is visited at once, but the arguments only when Expression.Call
			// enumerates them.
			Expression expression = Visit(methodCall.Object);
			IEnumerable<Expression> arguments = methodCall.Arguments.Select(Visit);
			return Expression.Call(expression, methodCall.Method, arguments);
		}

		protected override Expression VisitNewArray(NewArrayExpression newArray)
		{
			IEnumerable<Expression> expressions = newArray.Expressions.Select(arg => Visit(arg));
			switch (newArray.NodeType)
			{
				case ExpressionType.NewArrayInit:
					// The element type comes from the array type, so int[] gives int;
					// NewArrayBounds receives the visited dimension lengths.
					return Expression.NewArrayInit(newArray.Type.GetElementType(), expressions);

				case ExpressionType.NewArrayBounds:
					return Expression.NewArrayBounds(newArray.Type.GetElementType(), expressions);

				default:
					return newArray;
			}
		}

		protected override Expression VisitNew(NewExpression @new)
		{
			IEnumerable<Expression> arguments = @new.Arguments.Select(Visit);
			// Members are passed through so that anonymous-type constructions keep their mapping
			// from constructor arguments to properties.
			return Expression.New(@new.Constructor, arguments, @new.Members);
		}

		protected override Expression VisitParameter(ParameterExpression parameter)
		{
			return parameter;
		}

		protected override Expression VisitQuerySourceReference(QuerySourceReferenceExpression querySourceReference)
		{
			return querySourceReference;
		}

		protected override Expression VisitSubQuery(SubQueryExpression subQuery)
		{
			return subQuery;
		}

		protected override Expression VisitTypeBinary(TypeBinaryExpression typeBinary)
		{
			// The operand is not visited here; the node is rebuilt around the original expression.
			return Expression.TypeIs(typeBinary.Expression, typeBinary.TypeOperand);
		}

		protected override Expression VisitUnary(UnaryExpression unary)
		{
			Expression operand = Visit(unary.Operand);
			// The rebuilt node keeps the original node type and result type.
			return Expression.MakeUnary(unary.NodeType, operand, unary.Type);
		}
	}
}
