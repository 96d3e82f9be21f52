/*
 * Keeps a catalog of facts about expression functions: where each can run, which designers show
 * it, and whether it is deprecated. It checks a function or other construct against the context an
 * expression is validated in, and records each failed check on an ExpressionStatus as an error or
 * a warning. String helpers use balanced-parenthesis regexes to spot "$(...)" wrappers and to pull
 * a function name and its comma-separated arguments out of a call. EvalFunctionExpression chains
 * these helpers to build a one-level FunctionNode tree and evaluate it with
 * ExpressionEvalContext.GetValue. Function lookup and tree evaluation are passed on to
 * ExpressionFunctionImpl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using DataLayer.Exceptions;

using ExpressionNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.ExpressionNode;
using FunctionNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.FunctionNode;
using ExpressionMetaData = MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using ExpressionExtensions = DataLayer.Expressions.ExpressionExtensions;

namespace DataLayer
{
	public static class ExpressionFunction
	{
		#region Function design info

		/// <summary>
		/// Read only by ValidateConstruct in the BusinessRule context. RuleType picks the branch.
		/// CalculationRuleCondition and CalculateAlsoOnLoad matter only for CalculationRule, where
		/// AfterSave or on-load recalculation needs the Sql scope and Always needs the Browser
		/// scope.
		/// </summary>
		public class BusinessRuleConfiguration
		{
			public BusinessRuleType RuleType;			
			public CalculationRuleCondition CalculationRuleCondition;
			public bool CalculateAlsoOnLoad;
		}

		/// <summary>
		/// Describes one function for lookup and validation. The Scope and Visibility defaults
		/// equal ImplementationScopeAll and DesignerVisibilityAll, so an entry must assign narrower
		/// values to restrict where it runs or shows.
		/// </summary>
		public class FunctionInfo
		{
			public string Name;
			public int MinimumArgumentCount;
			public int MaximumArgumentCount;
			public Type ResultType;
			public FunctionValidatorDelegate Validator;
			public List<DataLayer.Expressions.ExpressionFunctionImpl.ArgumentDetails> ArgumentBasicDetails;
			public ImplementationScope Scope = ImplementationScope.InternalService | ImplementationScope.Server | ImplementationScope.Sql | ImplementationScope.Browser | ImplementationScope.Mobile | ImplementationScope.Ldap;
			public DesignerVisibility Visibility = DesignerVisibility.RuleEditor | DesignerVisibility.ActionEditor | DesignerVisibility.Search | DesignerVisibility.DataSegregation | DesignerVisibility.Reports;
			public ImplementationRestrictions Restrictions;
			public DeprecationStatus Deprecation;
			public string Notes;
			public string Category;
			public bool RequiresBOContext;

			/// <summary>
			/// True only when every requested bit is set. Example: Visibility = RuleEditor|Search
			/// and a request for RuleEditor|Reports gives RuleEditor != RuleEditor|Reports, so
			/// false. A request for None is always true.
			/// </summary>
			public bool HasDesignerVisibility(DesignerVisibility desiredVisibility)
			{
				return (this.Visibility & desiredVisibility) == desiredVisibility;
			}

			/// <summary>
			/// Same all-bits test as HasDesignerVisibility. Example: Scope = Server|Sql and a
			/// request for Server gives true, while a request for Server|Browser gives false.
			/// </summary>
			public bool HasImplementationScope(ImplementationScope desiredScope)
			{
				return (this.Scope & desiredScope) == desiredScope;
			}

			/// <summary>
			/// In ValidateConstruct, WillBeDeprecated becomes a warning and IsDeprecated becomes an
			/// error. EvalFunctionExpression uses IsDeprecated to choose its rejection message.
			/// </summary>
			public enum DeprecationStatus
			{
				NotDeprecated,
				WillBeDeprecated,
				IsDeprecated,
			}
		}

		/// <summary>
		/// ValidateConstruct adds scope conditions only for Any, DataSegregation, QuickAction,
		/// Report, Search, SearchInSql, Filter, Client and BusinessRule. Any other value gets only
		/// the deprecation checks. All shares the value 0 with Any, so the two compare equal.
		/// </summary>
		public enum EvalContext
		{
			Any = 0,
			QuickAction,
			Search,
			SearchInSql,
			DataSegregation,
			Report,
			BusinessRule,
			InternalServices,
			Ldap,
			Client,
			Server,
			Mobile,
			Filter,
			Autofill,
			Set,
			Constraint,
			Property,
			Calendar,
			ObjectPermissions,
			Designer,
			Default,
			LDAP,
			Grid,
			FunctionsAndFields,
			Relationship,
			ProgramError,
			toolbarDisabledExpression,
			NotSet,
			ManagerPortal,
			TestForValidationList,
			Real,
			PATH_ENV,
			All = Any,
		}

		/// <summary>
		/// Each member is a single bit, combined with | and tested with &amp;. The backing type is
		/// short.
		/// </summary>
		[Flags]
		public enum ImplementationScope : short
		{
			None = 0,
			InternalService = 1 << 1,
			Server = 1 << 2,
			Sql = 1 << 3,
			Browser = 1 << 4,
			Mobile = 1 << 5,
			Ldap = 1 << 6,
		}

		/// <summary>
		/// Under EvalContext.Any, ValidateConstruct compares the scope to this set with !=, so a
		/// function must carry exactly these bits to pass.
		/// </summary>
		internal const ImplementationScope ImplementationScopeAll = ImplementationScope.InternalService | ImplementationScope.Server | ImplementationScope.Sql | ImplementationScope.Browser | ImplementationScope.Mobile | ImplementationScope.Ldap;
		/// <summary>
		/// These sets cover named non-function constructs. For example, InternalService|Server
		/// without Sql would yield NotSupportedInFilters under the Filter context, and without
		/// Browser it would yield NotSupportedInUserInterfaceExpressions under the Client context.
		/// </summary>
		internal const ImplementationScope ImplementationScopeAbsoluteReference = ImplementationScope.InternalService | ImplementationScope.Server;
		internal const ImplementationScope ImplementationScopeOriginalQualifier = ImplementationScope.InternalService | ImplementationScope.Server;
		internal const ImplementationScope ImplementationScopeLanguageQualifierNoArg = ImplementationScope.InternalService | ImplementationScope.Server;
		internal const ImplementationScope ImplementationScopeLanguageQualifierWithArg = ImplementationScope.InternalService | ImplementationScope.Server;
		internal const ImplementationScope ImplementationScopeWhereConstraint = ImplementationScope.InternalService | ImplementationScope.Server;
		internal const ImplementationScope ImplementationScopeObjectConstraint = ImplementationScope.InternalService | ImplementationScope.Server;
		internal const ImplementationScope ImplementationScopeDataSegregation = ImplementationScope.Server;
		internal const ImplementationScope ImplementScopeRegularExpression = ImplementationScope.InternalService | ImplementationScope.Server | ImplementationScope.Browser;
		internal const ImplementationScope ImplementationScopeBitwiseShift = ImplementationScope.InternalService | ImplementationScope.Server | ImplementationScope.Browser;

		/// <summary>
		/// DesignerVisibilityAll and the FunctionInfo default leave out Ldap and LinqServerFilter.
		/// HasDesignerVisibility on those bits is therefore false unless an entry sets them
		/// explicitly.
		/// </summary>
		[Flags]
		public enum DesignerVisibility : short
		{
			None = 0,
			RuleEditor = 1 << 0,
			ActionEditor = 1 << 1,
			Search = 1 << 2,
			DataSegregation = 1 << 3,
			Reports = 1 << 4,
			Ldap = 1 << 5,
			LinqServerFilter = 1 << 6,
		}

		internal const DesignerVisibility DesignerVisibilityAll = DesignerVisibility.RuleEditor | DesignerVisibility.ActionEditor | DesignerVisibility.Search | DesignerVisibility.DataSegregation | DesignerVisibility.Reports;

		/// <summary>
		/// Within ValidateConstruct, only DeferredActions is read: it rejects the function in
		/// before-save, required and validation business rules even when Server is present.
		/// </summary>
		[Flags]
		public enum ImplementationRestrictions : short
		{
			None = 0,
			UserRequired = 1 << 0,
			DeferredActions = 1 << 1,
		}

		/// <summary>
		/// AfterSave makes calculation rules require Sql. Always makes them warn when Browser is
		/// missing.
		/// </summary>
		public enum CalculationRuleCondition
		{
			Always,
			BeforeSave,
			AfterSave
		}

		/// <summary>
		/// ValidateConstruct branches on seven of these: InitializationRule, BeforeSaveRule,
		/// RequiredRule, ValidationRule, ReadOnlyRule, EditingRule and CalculationRule. The
		/// remaining values get no rule-specific checks.
		/// </summary>
		public enum BusinessRuleType
		{
			InitializationRule,
			CalculationRule,
			EditingRule,
			ReadOnlyRule,
			RequiredRule,
			BeforeSaveRule,
			ValidationRule,
			AutoFill,
			BeforeSave,
			Calculate,
			Default,
			IsMandatory,
			ReadOnly,
		}

		/// <summary>
		/// Picks between the server checks (InternalService and Server) and the UI check (Browser)
		/// in the QuickAction context.
		/// </summary>
		public enum QuickActionType
		{
			ServerAction,
			UIAction
		}


		internal delegate object Combine(object a, object b);
		public delegate object SpecialEvalImplementation(object a, object b, IExpressionEvalContext ec);

		/// <summary>
		/// Returns whether the arguments are acceptable and can report a message through the ref
		/// errorMsg.
		/// </summary>
		public delegate Boolean FunctionValidatorDelegate(object[] args, ref string errorMsg,
	ISessionContext context);
		#endregion

		#region Function validation

		/// <summary>
		/// Passes "function" as the kind word and the function's name as the description, so
		/// messages read "The function Name ...".
		/// </summary>
		public static void ValidateFunction(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node,
			ExpressionStatus.Status status, FunctionInfo functionInfo)
		{
			ValidateConstruct(node, "function", functionInfo.Name, status,
				functionInfo.Scope, functionInfo.Restrictions, functionInfo.Deprecation, functionInfo.Notes);
		}

		/// <summary>
		/// Works in two phases. It first collects FunctionValidationCondition values from
		/// deprecation and from the context in status, and then turns each one into an error or a
		/// warning on node. A scope that fits the context adds nothing, leaving status unchanged.
		/// </summary>
		public static void ValidateConstruct(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, string what, string description,
            ExpressionStatus.Status status, ImplementationScope scope, ImplementationRestrictions restrictions = ImplementationRestrictions.None,
			FunctionInfo.DeprecationStatus deprecation = FunctionInfo.DeprecationStatus.NotDeprecated, string deprecationNotes = null)
		{
			var results = new List<FunctionValidationCondition>();
			// The deprecation conditions are added before any context condition, so their messages
			// always come first.
			if (deprecation == FunctionInfo.DeprecationStatus.WillBeDeprecated) results.Add(FunctionValidationCondition.SoftDeprecatedWarning);
			if (deprecation == FunctionInfo.DeprecationStatus.IsDeprecated) results.Add(FunctionValidationCondition.Deprecated);

			switch (status.functionEvalContext)
			{
				case EvalContext.Any:
					// Needs an exact match. Example: scope InternalService|Server differs from the
					// full set, so it gets NotSupportedInAllScopes.
					if (scope != ImplementationScopeAll) results.Add(FunctionValidationCondition.NotSupportedInAllScopes);
					break;
				case EvalContext.DataSegregation:
					// Needs both Server and Sql. The else-if means at most one condition is added,
					// even when both bits are missing.
					if ((scope & ImplementationScope.Server) != ImplementationScope.Server)
						results.Add(FunctionValidationCondition.NotSupportedInObjectPermissions);
					else if ((scope & ImplementationScope.Sql) != ImplementationScope.Sql)
						results.Add(FunctionValidationCondition.NotSupportedInObjectPermissions);
					break;
				case EvalContext.QuickAction:
					switch (status.quickActionType)
					{
						// A missing InternalService bit is only a warning and a missing Server bit
						// is an error. Both can be added for the same function. Any
						// quickActionType other than these two cases adds nothing.
						case QuickActionType.ServerAction:
							if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService)
								results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
							if ((scope & ImplementationScope.Server) != ImplementationScope.Server)
								results.Add(FunctionValidationCondition.NotSupportedInQuickActions);
							break;
						case QuickActionType.UIAction:
							if ((scope & ImplementationScope.Browser) != ImplementationScope.Browser)
								results.Add(FunctionValidationCondition.NotSupportedInUIQuickAction);
							break;
					}
					break;
				case EvalContext.Report:
					// Reports only warn about services. No scope bit causes an error here.
					if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
					break;
				case EvalContext.Search:
					if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
					if ((scope & ImplementationScope.Server) != ImplementationScope.Server) results.Add(FunctionValidationCondition.NotSupportedInSearch);
					break;
				case EvalContext.SearchInSql:
					// Sql is checked first. When it is missing, the error replaces the services
					// warning, which is only considered once Sql is present.
					if ((scope & ImplementationScope.Sql) != ImplementationScope.Sql)
						results.Add(FunctionValidationCondition.NotSupportedInSearchWithFieldRef);
					else if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService)
						results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
					break;
				case EvalContext.Filter:
					// Same Sql-first pattern as SearchInSql, with the filter-specific error.
					if ((scope & ImplementationScope.Sql) != ImplementationScope.Sql)
						results.Add(FunctionValidationCondition.NotSupportedInFilters);
					else if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService)
						results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
					break;
				case EvalContext.Client:
					if ((scope & ImplementationScope.Browser) != ImplementationScope.Browser) results.Add(FunctionValidationCondition.NotSupportedInUserInterfaceExpressions);
					break;
				case EvalContext.BusinessRule:
					var brConfig = status.businessRuleConfiguration;
					// With no rule configuration, the BusinessRule context adds no scope
					// conditions at all.
					if (brConfig != null)
					{
						switch (brConfig.RuleType)
						{
							case BusinessRuleType.InitializationRule:
								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);

								if ((scope & ImplementationScope.Server) != ImplementationScope.Server) results.Add(FunctionValidationCondition.NotSupportedInBusinessRules);
								break;

							case BusinessRuleType.BeforeSaveRule:
								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);

								// A missing Server bit or a DeferredActions restriction gives the
								// general business-rule error. The services warning is checked
								// independently, so both can appear.
								if ((scope & ImplementationScope.Server) != ImplementationScope.Server
									|| (restrictions & ImplementationRestrictions.DeferredActions) != 0) results.Add(FunctionValidationCondition.NotSupportedInBusinessRules);
								break;

							case BusinessRuleType.RequiredRule:
								// On rejection, the break leaves the rule-type switch, so the
								// Browser and services checks are skipped and only this error is
								// reported besides any deprecation.
								if ((scope & ImplementationScope.Server) != ImplementationScope.Server
									|| (restrictions & ImplementationRestrictions.DeferredActions) != 0)
								{
									results.Add(FunctionValidationCondition.NotSupportedInRequiredBusinessRules);
									break;
								}

								if ((scope & ImplementationScope.Browser) != ImplementationScope.Browser) results.Add(FunctionValidationCondition.NotSupportedInClientBusinessRules);
								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
								break;

							case BusinessRuleType.ValidationRule:
								if ((scope & ImplementationScope.Server) != ImplementationScope.Server
									|| (restrictions & ImplementationRestrictions.DeferredActions) != 0)
								{
									results.Add(FunctionValidationCondition.NotSupportedInValidationBusinessRules);
									break;
								}

								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
								break;

							case BusinessRuleType.ReadOnlyRule:
								// Read-only rules require Browser but never look at Server.
								if ((scope & ImplementationScope.Browser) != ImplementationScope.Browser) results.Add(FunctionValidationCondition.NotSupportedInReadOnlyBusinessRules);
								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
								break;

							case BusinessRuleType.EditingRule:
								// Server is required first. Only when it is present do the client
								// and services warnings apply.
								if ((scope & ImplementationScope.Server) != ImplementationScope.Server)
								{
									results.Add(FunctionValidationCondition.NotSupportedInBusinessRules);
									break;
								}

								if ((scope & ImplementationScope.Browser) != ImplementationScope.Browser) results.Add(FunctionValidationCondition.NotSupportedInClientBusinessRules);
								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);
								break;

							case BusinessRuleType.CalculationRule:
								// Example: scope InternalService|Server with AfterSave. Sql is
								// missing, so the SQL warning is added and the break skips the
								// remaining checks. The same scope with Always and no on-load
								// recalculation skips the Sql test, passes InternalService, and
								// then lacks Browser, which adds
								// NotSupportedInCalculatedFieldsOnForms.
								if ((scope & ImplementationScope.Server) != ImplementationScope.Server)
								{
									results.Add(FunctionValidationCondition.NotSupportedInBusinessRules);
									break;
								}

								// The inner if has no braces around the outer one. Its break
								// leaves the switch, so when this warning is added the services
								// and Always checks are not reached.
								if (brConfig.CalculationRuleCondition == CalculationRuleCondition.AfterSave || brConfig.CalculateAlsoOnLoad)
									if ((scope & ImplementationScope.Sql) != ImplementationScope.Sql)
									{
										results.Add(FunctionValidationCondition.NotSuportedInCalculationRuleSql);
										break;
									}

								if ((scope & ImplementationScope.InternalService) != ImplementationScope.InternalService) results.Add(FunctionValidationCondition.NotSupportedInServicesWarning);

								if (brConfig.CalculationRuleCondition == CalculationRuleCondition.Always && (scope & ImplementationScope.Browser) != ImplementationScope.Browser)
									results.Add(FunctionValidationCondition.NotSupportedInCalculatedFieldsOnForms);
								break;
						}
					}
					break;
			}

			// Examples: what "function", description "Foo" gives "function Foo"; what only gives
			// what; description only gives description; both null give "[]".
			string descriptionText = (what == null) ? ((description == null) ? "[]" : description) : ((description == null) ? what : what + " " + description);

			// Each collected condition produces exactly one message, in collection order. The case
			// decides whether it is recorded with AddError or AddWarning.
			foreach (FunctionValidationCondition functionValidationCondition in results)
			{
				switch (functionValidationCondition)
				{
					case FunctionValidationCondition.Deprecated:
						status.AddError(node, S._S("The {0} is deprecated. {1}", descriptionText, deprecationNotes));
						break;
					case FunctionValidationCondition.SoftDeprecatedWarning:
						status.AddWarning(node, S._S("The {0} will be deprecated in a future release. {1}", descriptionText, deprecationNotes));
						break;
					case FunctionValidationCondition.NotSupportedInAllScopes:
						status.AddError(node, S._S("The {0} is not supported in all execution scopes.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInObjectPermissions:
						status.AddError(node, S._S("The {0} is not supported in object permission expressions.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInServicesWarning:
						status.AddWarning(node, S._S("The {0} is not supported in services such as workflow and escalation.  This matters only if this expression is evaluated by such services.", descriptionText));
						break;
					case FunctionValidationCondition.NotSuportedInCalculationRuleSql:
						status.AddWarning(node, S._S("The {0} is not fully supported in calculation rules that have a Condition of After Save or that have the Also Recalculate on Load option selected.  It may fail if the rule's field is used in a grid, form, or saved search.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInSearchWithFieldRef:
						status.AddError(node, S._S("The {0} is not supported in search expressions that have a reference to any field.", descriptionText, description));
						break;
					case FunctionValidationCondition.NotSupportedInFilters:
						status.AddError(node, S._S("The {0} is not supported in filters and constraints.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInSQLWarning:
						status.AddWarning(node, S._S("The {0} is not supported object permission expressions.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInBusinessRules:
						status.AddError(node, S._S("The {0} is not supported in initialization, editing, calculation, and before save business rules.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInSearch:
						status.AddError(node, S._S("The {0} is search expressions.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInBusinessRulesWarning:
						status.AddWarning(node, S._S("The {0} is not supported in any kind of business rule.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInUserInterfaceExpressions:
						status.AddError(node, S._S("The {0} is not supported in user interface expressions, such as visibility and style rules in forms, grids, layouts, and toolbars.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInCalculatedFieldsOnForms:
						status.AddWarning(node, S._S("The {0} is not supported in calculation business rules if the calculated field is referenced by any user interface control or expression.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInValidationBusinessRules:
						status.AddError(node, S._S("The {0} is not supported in validation business rules.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInRequiredBusinessRules:
						status.AddError(node, S._S("The {0} is not supported in required business rules.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInClientBusinessRules:
						status.AddWarning(node, S._S("The {0} is not supported in editing and required business rules if the rule's field appears on a form or is triggered by another such rule.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInReadOnlyBusinessRules:
						status.AddError(node, S._S("The {0} is not supported in read-only business rules.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInQuickActions:
						status.AddError(node, S._S("The {0} is not supported in quick actions.", descriptionText));
						break;
					case FunctionValidationCondition.NotSupportedInUIQuickAction:
						status.AddError(node, S._S("The {0} is not supported in the UI quick action.", descriptionText));
						break;
				}
			}
		}

		/// <summary>
		/// Private intermediate results of ValidateConstruct. Only the message switch gives them
		/// meaning.
		/// </summary>
		private enum FunctionValidationCondition
		{
			NoErrors = 0,
			Deprecated,
			SoftDeprecatedWarning,
			NotSupportedInAllScopes,
			NotSupportedInObjectPermissions,
			NotSupportedInSearchWithFieldRef,
			NotSuportedInCalculationRuleSql,
			NotSupportedInSQLWarning,
			NotSupportedInServicesWarning,
			NotSupportedInUserInterfaceExpressions,
			NotSupportedInCalculatedFieldsOnForms,
			NotSupportedInClientBusinessRules,
			NotSupportedInReadOnlyBusinessRules,
			NotSupportedInQuickActions,
			NotSupportedInBusinessRules,
			NotSupportedInSearch,
			NotSupportedInBusinessRulesWarning,
			NotSupportedInUIQuickAction,
			NotSupportedInValidationBusinessRules,
			NotSupportedInRequiredBusinessRules,
			NotSupportedInFilters
		}

		#endregion

		#region Function lookup

		// Find means look through the list of functions and find it.

		public static FunctionInfo FindFunction(string functionName, bool includeHiddenFunctions = false)
		{
			// Passes straight to ExpressionFunctionImpl. includeHiddenFunctions is forwarded
			// unchanged.
			return DataLayer.Expressions.ExpressionFunctionImpl.FindFunction(functionName, includeHiddenFunctions);
		}

		public static Boolean IsSupportedFunction(string functionName, EvalContext context = EvalContext.Any)
		{
			// Used by EvalFunctionExpression to reject a function before its arguments are parsed.
			return Expressions.ExpressionFunctionImpl.IsSupportedFunction(functionName, context);
		}

		public static List<FunctionInfo> GetSupportedFunctions(EvalContext context = EvalContext.Any, bool checkScope = false)
		{
			// checkScope is forwarded unchanged to the implementation.
			return Expressions.ExpressionFunctionImpl.GetSupportedFunctions(context, checkScope);
		}


		// Added for supporting values like EvalContext.Client that do not exist in RuleExpressions.ExpressionContext.EvalContext

		public static List<FunctionInfo> GetSupportedFunctions(String expressionContext = null, bool checkScope = false)
		{
			// The match is exact and case-sensitive, and only eight names are mapped. Null or any
			// other string, such as "Filter" or "search", falls back to Any.
			EvalContext funcContext = EvalContext.Any;
			switch (expressionContext)
			{
				case "Search":
					funcContext = EvalContext.Search;
					break;
				case "QuickAction":
					funcContext = EvalContext.QuickAction;
					break;
				case "Report":
					funcContext = EvalContext.Report;
					break;
				case "BusinessRule":
					funcContext = EvalContext.BusinessRule;
					break;
				case "DataSegregation":
					funcContext = EvalContext.DataSegregation;
					break;
				case "InternalServices":
					funcContext = EvalContext.InternalServices;
					break;
				case "Ldap":
					funcContext = EvalContext.Ldap;
					break;
				case "Client":
					funcContext = EvalContext.Client;
					break;
			}

			// funcContext is an EvalContext, so this call resolves to the enum overload rather
			// than back to this method.
			return GetSupportedFunctions(funcContext, checkScope);
		}


		#endregion

		#region Analyzers

		/// <summary>
		/// Requires a leading "$(" and uses balancing groups to find the ")" that closes it. It is
		/// not anchored at the end. Example: "$(Foo(a,b))" gives innerExpression "Foo(a,b)". The +
		/// needs at least one character inside, so "$()" does not match.
		/// </summary>
		private static Regex _rexExpression = new Regex(@"^\$\((?<innerExpression>(?:[^()]|(?<open>\()|(?<-open>\)))+(?(open)(?!)))\)", RegexOptions.Compiled);
		/// <summary>
		/// An optional lazy prefix of $, letters, digits or underscores, followed by a balanced
		/// parenthesized group. The + means empty parentheses such as "Now()" do not match, so no
		/// args are found.
		/// </summary>
		private static Regex _rexArguments = new Regex(@"^[\$a-zA-Z0-9_]*?\((?<args>(?:[^()]|(?<open>\()|(?<-open>\)))+(?(open)(?!)))\)", RegexOptions.Compiled);
		/// <summary>
		/// A word-character name followed by balanced parentheses. The args group is repeated with
		/// *, so "Now()" still counts as a function here.
		/// </summary>
		private static Regex _rexFunction =
			new Regex(@"^(?<functionName>\w+)\((?<args>(?:[^()]|(?<open>\()|(?<-open>\)))+(?(open)(?!)))*\)", RegexOptions.Compiled);

		/// <summary>
		/// Tests whether the given expression is a function expression (does not include unwrapped constants).
		/// </summary>
		public static bool IsFunction(string expression)
		{
			// Unwraps first, so "$(Foo(1))" and "Foo(1)" both give true, while "$(abc)" gives
			// false. Null or whitespace input throws from UnwrapExpression.
			return _rexFunction.IsMatch(UnwrapExpression(expression));
		}

		/// <summary>
		/// Tests whether the given expression is a generic function expression (includes unwrapped constants).
		/// </summary>
		public static bool IsExpression(string expression)
		{
			// Does not unwrap, so a bare "Foo(1)" gives false.
			return _rexExpression.IsMatch(expression);
		}

		/// <summary>
		/// Extracts the function name from the given function expression.
		/// </summary>
		/// <remarks>
		/// Behavior on calls with constants is undefined.
		/// </remarks>
		public static string GetFunctionName(string expression)
		{
			// Example: "$(Foo(a, b))" unwraps to "Foo(a, b)" and gives "Foo". A string with no
			// call gives null.
			var m = _rexFunction.Match(UnwrapExpression(expression));
			if (!m.Success)
				return null;
			return m.Groups["functionName"].Value;
		}

		/// <summary>
		/// Extracts the function arguments from the given function expression.
		/// </summary>
		/// <remarks>
		/// Behavior on calls with constants is undefined.
		/// </remarks>
		public static string[] GetFunctionArguments(string expression)
		{
			var m = _rexArguments.Match(UnwrapExpression(expression));
			if (!m.Success)
				return null;
			// Splits on every comma, nested ones included, then strips quotes and spaces from both
			// ends. Example: "$(F(a, 'b'))" gives ["a", "b"]. "F()" does not match _rexArguments
			// and gives null.
			return m.Groups["args"].Value.Split(',').Select(a => a.Trim('\'', '"', ' ')).ToArray();
		}

		#endregion

		#region Evaluation

		/// <summary>
		/// Evaluates the given function node using the registered function implementations.
		/// </summary>
		internal static object EvalFunction(FunctionNode fn, ExpressionEvalContext ec, ExpressionEvals expressionEvals = null)
        {
			// Passes to ExpressionFunctionImpl, which holds the registered implementations.
			return Expressions.ExpressionFunctionImpl.EvalFunction(fn, ec, expressionEvals);
		}
		#endregion

        #region Wrapper functions

        // Wrapper function to expose the evaluation of functions like $(AppendList(Activity.InAdvanceRequestorApprovalMembers, CurrentUser)), used for updating recalc fields
		public static String EvalFunctionExpression(string functionExpression, ISessionContext sessionContext, IFieldResolver thisRecord = null, IFieldResolver otherRecord = null, EvalContext evalContext = EvalContext.Any)
		{
			// Only spaces and newlines are trimmed. A string that is not "$(...)" is then returned
			// as is, treated as a literal.
			functionExpression = functionExpression.Trim(new char[] { ' ', '\n' });
			if (!IsExpression(functionExpression))
				return functionExpression;

			string constant;
			// A call goes down the evaluation path. Any other wrapped content is returned as a
			// constant.
			if (IsFunction(functionExpression))			// is function?
			{
				String retVal;
				try
				{
					// check if function is supported in scope (internal service, server)
					var functionName = GetFunctionName(functionExpression);
					// Checks support in the caller's evalContext. If that fails, the message
					// depends on the FindFunction result: deprecated, unknown (null), or
					// unsupported in this context.
					if (!IsSupportedFunction(functionName: functionName, context: evalContext))
					{
						var functionInfo = FindFunction(functionName);
						// This throw sits inside the try, so the catch below re-wraps it as
						// "Evaluation of function expression ... failed: ...".
						throw new ExpressionException(
								functionInfo != null && functionInfo.Deprecation == FunctionInfo.DeprecationStatus.IsDeprecated ?
								S._E("The function '{0}' has been deprecated. {1}", functionName, functionInfo.Notes ?? String.Empty)
								: functionInfo == null ? S._E("Unknown function '{0}'.", functionName) : S._E("The function '{0}' is not supported in {1} context.", functionName, evalContext));
					}

					// get arguments
					var argArray = GetFunctionArguments(functionExpression);

					// build expression tree
					var en = new FunctionNode { FunctionName = functionName, Kind = ExpressionMetaData.NodeKind.Function, Arguments = new List<ExpressionNode>() };
					// argArray is null for empty parentheses, which leaves a function node with no
					// arguments.
					if (argArray != null)
						foreach (var arg in argArray)
						{
							// An argument holding both parentheses becomes a FunctionNode named by
							// the text before the first "(", with an empty argument list. Example:
							// "CurrentUser()" becomes a node named "CurrentUser". Any other
							// argument becomes a LiteralNode carrying the trimmed string.
							if (arg.Contains('(') && arg.Contains(')'))            // recursive function parameter case certainly not handled here
							{
								var pos = arg.IndexOf('(');
								en.Arguments.Add(new FunctionNode { Arguments = new List<ExpressionNode>(), FunctionName = arg.Substring(0, pos) });
							}
							else
								en.Arguments.Add(new ExpressionMetaData.LiteralNode { Value = arg });
						}

					// eval tree... only handled scenario at this point
					var result = ExpressionEvalContext.GetValue(new ExpressionMetaData { Tree = en }, thisRecord, otherRecord, sessionContext);
					retVal = result == null ? null : result.ToString();
				}
				catch (Exception ex)
				{
					// Every failure, including the rejections above and errors from GetValue,
					// surfaces as one ExpressionException carrying the inner message.
					throw new ExpressionException(S._E("Evaluation of function expression '{0}' failed: {1}.", functionExpression, ex.Message));
				}
				return retVal;
			}
			else
			{
				// Example: "$(42)" gives "42", and "$(NULL)" in any letter case gives null.
				constant = UnwrapExpression(functionExpression);
				if (string.IsNullOrEmpty(constant))
					return constant;
				if (constant.Equals("null", StringComparison.OrdinalIgnoreCase))
					return null;

				return constant;
			}
		}

		#endregion

		
		/// <summary>
		/// Reads the field annotated CloudUserBusinessObjectId. When that is null or empty, it
		/// falls back to the business object id held by the SaaS cached user info.
		/// </summary>
		public static string GetCurrentUserRecId(ISessionContext sessionContext, IConnection conn = null)
		{
			String retVal = (String)DataLayer.Security.Authorization.GetCurrentUserObjectAnnotatedField(sessionContext, MetaDataDefinition.Revisions.R1.FieldAnnotationKind.CloudUserBusinessObjectId, null);
			if(String.IsNullOrEmpty(retVal))
				return DataLayer.Security.SaaS.AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectId(sessionContext);
			return retVal;
		}
		/// <summary>
		/// Casts the annotated field to string, so a value of another type would throw
		/// InvalidCastException.
		/// </summary>
		public static string GetCurrentUserDisplayName(ISessionContext ec, IConnection conn)
		{
			return (string)DataLayer.Security.Authorization.GetCurrentUserObjectAnnotatedField(ec, MetaDataDefinition.Revisions.R1.FieldAnnotationKind.UserBusinessObjectDisplayName, null);
		}
		/// <summary>
		/// Reads the field carrying the UserBusinessObject annotation and casts it to string.
		/// </summary>
		public static string GetCurrentUserEmail(ISessionContext ec, IConnection conn)
		{
			return (string)DataLayer.Security.Authorization.GetCurrentUserObjectAnnotatedField(ec, MetaDataDefinition.Revisions.R1.FieldAnnotationKind.UserBusinessObject, null);
		}


		#region Expression handling
	
		/// <summary>
		/// Already-wrapped input is returned unchanged, so calling this twice has the same effect
		/// as once. Example: "Foo(1)" becomes "$(Foo(1))". Because the regex is not anchored at the
		/// end, "$(a) + b" also counts as wrapped.
		/// </summary>
		internal static string WrapExpression(string expression)
		{
			if (!_rexExpression.IsMatch(expression))
				return "$(" + expression + ")";
			return expression;
		}

		/// <summary>
		/// Throws for null, empty or whitespace input. Input that is not wrapped comes back
		/// unchanged, and "$(a)" gives "a". Any text after the closing ")" is dropped.
		/// </summary>
		internal static string UnwrapExpression(string expression)
		{
			if (string.IsNullOrWhiteSpace(expression))
				throw new ArgumentNullException("expression");

			var m = _rexExpression.Match(expression);
			if (!m.Success)
				return expression;
			return m.Groups["innerExpression"].Value;
		}

		#endregion

	}
}
