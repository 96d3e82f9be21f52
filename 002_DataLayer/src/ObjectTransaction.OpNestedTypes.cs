/*
 * Helper types nested in ObjectOp. RuleEvalChain holds a set of dependency fields (calculated,
 * auto-fill and relationship-push) that answers membership queries during rule evaluation. Each of
 * these types defines equality by a name plus rule name, which decides what the set treats as
 * duplicates. Two comparers order field names by their position in a dependency list. FieldValue
 * keeps the assigned, neutral, database, neutral-database and original values of a field, each
 * paired with a flag. Two enums give op states and kinds. MergeOverrideRules combines two
 * rule-override sets, and the second set wins for each key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Transaction;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataLayer
{
  /// <summary>
  /// Records object operations in a logical transaction.
  /// </summary>
  public partial class ObjectTransaction : IObjectTransaction, IDisposable
  {
    /// <summary>
    /// Supports associative and temporal access to record data for a table (to be transitioned to individual records).
    /// </summary>
    public partial class ObjectOp
    {
      internal class RuleEvalChain
      {
        /// <summary>
        /// The HashSet relies on the Equals and GetHashCode overrides of each entry type. Two
        /// CalculatedField entries with the same FieldName and RuleName but different
        /// TriggerFieldName therefore count as one entry, and the first one added is kept.
        /// </summary>
        readonly HashSet<IDependencyField> _ruleEvalChain = new HashSet<IDependencyField>();
        public void AddField(IDependencyField dependencyField)
        {
          if (!_ruleEvalChain.Contains(dependencyField))
            _ruleEvalChain.Add(dependencyField);
        }

        public bool ContainsField(IDependencyField dependencyField)
        {
          return _ruleEvalChain.Contains(dependencyField);
        }

        /// <summary>
        /// Unlike the set's own equality, this overload also compares TriggerFieldName. It matches
        /// an entry of any IDependencyField type with those three values, not only CalculatedField
        /// entries.
        /// </summary>
        public bool ContainsCalculatedField(string fieldName, string triggerFieldName, string ruleName)
        {
          return _ruleEvalChain.Any(d => d.FieldName == fieldName && d.RuleName == ruleName && d.TriggerFieldName == triggerFieldName);
        }

        /// <summary>
        /// Matches only CalculatedField entries by name, whatever their rule or trigger field.
        /// </summary>
        public bool ContainsCalculatedField(string fieldName)
        {
          return _ruleEvalChain.Any(d => d.FieldName == fieldName && d is CalculatedField);
        }

        /// <summary>
        /// Uses AutoFillField equality, which compares FieldName and RuleName. RuleName reads
        /// Rule.Name, so both instances need Rule set before this comparison runs.
        /// </summary>
        public bool ContainsAutoFillField(AutoFillField autoFillField)
        {
          return _ruleEvalChain.Any(d => d is AutoFillField && autoFillField.Equals((AutoFillField)d));
        }
      }

      /// <summary>
      /// Identity is FieldName plus RuleName. TriggerFieldName is carried along but plays no part
      /// in Equals or GetHashCode.
      /// </summary>
      class CalculatedField : IDependencyField
      {
        public string FieldName { get; set; }
        public string TriggerFieldName { get; set; }
        public string RuleName { get; set; }

        public override bool Equals(object obj)
        {
          if (ReferenceEquals(null, obj))
            return false;

          if (ReferenceEquals(this, obj))
            return true;

          // An exact runtime type check, so an instance of a derived type never equals an instance
          // of this type.
          if (obj.GetType() != GetType())
            return false;

          return Equals((CalculatedField)obj);
        }

        bool Equals(CalculatedField other)
        {
          return string.Equals(FieldName, other.FieldName) && string.Equals(RuleName, other.RuleName);
        }

        public override int GetHashCode()
        {
          unchecked
          {
            // Combines the two hashes by multiplying by 397 and XOR-ing. A null name contributes
            // 0. The block is unchecked so that an overflowing product wraps around instead of
            // throwing.
            return ((FieldName != null ? FieldName.GetHashCode() : 0) * 397) ^ (RuleName != null ? RuleName.GetHashCode() : 0);
          }
        }
      }

      /// <summary>
      /// An auto-fill rule target. Identity is FieldName plus the name of the assigned Rule. The
      /// remaining public fields carry evaluation state that Clone copies and Reset clears.
      /// </summary>
      internal class AutoFillField : IDependencyField
      {
        public string FieldName { get; set; }
        public string TriggerFieldName { get; set; }

        public string RuleName
        {
          get { return Rule.Name; }
        }

        /// <summary>
        /// Rule must be non-null before RuleName, Equals or GetHashCode is used, because RuleName
        /// dereferences it.
        /// </summary>
        public IAutoFillRule Rule;
        public IFieldResolver OtherFieldResolver;
        public bool IsFieldReferecenceTrigger;
        /// <summary>
        /// A non-null value makes IsConditionallyDirty return true. Reset clears it.
        /// </summary>
        public AutoFillField ConditionallyDirtyPredecessor;

        public bool IsConditionallyDirty
        {
          get { return ConditionallyDirtyPredecessor != null; }
        }

        public bool WasEmpty;

        public override bool Equals(object obj)
        {
          if (ReferenceEquals(null, obj))
            return false;

          if (ReferenceEquals(this, obj))
            return true;

          if (obj.GetType() != GetType())
            return false;

          return Equals((AutoFillField)obj);
        }

        bool Equals(AutoFillField other)
        {
          return string.Equals(FieldName, other.FieldName) && string.Equals(RuleName, other.RuleName);
        }

        public override int GetHashCode()
        {
          unchecked
          {
            return ((FieldName != null ? FieldName.GetHashCode() : 0) * 397) ^
                (RuleName != null ? RuleName.GetHashCode() : 0);
          }
        }

        /// <summary>
        /// A shallow copy: the Rule, OtherFieldResolver and predecessor references are shared with
        /// the original, not duplicated.
        /// </summary>
        public AutoFillField Clone()
        {
          return new AutoFillField
          {
            FieldName = FieldName,
            TriggerFieldName = TriggerFieldName,
            Rule = Rule,
            OtherFieldResolver = OtherFieldResolver,
            IsFieldReferecenceTrigger = IsFieldReferecenceTrigger,
            ConditionallyDirtyPredecessor = ConditionallyDirtyPredecessor,
            WasEmpty = WasEmpty,
          };
        }

        /// <summary>
        /// Clears only the per-evaluation state. FieldName, TriggerFieldName, Rule and
        /// IsFieldReferecenceTrigger stay as they are, so the instance keeps its identity for set
        /// lookups.
        /// </summary>
        public void Reset()
        {
          OtherFieldResolver = null;
          ConditionallyDirtyPredecessor = null;
          WasEmpty = false;
        }
      }

      /// <summary>
      /// Identity is TargetId plus RuleName. FieldName and TriggerFieldName are not part of
      /// equality, so the set holds one entry per target and rule.
      /// </summary>
      class RelationshipPushField : IDependencyField
      {
        public string FieldName { get; set; }
        public string TriggerFieldName { get; set; }
        public string RuleName { get; set; }

        public string TargetId { get; set; }

        public override bool Equals(object obj)
        {
          if (ReferenceEquals(null, obj))
            return false;

          if (ReferenceEquals(this, obj))
            return true;

          if (obj.GetType() != GetType())
            return false;

          return Equals((RelationshipPushField)obj);
        }

        bool Equals(RelationshipPushField other)
        {
          return string.Equals(TargetId, other.TargetId) && string.Equals(RuleName, other.RuleName);
        }

        public override int GetHashCode()
        {
          unchecked
          {
            return ((TargetId != null ? TargetId.GetHashCode() : 0) * 397) ^ (RuleName != null ? RuleName.GetHashCode() : 0);
          }
        }
      }

      /// <summary>
      /// Sorts field names by their index in the order list. A name missing from the list gets
      /// index -1 and sorts before every listed name. When both indexes are equal, which can only
      /// mean both names are missing, it falls back to ordinal comparison.
      /// </summary>
      public class FieldDependencyComparer : IComparer<string>
      {
        readonly List<string> _order;

        public FieldDependencyComparer(List<string> order)
        {
          _order = order;
        }

        public int Compare(string x, string y)
        {
          if (x == y) return 0;
          // IndexOf is a linear scan, so each comparison costs O(n) in the length of the order
          // list. For order [A, B]: Compare(B, A) gives 1; Compare(X, A) gives -1 vs 0, so -1;
          // Compare(X, Y) gives -1 vs -1, so ordinal order.
          var xIdx = _order.IndexOf(x);
          var yIdx = _order.IndexOf(y);
          if (xIdx == yIdx) return string.CompareOrdinal(x, y);
          return xIdx > yIdx ? 1 : -1;
        }
      }

      /// <summary>
      /// The same ranking as FieldDependencyComparer, keyed on FieldName. Two auto-fill fields with
      /// the same field name compare equal (0) even if their rules differ.
      /// </summary>
      internal class AutoFillFieldDependencyComparer : IComparer<AutoFillField>
      {
        readonly List<string> _order;

        public AutoFillFieldDependencyComparer(List<string> order)
        {
          _order = order;
        }

        public int Compare(AutoFillField x, AutoFillField y)
        {
          if (x.FieldName == y.FieldName) return 0;
          var xIdx = _order.IndexOf(x.FieldName);
          var yIdx = _order.IndexOf(y.FieldName);
          if (xIdx == yIdx) return string.CompareOrdinal(x.FieldName, y.FieldName);
          return xIdx > yIdx ? 1 : -1;
        }
      }

      /// <summary>
      /// Contains the values of a field.
      /// </summary>
      public class FieldValue
      {
        /// <summary>
        /// Each backing value has a matching Has flag, so an explicitly assigned null can be told
        /// apart from a value that was never set.
        /// </summary>
        object _current;
        object _neutral;
        object _database;
        object _neutralDatabase;
        object _original;

        internal FieldValue()
        {
        }

        /// <summary>
        /// Gets or sets the value explicitly assigned to the field in this logical transaction.
        /// Assigning a value clears the neutral value.
        /// </summary>
        public object Current
        {
          get
          {
            return _current;
          }
          set
          {
            // HasCurrentValue is never set back to false, so once a value is assigned,
            // CurrentOrDatabase always returns Current from then on, even if that value is null.
            _current = value;
            HasCurrentValue = true;

            // Drops any neutral form that belonged to the previous value. Until Neutral is set
            // again, NeutralOrDatabase returns Database, not the new Current.
            _neutral = null;
            HasNeutralValue = false;
          }
        }

        /// <summary>
        /// Gets or sets the neutral form of the assigned field value.
        /// </summary>
        public object Neutral
        {
          get
          {
            return _neutral;
          }
          // Leaves Current untouched, so the neutral form has to be assigned after Current, or the
          // Current setter will wipe it.
          set
          {
            _neutral = value;
            HasNeutralValue = true;
          }
        }

        public object Original
        {
          get
          {
            return _original;
          }
          set
          {
            _original = value;
            HasOriginalValue = true;
          }
        }

        /// <summary>
        /// Gets the field value from the database, ignoring any updates to the field value in this logical transaction.
        /// </summary>
        public object Database
        {
          get
          {
            return _database;
          }
          set
          {
            _database = value;
            HasDatabaseValue = true;

            // Mirrors the Current setter: a new database value invalidates the old neutral
            // database form.
            _neutralDatabase = null;
            HasNeutralDatabaseValue = false;
          }
        }

        /// <summary>
        /// Gets the neutral form of the field value from the database, ignoring any updates to the field value in this logical transaction.
        /// </summary>
        public object NeutralDatabase
        {
          get
          {
            return _neutralDatabase;
          }
          set
          {
            _neutralDatabase = value;
            HasNeutralDatabaseValue = true;
          }
        }

        internal bool HasCurrentValue { get; private set; }
        internal bool HasNeutralValue { get; private set; }
        internal bool HasDatabaseValue { get; private set; }
        internal bool HasNeutralDatabaseValue { get; private set; }
        internal bool HasOriginalValue { get; private set; }
        internal bool HasCurrentOrDatabaseValue { get { return (HasCurrentValue || HasDatabaseValue); } }
        internal bool HasNeutralDatabaseOrDatabaseValue { get { return (HasNeutralDatabaseValue || HasDatabaseValue); } }
        /// <summary>
        /// Each fallback getter prefers the first value whose flag is set, not the first non-null
        /// value.
        /// </summary>
        internal object CurrentOrDatabase { get { return (HasCurrentValue ? Current : Database); } }
        internal object NeutralOrDatabase { get { return (HasNeutralValue ? Neutral : Database); } }
        internal object NeutralDatabaseOrDatabase { get { return (HasNeutralDatabaseValue ? NeutralDatabase : Database); } }
      }

      internal interface IDependencyField
      {
        string FieldName { get; }
        string TriggerFieldName { get; }
        string RuleName { get; }
      }

      /// <summary>
      /// Aliases share a number with the member they equal: Uninitialized 0, Initialization 1,
      /// Initialized, Fetched, Loaded and Preprocessed 2, ServerUpdate 3, BeforeSave, PreProcessed
      /// and Ready 4, Validation 5, AfterCommit and Read 6. Ordered comparisons such as State &gt;
      /// OpState.ServerUpdate depend on this numbering.
      /// </summary>
      internal enum OpState
      {
        Uninitialized,
        Initialization,
        Initialized,
        Fetched = Initialized,
        Loaded = Initialized,
        Preprocessed = Initialized,
        ServerUpdate,
        BeforeSave,
        PreProcessed = BeforeSave,
        Ready = BeforeSave,
        Validation,
        AfterCommit,
        Read = AfterCommit,
      }

      /// <summary>
      /// Represents the type of object operation
      /// </summary>
      public enum Kind
      {
        /// <summary>
        /// Represents an object insertion
        /// </summary>
        Insert,

        /// <summary>
        /// Create and Add are aliases with the same value as Insert, so a switch on Kind cannot
        /// tell them apart.
        /// </summary>
        Create = Insert,

        Add = Insert,

        /// <summary>
        /// Represents an object update
        /// </summary>
        Update,

        /// <summary>
        /// Represents an object reference
        /// </summary>
        Refer,

        /// <summary>
        /// Represents an object deletion
        /// </summary>
        Delete,

        Unlink
      }

      internal struct FieldError
      {
        public string Name;
        public string ValidationRuleName;
        public string Message;
      }

      #region ETL customer experience support

        /// <summary>
        /// Default values start from the source list. Each form rule replaces the first entry with
        /// the same FieldName or is appended. The dictionaries are merged so form entries win per
        /// key. LastModified, ModifiedBy, OverrideKey, Revision and TableRef come from the source
        /// only.
        /// </summary>
        private IRuleOverrideMetaData MergeOverrideRules(RuleOverrideMetaData sourceRules, RuleOverrideMetaData formRules)
        {
            List<FieldOverrideRule> overrideRule = new List<FieldOverrideRule>();

            if (sourceRules.DefaultValues != null)
                overrideRule.AddRange(sourceRules.DefaultValues);
            if (formRules.DefaultValues != null)
                foreach (FieldOverrideRule fieldOverrideRule in formRules.DefaultValues)
                {
                    // FindIndex replaces only the first matching field name, so duplicate names
                    // already in the source list keep their later entries.
                    int index = overrideRule.FindIndex(fr => fr.FieldName == fieldOverrideRule.FieldName);
                    if (index >= 0)
                        overrideRule[index] = fieldOverrideRule;
                    else
                        overrideRule.Add(fieldOverrideRule);
                }

            // Merge ReadOnly
            Dictionary<string, ExpressionMetaData> readOnly = MergeDictionaries(sourceRules.ReadOnly, formRules.ReadOnly);

            // Merge ReadOnlyDisabled
            Dictionary<string, bool> readOnlyDisabled = MergeDictionaries(sourceRules.ReadOnlyDisabled, formRules.ReadOnlyDisabled);

            // Merge RegExValidationRules
            Dictionary<string, RegExValidationRule> regExValidationRules = MergeDictionaries(sourceRules.RegExValidationRules, formRules.RegExValidationRules);

            // Merge requireRules
            Dictionary<string, ExpressionMetaData> requireRules = MergeDictionaries(sourceRules.Required, formRules.Required);

            // Merge requireDisabled
            Dictionary<string, bool> requireDisabled = MergeDictionaries(sourceRules.RequiredDisabled, formRules.RequiredDisabled);

            // Merge readonly case override
            List<string> roCompleteOverride = sourceRules.ReadOnlyCompleteOverride == null ? null : new List<string>(sourceRules.ReadOnlyCompleteOverride);
            // For every key the form defines in ReadOnly, the form's complete-override list
            // decides membership in the copy of the source list. Keys the form does not define
            // keep their source membership. Both lists are dereferenced here, so they must be
            // non-null whenever formRules.ReadOnly is. Example: source [A], form ReadOnly keys {A,
            // B}, form complete [B] gives [B].
            if (formRules.ReadOnly != null)
            foreach (string key in formRules.ReadOnly.Keys)
            {
                bool isCaseOverride = formRules.ReadOnlyCompleteOverride.Contains(key);

                if (roCompleteOverride.Contains(key))
                {
                    if (!isCaseOverride)
                        roCompleteOverride.Remove(key);
                }
                else
                {
                    if (isCaseOverride)
                        roCompleteOverride.Add(key);
                }
            }


            // Merge required case override
            List<string> requiredCompleteOverride = sourceRules.RequiredCompleteOverride == null ? null : new List<string>(sourceRules.RequiredCompleteOverride);
            // Follows the same rule as the read-only block above, applied to the Required keys and
            // the required complete-override lists.
            if (formRules.Required != null)
            foreach (string key in formRules.Required.Keys)
            {
                bool isCaseOverride = formRules.RequiredCompleteOverride.Contains(key);

                if (requiredCompleteOverride.Contains(key))
                {
                    if (!isCaseOverride)
                        requiredCompleteOverride.Remove(key);
                }
                else
                {
                    if (isCaseOverride)
                        requiredCompleteOverride.Add(key);
                }
            }

          return new RuleOverrideMetaData
            {
                DefaultValues = overrideRule,

                LastModified = sourceRules.LastModified,
                ModifiedBy = sourceRules.ModifiedBy,
                OverrideKey = sourceRules.OverrideKey,
                ReadOnly = readOnly,
                ReadOnlyDisabled = readOnlyDisabled,
                RegExValidationRules = regExValidationRules,
                Required = requireRules,
                RequiredDisabled = requireDisabled,
                Revision = sourceRules.Revision,
                TableRef = sourceRules.TableRef,
                ReadOnlyCompleteOverride = roCompleteOverride,
                RequiredCompleteOverride = requiredCompleteOverride
            };
        }

        /// <summary>
        /// Copies the source into a new dictionary so that neither input is modified, then lets the
        /// overload's values overwrite matching keys. Example: source {a:1, b:2} with overload
        /// {b:3, c:4} gives {a:1, b:3, c:4}. Two null inputs give an empty dictionary.
        /// </summary>
        private static Dictionary<string, TValue> MergeDictionaries<TValue>(Dictionary<string, TValue> source, Dictionary<string, TValue> overload)
        {
            Dictionary<string, TValue> result;
            if (source != null)
                result = new Dictionary<string, TValue>(source);
            else
                result = new Dictionary<string, TValue>();
            if (overload != null)
                foreach (KeyValuePair<string, TValue> pair in overload)
                    result[pair.Key] = pair.Value;

            return result;
        }

        #endregion ETL customer experience support
    }
  }
}
