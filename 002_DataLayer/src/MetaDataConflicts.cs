/*
 * Finds and applies differences between two metadata object graphs through an accessor tree built
 * from each root. FindDifferences walks the source against the target using the source's tree,
 * then walks the target against the source using the target's tree. The second pass adds only
 * differences at paths not already reported, with its values swapped. MergeDifferencesToTarget
 * then writes source values into the target, in place, for each difference marked TakeSource or
 * Merge, replacing or combining by field kind. It throws on the first difference still Unresolved.
 */
using Mindbox.Data.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SaaS.Shared;

namespace DataLayer
{
    public static class MetaDataConflicts
    {
        /// <summary>
        /// The second pass uses the target's own tree, so paths reachable only there are reported
        /// too. Paths are matched by their GetPath string with a linear scan per difference.
        /// </summary>
        public static IEnumerable<Difference> FindDifferences(object source, object target)
        {
            RootAccessorNode tree1 = AccessorNode.ToAccessorTree(source);
            RootAccessorNode tree2 = AccessorNode.ToAccessorTree(target);

            List<Difference> diffs = new List<Difference>();
            Diff(source, target, tree1, diffs);

            List<Difference> diffsTarget = new List<Difference>();
            Diff(target, source, tree2, diffsTarget);
            foreach (var targetSourceDiff in diffsTarget)
            {
                if (!diffs.Where(d => d.Accessor.GetPath() == targetSourceDiff.Accessor.GetPath()).Any())
                {
                    // Values are swapped back so SourceValue always comes from source and
                    // TargetValue from target.
                    diffs.Add(new Difference() { SourceValue = targetSourceDiff.TargetValue, TargetValue = targetSourceDiff.SourceValue, Accessor = targetSourceDiff.Accessor });
                }
            }

            return diffs;
        }

        /// <summary>
        /// Appends differences for the node at accessor to diffs. Leaf nodes are compared by value;
        /// inner nodes diff their children into a separate list, and the node's field type then
        /// decides how those results are reported.
        /// </summary>
        static void Diff(object source, object target, AccessorNode accessor, List<Difference> diffs)
        {
            if (accessor.Children.Count == 0)
            {
                // a field of a value type (string, number, date, enum) is a leaf compared by value, as a value list is
                switch (AccessorNode.IsLeafNodeType(accessor.ClrType) ? FieldType.ValueList : accessor.FieldType)
                {
                    // Runtime types differ, so target is converted to source's type first. For
                    // example, a long 5 against an int 5 becomes an int 5 and compares equal.
                    case FieldType.ValueList:
                        if (source.GetType() != target.GetType())
                        {
                            try
                            {
                                target = Convert.ChangeType(target, source.GetType());
                            }
                            catch (InvalidCastException)
                            {
                                // Guid cannot be converted by Convert.ChangeType, so Guid and
                                // string pairs are converted by hand; other failed casts are
                                // rethrown.
                                if (target.GetType().Equals(typeof(Guid))) // Convert GUID targets to strings if the source is string
                                {
                                    target = target.ToString();
                                }
                                else if (source.GetType().Equals(typeof(Guid)) && target.GetType().Equals(typeof(string))) // Convert source GUIDs to string
                                {
                                    target = new Guid((string)target);
                                }
                                else
                                    throw;
                            }
                            catch
                            {
                                throw;
                            }

                        }

                        // Equal values, or two empty lists, produce no difference; a source list
                        // here assumes the target is also a list.
                        if (source.Equals(target) || (source is IList && ((IList)source).Count == 0 && ((IList)target).Count == 0))
                            ; // two empty lists are leaves too, and equal
                        else if (source is string)
                        { // Strings that consist only of whitespace are treated as equal
                            string stringSource = source as string;
                            string stringTarget = target as string;
                            if (stringSource != stringTarget)
                            {
                                Regex rx = new Regex(@"\s+");
                                string stringNoWhitespaceSource = rx.Replace(stringSource, "");
                                string stringNoWhitespaceTarget = rx.Replace(stringTarget, "");

                                if (stringNoWhitespaceSource == "" && stringNoWhitespaceTarget == "")
                                {
                                    // Both strings are whitespace only
                                }
                                else
                                    diffs.Add(new Difference() { SourceValue = source, TargetValue = target, Accessor = accessor });
                            }
                        }
                        else // values differ, so add to diffs
                            diffs.Add(new Difference() { SourceValue = source, TargetValue = target, Accessor = accessor });
                        break;

                    // Container kinds with no child accessors give no leaf difference.
                    case FieldType.Object:
                    case FieldType.EntityList:
                    case FieldType.EntitySet:
                    case FieldType.Dictionary:
                    case FieldType.ValueSet:
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }
            else
            {
                // Child results are gathered apart so the node's field type can decide whether to
                // pass them up, filter them or collapse them.
                List<Difference> childDiffs = new List<Difference>();

                // Diff all child fields:

                foreach (var child in accessor.Children)
                {
                    object sourceChild = child.GetValue(source);
                    object targetChild = child.GetValue(target);

                    // A value present on only one side is a difference at that child; when both
                    // are null, nothing is recorded.
                    if ((sourceChild == null && targetChild != null) || (targetChild == null && sourceChild != null))
                        childDiffs.Add(new Difference() { SourceValue = sourceChild, TargetValue = targetChild, Accessor = child });
                    else if (sourceChild != null && targetChild != null)
                        Diff(sourceChild, targetChild, child, childDiffs);
                }

                switch (accessor.FieldType)
                {
                    case FieldType.Object:
                    case FieldType.Dictionary:
                        diffs.AddRange(childDiffs);
                        break;

                    // Differences located directly on list positions are dropped in favour of a
                    // single ordering check. Deeper differences inside items are kept. Example:
                    // identities [1,2] against [2,1] give one difference for the whole list.
                    case FieldType.EntityList:
                        IList sourceList = source as IList;
                        IList targetList = target as IList;
                        // The identity member is taken from the source list's items and read on
                        // both lists; a null identity throws.
                        var identityField = AccessorNode.GetListItemIdentityFieldInfo(sourceList);
                        childDiffs.RemoveAll(d => d.Accessor.Parent == accessor); // Drop child diffs that refer directly to list positions
                        diffs.AddRange(childDiffs); // The remaining child diffs can be added
                        bool ordersIsEqual = sourceList.Count == targetList.Count;

                        // Identify a difference if the order of identity field values are unequal
                        for (int i = 0; ordersIsEqual && i < sourceList.Count; i++)
                        {
                            var identitySourceValue = identityField.GetValue(sourceList[i]);
                            var identityTargetValue = identityField.GetValue(targetList[i]);
                            if (identitySourceValue == null || identityTargetValue == null)
                                throw new ApplicationException(string.Format("Cannot have null value in identity field: {0}", accessor.GetPath()));
                            ordersIsEqual = ordersIsEqual && identitySourceValue.Equals(identityTargetValue);
                        }
                        if (!ordersIsEqual)
                            diffs.Add(new Difference() { SourceValue = source, TargetValue = target, Accessor = accessor });
                        break;

                    // For these collections, any child difference is replaced by one difference
                    // for the whole collection, and the child differences themselves are
                    // discarded.
                    case FieldType.ValueList:
                    case FieldType.ValueSet:
                    case FieldType.EntitySet:
                        if (childDiffs.Count > 0)
                            diffs.Add(new Difference() { SourceValue = source, TargetValue = target, Accessor = accessor });
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Mutates target in place, one difference at a time, reading each value from source by its
        /// accessor path. Statuses other than TakeSource, Merge and Unresolved are skipped.
        /// </summary>
        public static void MergeDifferencesToTarget(object source, object target, IEnumerable<Difference> diffs)
        {
            foreach (var diff in diffs)
            {
                if (diff.ConflictResolutionStatus == ConflictResolutionStatus.TakeSource
                    || diff.ConflictResolutionStatus == ConflictResolutionStatus.Merge)
                {
                    switch (diff.Accessor.FieldType)
                    {
                        case FieldType.Object:
                        case FieldType.Dictionary:
                            // Whole objects and dictionaries take the source value at that path.
                            diff.Accessor.SetValueFromRoot(target, diff.Accessor.GetValueFromRoot(source));
                            break;

                        case FieldType.ValueSet:
                        case FieldType.EntitySet:
                            IList sourceSetItems = (IList)diff.Accessor.GetValueFromRoot(source);
                            if (diff.ConflictResolutionStatus == ConflictResolutionStatus.TakeSource)
                            {
                                diff.Accessor.SetValueFromRoot(target, diff.Accessor.GetValueFromRoot(source));
                            }
                            else if (diff.ConflictResolutionStatus == ConflictResolutionStatus.Merge)
                            {
                                IList targetSetItems = (IList)diff.Accessor.GetValueFromRoot(target);

                                // Union keeps source items first, then target items not already
                                // present, removing duplicates by default equality. The target's
                                // own list instance is cleared and refilled rather than replaced.
                                var resultSet = sourceSetItems.Cast<object>().Union(targetSetItems.Cast<object>()).ToList();
                                targetSetItems.Clear();
                                foreach (var item in resultSet)
                                    targetSetItems.Add(item);
                            }
                            break;

                        case FieldType.ValueList:
                            IList sourceValueItems = (IList)diff.Accessor.GetValueFromRoot(source);
                            if (diff.ConflictResolutionStatus == ConflictResolutionStatus.TakeSource)
                            {
                                diff.Accessor.SetValueFromRoot(target, diff.Accessor.GetValueFromRoot(source));
                            }
                            else if (diff.ConflictResolutionStatus == ConflictResolutionStatus.Merge)
                            {
                                IList targetValueItems = (IList)diff.Accessor.GetValueFromRoot(target);

                                try
                                {
                                    // The merged values replace the contents of the target's
                                    // existing list, and a ListMergeException is rewrapped with
                                    // the accessor path.
                                    List<object> resultValues = ListMerge.MergeUnique(sourceValueItems, targetValueItems);
                                    targetValueItems.Clear();
                                    foreach (var item in resultValues)
                                        targetValueItems.Add(item);
                                }
                                catch (ListMergeException lme)
                                {
                                    throw new ApplicationException(string.Format("List merge exception at {0}", diff.Accessor.GetPath()), lme);
                                }
                            }
                            break;

                        case FieldType.EntityList:
                            IList sourceListItems = (IList)diff.Accessor.GetValueFromRoot(source);
                            if (diff.ConflictResolutionStatus == ConflictResolutionStatus.TakeSource)
                            {
                                diff.Accessor.SetValueFromRoot(target, diff.Accessor.GetValueFromRoot(source));
                            }
                            else if (diff.ConflictResolutionStatus == ConflictResolutionStatus.Merge)
                            {
                                // A missing target list is created as a new instance of the source
                                // list's runtime type.
                                IList targetListItems = (IList)diff.Accessor.GetValueFromRoot(target) ?? (IList)Activator.CreateInstance(sourceListItems.GetType());

                                var identityField = AccessorNode.GetListItemIdentityFieldInfo(sourceListItems);

                                // Both lists are reduced to their identity values using the source
                                // list's identity member, and the merge works on those values.
                                List<object> sourceListItemIdentityValues = sourceListItems.Cast<object>().Select(o => identityField.GetValue(o)).ToList();
                                List<object> targetListItemIdentityValues = targetListItems.Cast<object>().Select(o => identityField.GetValue(o)).ToList();
                                
                                try
                                {
                                    List<object> resultIdentityValues = ListMerge.MergeUnique(sourceListItemIdentityValues, targetListItemIdentityValues);

                                    List<object> resultListItems = new List<object>();
                                    foreach (var identityValue in resultIdentityValues)
                                    {
                                        // For each merged identity, the target's item is kept when
                                        // present, and the source item is used otherwise. For
                                        // example, id 7 in both lists keeps the target's object.
                                        var items = targetListItems.Cast<object>().Where(o => identityValue.Equals(identityField.GetValue(o)));
                                        if (items.Any())
                                            resultListItems.Add(items.First());
                                        else
                                            resultListItems.Add(sourceListItems.Cast<object>().Where(o => identityValue.Equals(identityField.GetValue(o))).First());
                                    }
                                    targetListItems.Clear();
                                    foreach (var item in resultListItems)
                                        targetListItems.Add(item);
                                    // Assigned back because targetListItems may be the newly
                                    // created instance.
                                    diff.Accessor.SetValueFromRoot(target, targetListItems);
                                }
                                catch (ListMergeException lme)
                                {
                                    throw new ApplicationException(string.Format("List merge exception at {0}", diff.Accessor.GetRoot().ToString()), lme);
                                }
                            }
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }
                else if (diff.ConflictResolutionStatus == ConflictResolutionStatus.Unresolved)
                {
                    // Throwing here stops the loop, but differences applied earlier stay in
                    // target.
                    throw new ApplicationException(S._S("Cannot merge conflict: \n{0}", diff.ToString()));
                }
            }
        }
    }
}
