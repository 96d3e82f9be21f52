/*
 * Supplies the pieces that describe and register expression functions. FunctionImpl describes one
 * function: its evaluator, its result and per-argument SignatureType slots, its category,
 * visibility and scope. SignatureType describes one argument or result slot. FunctionDictionary is
 * a case-insensitive map from name to function. Most FunctionImpl constructors chain into one
 * master constructor, which expands a min/max argument count into the ArgumentTypes list; Validate
 * later recomputes the counts from that list and requires them to agree. Small helpers cover
 * clamped substrings, regex replacement, number and boolean conversion, and constant-valued
 * evaluators.
 */
using DataLayer.Cache;
using DataLayer.ContextObjects;
using DataLayer.Extensions;
using DataLayer.MiscWebFuncs;
using DataLayer.SubSystems.Expressions.Functions.Table;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using MetaDataDefinition.Interface;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.DataCore;
using ServiceManager.Logging;
using ServiceManager.MetaDataObjects;
using ServiceManager.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DataLayer.SubSystems.Expressions;
using DataLayer.SessionContext;
using DataLayer.Expressions;
using DataLayer.Expressions.Constants;

namespace DataLayer.Expressions
{
   public static partial class ExpressionFunctionImpl
   {
      /// <summary>
      /// Returns null for null or empty input, and otherwise never throws for an out-of-range start
      /// or length. A negative start counts back from the end, then the start is clamped to
      /// 0..Length and the length to what remains. For "abcdef", start -2, length 5: start becomes
      /// 4 and the length min(2, 5) = 2, giving "ef". A start of -10 becomes -4 and clamps to 0,
      /// and a negative length clamps to 0 and gives "".
      /// </summary>
      private static string GetSubstring0(string inputText, int startPosition, int? length = null)
      {
         if (string.IsNullOrEmpty(inputText))
         {
            return null;
         }

         // If requested start position is negative then get start position from end of the string.
         if (startPosition < 0)
         {
            startPosition = inputText.Length + startPosition;
         }

         // Adjust requested start position to be within the string
         var boundedStartPosition = Math.Min(inputText.Length, Math.Max(0, startPosition));

         if (!length.HasValue)
         {
            return inputText.Substring(boundedStartPosition);
         }

         // Adjust requested length to be within the string
         var boundedLength = Math.Max(0, Math.Min(inputText.Length - boundedStartPosition, length.Value));

         return inputText.Substring(boundedStartPosition, boundedLength);
      }

      /// <summary>
      /// Null input yields null instead of reaching Regex.Replace. The third argument is the
      /// replacement text, so substitutions such as $1 in it are expanded by Regex.Replace.
      /// </summary>
      private static string ReplaceRegex(string inputText, Regex regex, string pattern)
      {
         if (inputText == null)
         {
            return null;
         }

         return regex.Replace(inputText, pattern);
      }

      private static object GetNumberValue(object inputValue, ExpressionEvalContext ec)
      {
         // The number conversion receives a delegate that produces the session's default currency
         // rather than the currency itself; the boolean conversion below receives no such
         // delegate.
         return DBDataTypeConversion.ConvertValueToType(DBDataType.Number, inputValue, () => CurrencyController.DefaultCurrencyDelegate(ec.SessionContext), ec.SessionContext);
      }

      private static object GetBooleanValue(object inputValue, ExpressionEvalContext ec)
      {
         return DBDataTypeConversion.ConvertValueToType(DBDataType.Boolean, inputValue, null, ec.SessionContext);
      }

      /// <summary>
      /// Turns a fixed value into an Eval delegate that ignores its arguments and context. The
      /// value is captured once, when v is called.
      /// </summary>
      private static Func<object[], ExpressionEvalContext, object> v(object value)
      {
         return (args, ec) => value;
      }

      /// <summary>
      /// Describes one argument or result slot. The implicit conversion lets a bare
      /// HEATExpressionType stand wherever a SignatureType is expected. Each static property builds
      /// a fresh instance on every read, so changing one returned object does not affect later
      /// reads.
      /// </summary>
      public class SignatureType
      {
         public string Name;
         /// <summary>
         /// Carried along with the slot and copied into each slot the master constructor creates.
         /// </summary>
         public Func<ExpressionNode, IList<TypedValue>, TypeDescriptor, Status, TypedValue> TypeFunc;
         public TypeDescriptor Type = TypeDescriptor.Any;
         public bool Optional;
         public bool Repeats;
         public bool RequireConstant;

         public static implicit operator SignatureType(HEATExpressionType type)
         {
            return new SignatureType { Type = new TypeDescriptor(type) };
         }

         /// <summary>
         /// String and Decimal map to Text and Number; Object and Unknown both map to Any.
         /// </summary>
         public static SignatureType String => HEATExpressionType.Text;
         public static SignatureType Decimal => HEATExpressionType.Number;
         public static SignatureType Object => HEATExpressionType.Any;
         public static SignatureType Unknown => HEATExpressionType.Any;
      }

      /// <summary>
      /// Flat view of one argument slot for callers: Required is the inverse of the slot's
      /// Optional, and Type is the name of its expression type.
      /// </summary>
      public class ArgumentDetails
      {
         public string Name { get; set; }
         public bool Required { get; set; }
         public string Type { get; set; }

      }

      /// <summary>
      /// Describes one callable expression function. Eval receives the evaluated arguments and the
      /// evaluation context and returns the result. The constructor chosen decides which delegates,
      /// flags and categories are filled in.
      /// </summary>
      public class FunctionImpl : ExpressionFunction.FunctionInfo
      {
         public Func<object[], ExpressionEvalContext, object> Eval;
         public Func<IReadOnlyList<IExpressionNode>, ISessionContext, object> PreEval = null;
         public SignatureType ResultExpressionType = null;
         public List<SignatureType> ArgumentTypes = null;
         public Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> CheckFunc;
         public Func<IReadOnlyList<IExpressionNode>, ISessionContext, IReadOnlyList<IExpressionNode>> SqlArgs;

         /// <summary>
         /// Built anew on every read from ArgumentTypes, and null when ArgumentTypes is null.
         /// </summary>
         public List<ArgumentDetails> ArgumentBasicDetails => ArgumentTypes?.Select(x => new ArgumentDetails() { Name = x.Name, Type = x.Type.ExpressionType.ToString(), Required = !x.Optional }).ToList();


         public SQLFunction SqlFunction;
         public bool IsStatic;
         /// <summary>
         /// Defaults to true. Only the special-implementation constructor changes it, and only when
         /// given a known tri-state.
         /// </summary>
         public bool PureFunction = true;
         public string InternalCategory;
         public string[] Keywords;
         public Action<TestExtensionArguments, FunctionImpl> TestExtension;

         public FunctionImpl()
         {
         }

         /// <summary>
         /// The chained call sets Visibility to None, and this body then replaces it with
         /// DesignerVisibilityAll. Scope stays Server, and no Eval is assigned here.
         /// </summary>
         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, string notes)
            : this(resultType, minArgs, maxArgs, check, signature, notes, null, null, false, null, ExpressionFunction.DesignerVisibility.None, ExpressionFunction.ImplementationScope.Server)
         {
            // Runs after the master constructor, so it overrides the None visibility passed down
            // the chain.
            Visibility = ExpressionFunction.DesignerVisibilityAll;
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, string internalCategory, string category, ExpressionFunction.DesignerVisibility visibility)
            : this(resultType, minArgs, maxArgs, null, null, (string)null, internalCategory, category, false, null, visibility, ExpressionFunction.ImplementationScopeAll)
         {
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, string internalCategory, string category, ExpressionFunction.DesignerVisibility visibility, ExpressionFunction.ImplementationScope scope)
            : this(resultType, minArgs, maxArgs, null, null, (string)null, internalCategory, category, false, null, visibility, scope)
         {
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<object[], ExpressionEvalContext, object> eval, string internalCategory, string category, bool isStatic)
            : this(resultType, minArgs, maxArgs, null, null, (string)null, internalCategory, category, isStatic, null, ExpressionFunction.DesignerVisibilityAll, ExpressionFunction.ImplementationScopeAll)
         {
            Eval = eval;
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, Func<object[], ExpressionEvalContext, object> eval, string internalCategory, string category, string[] keywords = null)
            : this(resultType, minArgs, maxArgs, check, signature, (string)null, internalCategory, category, false, keywords, ExpressionFunction.DesignerVisibilityAll, ExpressionFunction.ImplementationScopeAll)
         {
            Eval = eval;
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, string notes, string internalCategory, string category, ExpressionFunction.DesignerVisibility visibility)
            : this(resultType, minArgs, maxArgs, check, signature, notes, internalCategory, category, false, null, visibility, ExpressionFunction.ImplementationScopeAll)
         {
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, Func<object[], ExpressionEvalContext, object> eval, string internalCategory, string category, bool isStatic, ExpressionFunction.DesignerVisibility visibility)
            : this(resultType, minArgs, maxArgs, check, signature, (string)null, internalCategory, category, isStatic, null, visibility, ExpressionFunction.ImplementationScopeAll)
         {
            Eval = eval;
         }

         /// <summary>
         /// Unlike its neighbours, this overload always passes isStatic as true and also stores a
         /// test extension.
         /// </summary>
         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, Func<object[], ExpressionEvalContext, object> eval, string internalCategory, string category, Action<TestExtensionArguments, FunctionImpl> testExtension, ExpressionFunction.DesignerVisibility visibility)
            : this(resultType, minArgs, maxArgs, check, signature, (string)null, internalCategory, category, true, null, visibility, ExpressionFunction.ImplementationScopeAll)
         {
            Eval = eval;
            TestExtension = testExtension;
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, Func<object[], ExpressionEvalContext, object> eval, string internalCategory, string category, bool isStatic, string[] keywords, ExpressionFunction.DesignerVisibility visibility, ExpressionFunction.ImplementationScope scope)
            : this(resultType, minArgs, maxArgs, check, signature, (string)null, internalCategory, category, isStatic, keywords, visibility, scope)
         {
            Eval = eval;
         }

         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, ExpressionFunction.SpecialEvalImplementation special, RuleVariables.TriState pure, string internalCategory, string category, string[] keywords, ExpressionFunction.DesignerVisibility visibility, ExpressionFunction.ImplementationScope scope)
            : this(resultType, minArgs, maxArgs, check, signature, (string)null, internalCategory, category, false, keywords, visibility, scope)
         {
            // The special implementation receives at most the first two arguments, with null for
            // any that are missing. Arguments beyond the second are not passed to it.
            Eval = (args, ec) => special(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null, ec);
            // Unknown leaves PureFunction at its default of true.
            if (pure != RuleVariables.TriState.Unknown)
            {
               PureFunction = pure == RuleVariables.TriState.True;
            }
         }

         /// <summary>
         /// Every slot copies the same signature, so all arguments share one name and type. The
         /// slot count is maxArgs, or, when maxArgs is negative (unbounded), max(minArgs, 1). For
         /// minArgs 1 and maxArgs 3 there are three slots, the last two optional. For minArgs 2 and
         /// maxArgs -1 there are two required slots, the last repeating. For minArgs 0 and maxArgs
         /// -1 there is one slot that is both optional and repeating.
         /// </summary>
         public FunctionImpl(TypeDescriptor resultType, int minArgs, int maxArgs, Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> check, SignatureType signature, string notes, string internalCategory, string category, bool isStatic, string[] keywords, ExpressionFunction.DesignerVisibility visibility, ExpressionFunction.ImplementationScope scope)
         {
            var argumentType = signature ?? SignatureType.Unknown;
            var count = maxArgs < 0 ? Math.Max(minArgs, 1) : maxArgs;
            ResultExpressionType = new SignatureType { Type = resultType ?? TypeDescriptor.Any };
            ArgumentTypes = new List<SignatureType>();
            for (int i = 0; i < count; i++)
            {
               ArgumentTypes.Add(new SignatureType
               {
                  Name = argumentType.Name,
                  TypeFunc = argumentType.TypeFunc,
                  Type = argumentType.Type,
                  RequireConstant = argumentType.RequireConstant,
                  Optional = i >= minArgs,
                  Repeats = maxArgs < 0 && i == count - 1
               });
            }
            MinimumArgumentCount = minArgs;
            MaximumArgumentCount = maxArgs;
            CheckFunc = check;
            Notes = notes;
            InternalCategory = internalCategory;
            // Category falls back to the internal category when none is given.
            Category = category ?? internalCategory;
            IsStatic = isStatic;
            Keywords = keywords;
            Visibility = visibility;
            Scope = scope;
         }

         /// <summary>
         /// Builds display text such as Name(T, T[, T]) ↦ R, with each type rendered by its
         /// ToString. Each optional slot opens a bracket before its comma, and all brackets close
         /// together at the end. Two optional slots therefore nest: F(T[, T[, T]]). A named slot is
         /// prefixed with "name: ", and a constant-only slot with "constant ". A repeating slot
         /// gets "...".
         /// </summary>
         public string GetSignature()
         {
            var sb = new StringBuilder();
            sb.Append(this.Name);
            sb.Append('(');
            int nDepth = 0;
            bool first = true;
            foreach (var arg in this.ArgumentTypes)
            {
               if (arg.Optional)
               {
                  sb.Append('[');
                  nDepth++;
               }
               if (first)
               {
                  first = false;
               }
               else
               {
                  sb.Append(", ");
               }

               if (!string.IsNullOrEmpty(arg.Name))
               {
                  sb.Append(arg.Name);
                  sb.Append(": ");
               }

               if (arg.RequireConstant)
               {
                  sb.Append("constant ");
               }
               sb.Append(arg.Type.ToString());
               if (arg.Repeats)
               {
                  sb.Append("...");
               }

            }
            sb.Append(']', nDepth);
            sb.Append(") ↦ ");
            if (!string.IsNullOrEmpty(this.ResultExpressionType.Name))
            {
               sb.Append(this.ResultExpressionType.Name);
               sb.Append(": ");
            }

            sb.Append(this.ResultExpressionType.Type.ToString());

            return sb.ToString();
         }

         /// <summary>
         /// Throws if the name, argument list, result type or category is missing, or if an
         /// Sql-scoped function has no SQLFunction definition. It also throws if the slot order or
         /// counts do not match MinimumArgumentCount and MaximumArgumentCount.
         /// </summary>
         public void Validate()
         {
            if (Name == null)
            {
               throw new Exception("Function has no name.  A name is required.");
            }

            if (this.ArgumentTypes == null)
            {
               throw new Exception($"Function {Name} has no ArgumentTypes list. One is required.");
            }

            if (this.ResultExpressionType == null)
            {
               throw new Exception($"Function {Name} has no ResultExpressionType. One is required.");
            }

            if (this.Category == null)
            {
               throw new Exception($"Function {Name} has no Category. One is required.");
            }

            // Scope is a flag set, so this test applies whenever the Sql flag is present, even
            // alongside other flags.
            if ((this.Scope & ExpressionFunction.ImplementationScope.Sql) == ExpressionFunction.ImplementationScope.Sql && SQLFunction.GetSQLFunction(Name) == null)
            {
               throw new Exception($"Function {Name} is marked as ImplementedInSQL but has no definition in SQLFunctions.");
            }

            bool anyOptionalSeenYet = false;
            int min = 0;
            int max = 0;
            for (int i = 0; i < this.ArgumentTypes.Count(); i++)
            {
               SignatureType arg = this.ArgumentTypes[i];

               // The flag holds the previous slot's Optional, since it is reassigned below on
               // every pass. A required slot directly after an optional one therefore throws here.
               if (anyOptionalSeenYet && !arg.Optional)
               {
                  throw new Exception($"Function {Name} has a required parameter after an optional parameter.  All optional parameters must be at the right.");
               }

               // Each plain slot adds one to the maximum, and a repeating slot sets it to -1
               // (unbounded). Required slots add one to the minimum. For Text, Number, optional
               // repeating Number the result is min 2, max -1.
               if (arg.Repeats)
               {
                  max = -1;
               }
               else
               {
                  max++;
               }

               if (!arg.Optional)
               {
                  min++;
               }

               anyOptionalSeenYet = arg.Optional;

               // A repeating flag on any slot but the last throws.
               if (arg.Repeats && i < this.ArgumentTypes.Count() - 1)
               {
                  throw new Exception($"Function {Name} has a repeating parameter after an optional parameter.  Only the rightmost parameter can be repeating.");
               }
            }

            if (this.MinimumArgumentCount != min || this.MaximumArgumentCount != max)
            {
               throw new Exception($"Function {Name} requires {MinimumArgumentCount}..{MaximumArgumentCount} arguments but the ArgumentType list indicates {min}..{max}.");
            }
         }

         /// <summary>
         /// This function returns a deprecated clone of itself
         /// </summary>
         public FunctionImpl CloneAndDeprecate()
         {
            // MemberwiseClone is shallow, so the clone shares its ArgumentTypes list,
            // SignatureType objects and delegates with the original. Only the Deprecation field
            // differs.
            var clone = (FunctionImpl)this.MemberwiseClone();
            clone.Deprecation = ExpressionFunction.FunctionInfo.DeprecationStatus.IsDeprecated;
            return clone;
         }


      }

      /// <summary>
      /// Keys are compared with OrdinalIgnoreCase, so names differing only in case refer to one
      /// entry.
      /// </summary>
      internal class FunctionDictionary : Dictionary<string, FunctionImpl>
      {
         private FunctionDictionary() : base(StringComparer.OrdinalIgnoreCase)
         {
         }

         public static FunctionDictionary Create()
         {
            var functions = new FunctionDictionary();
            functions.CheckAll();
            return functions;
         }

         /// <summary>
         /// Hides the base Add and takes effect only when called through a FunctionDictionary
         /// reference. The key is stamped as the function's Name before the duplicate check. A
         /// rejected duplicate still gets its Name overwritten, while the first registration stays
         /// in the map and no exception is raised.
         /// </summary>
         public new void Add(string key, FunctionImpl func)
         {
            func.Name = key;
            if (!ContainsKey(key))
            {
               base.Add(key, func);
            }
         }

         private void CheckAll()
         {
            this.ForEach(d => d.Value.Validate());
         }

         /// <summary>
         /// Looks in the executing assembly for types that implement T and have a public
         /// parameterless constructor, then instantiates each one. It keeps the enabled instances
         /// whose Name is not already a key in this dictionary and registers them in the shared
         /// Functions dictionary. The LINQ query is deferred, so the constructors run while ForEach
         /// enumerates it, inside the try.
         /// </summary>
         internal void AddAll<T>() where T : class, IExpressionFunction
         {
            try
            {
               var customFunctions = Assembly.GetExecutingAssembly().GetTypes()
                  .Where(type => type.GetInterfaces().Contains(typeof(T)) && type.GetConstructor(Type.EmptyTypes) != null)
                  .Select(implementingType => (T)Activator.CreateInstance(implementingType))
                  .Where(x => x.IsEnabled && !ContainsKey(x.Name));

               customFunctions.ForEach(function => ExpressionFunctionImpl.Functions.Add(function.Name, function.Implementation));
            }
            catch (Exception e)
            {
               // Failures are logged, not rethrown. A ReflectionTypeLoadException gets its own
               // error id, and any other exception gets the general one.
               var errorID = "DAT-LYR-000607";
               if (e is ReflectionTypeLoadException)
               {
                  errorID = "DAT-LYR-000606"; 
               }
               _logger.LogError(errorID, SubSystemID.ES, new LoggingContext("SystemLog"), e, null, null);
            }
         }

         /// <summary>
         /// Registers into the shared Functions dictionary by each function's own Name; Add there
         /// drops duplicates without an error.
         /// </summary>
         internal void AddMultiple(IEnumerable<IExpressionFunction> functions)
         {
            foreach (var func in functions)
            {
               Functions.Add(func.Name, func.Implementation);
            }
         }
      }

      private class AmbiguousQuickActionException : InvalidOperationException
      {
         public AmbiguousQuickActionException() : base()
         {
         }
      }
   }
}
