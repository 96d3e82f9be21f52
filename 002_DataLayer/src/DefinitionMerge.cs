/*
 * Performs a three-way merge of an object graph against a diff taken elsewhere, first classifying
 * each change and later writing the classification into a target. ProduceResult walks a
 * DictionaryDiff next to the current object, viewed as a sorted name-to-value dictionary, so
 * IDictionary instances and plain classes share one path. Each entry becomes resolved,
 * conflicting, or a nested dictionary or list merge that recurses. ApplyResult replays that result
 * onto a target, recursing the same way through ApplyDictionaryResult and ApplyListResult. A
 * single Trace is shared by all levels: each step pushes its key before descending and pops it in
 * a finally block, so exceptions carry the current location and siblings see a balanced path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using SaaS.Shared;
using static DataLayer.DefinitionCompare;

namespace DataLayer;

/// <summary>
/// Holds no state of its own; working state travels through the Trace argument and the ref
/// hasConflicts flag passed down the recursion.
/// </summary>
public static class DefinitionMerge
{
    /// <summary>
    /// hasConflicts starts false and is only ever set to true by the calls below, so on return it
    /// tells whether any level, including nested dictionaries and list items, recorded a conflict.
    /// A null diff gives a null result.
    /// </summary>
    public static DictionaryMergeResult ProduceResult(object current, DictionaryDiff diff, out bool hasConflicts)
    {
        // The path starts empty, so element names pushed during recursion describe a location
        // relative to current.
        Trace trace = new() { NewToplevelType = current.GetType().FullName, Path = [] };
        hasConflicts = false;
        return ProduceDictionaryMerge(current, diff, trace, ref hasConflicts);
    }

    /// <summary>
    /// Mutates target in place. List entries in the result refer to old indexes of the lists seen
    /// when the result was produced, so target must have the same shape as that object.
    /// </summary>
    public static void ApplyResult(object target, DictionaryMergeResult mergeResult)
    {
        Trace trace = new() { NewToplevelType = target.GetType().FullName, Path = [] };
        ApplyDictionaryResult(target, mergeResult, trace);
    }

    /// <summary>
    /// Example: a diff adding x=5 gives a resolved Add when current lacks x, no entry when current
    /// already has x=5, and a conflict when current has x=7.
    /// </summary>
    private static DictionaryMergeResult ProduceDictionaryMerge(object current
        , DictionaryDiff                                               diff
        , Trace                                                        trace
        , ref bool                                                     hasConflicts)
    {
        if (diff == null)
        {
            // A null diff gives a null result rather than an empty one.
            return null;
        }
        // Class members and dictionary entries become name-keyed entries, so each diff key is
        // looked up the same way.
        SortedDictionary<string, object> currentDict = ObjectToSortedDictionary(current);
        DictionaryMergeResult            result      = new();
        foreach (KeyValuePair<string, DictionaryDiff.ElementDiff> kvp in diff)
        {
            object elementValue = null;
            bool   hasElement   = currentDict.TryGetValue(kvp.Key, out elementValue);
            // Add and Delete are decided here directly. Every change op goes to
            // ProduceElementMerge unless the key is missing. Deleting a key that is already absent
            // records nothing.
            if (kvp.Value.Op == DictionaryDiff.ElementOp.Add)
            {
                // Additition: if target dictionary does not contain the element, add this element. If dictionary
                // contains the same element, this means there's a conflict.
                if (hasElement)
                {
                    // A null result from CompareElements means the values are equal. Equal values
                    // mean both sides made the same addition, so no entry is recorded and apply
                    // leaves the key alone.
                    if (CompareElements(elementValue, kvp.Value.NewValue, trace, kvp.Key) != null)
                    {
                        result.Add(kvp.Key, new DictionaryMergeResult.ElementMergeResult
                            {
                                State        = DictionaryMergeResult.ElementState.UnitConflict
                              , ThereOp      = DictionaryDiff.ElementOp.Add
                              , HereOp       = DictionaryDiff.ElementOp.Add
                              , NewValue     = kvp.Value.NewValue
                              , CurrentValue = elementValue
                            });
                        hasConflicts = true;
                    }
                }
                else
                {
                    result.Add(kvp.Key, new DictionaryMergeResult.ElementMergeResult
                        {
                            State    = DictionaryMergeResult.ElementState.UnitResolved
                          , ThereOp  = DictionaryDiff.ElementOp.Add
                          , NewValue = kvp.Value.NewValue
                        });
                }
            }
            else if (kvp.Value.Op == DictionaryDiff.ElementOp.Delete)
            {
                // Deletion: if dictionary does not have the element, do nothing. If the dictionary
                // has the element, make sure it is the same as OldValue. If it is changed, it's
                // a conflict
                if (hasElement)
                {
                    // The delete is compared with OldValue: it only resolves if the element is
                    // still what it was when the diff was taken.
                    if (CompareElements(elementValue, kvp.Value.OldValue, trace, kvp.Key) != null)
                    {
                        result.Add(kvp.Key, new DictionaryMergeResult.ElementMergeResult
                            {
                                State        = DictionaryMergeResult.ElementState.UnitConflict
                              , ThereOp      = DictionaryDiff.ElementOp.Delete
                              , HereOp       = DictionaryDiff.ElementOp.UnitChange
                              , OldValue     = kvp.Value.OldValue
                              , CurrentValue = elementValue
                            });
                        hasConflicts = true;
                    }
                    else
                    {
                        // Apply removes the key from a dictionary but throws for a plain class,
                        // because class members cannot be removed.
                        result.Add(kvp.Key, new DictionaryMergeResult.ElementMergeResult
                            {
                                State        = DictionaryMergeResult.ElementState.UnitResolved
                              , ThereOp      = DictionaryDiff.ElementOp.Delete
                              , CurrentValue = elementValue
                            });
                    }
                }
            }
            else
            {
                // ChangedUnit, ChangedWhole, or Dict, or List
                if (!hasElement)
                {
                    // If dictionary doesn't have the element, it's a conflict, unless it's a deletion
                    result.Add(kvp.Key, new DictionaryMergeResult.ElementMergeResult
                        {
                            State    = DictionaryMergeResult.ElementState.UnitConflict
                          , ThereOp  = DictionaryDiff.ElementOp.UnitChange
                          , HereOp   = DictionaryDiff.ElementOp.Delete
                          , OldValue = kvp.Value.OldValue
                          , NewValue = kvp.Value.NewValue
                        });
                    hasConflicts = true;
                }
                else
                {
                    // ProduceElementMerge makes the per-op decision for an element present on both
                    // sides, including recursion into nested dictionaries or lists. It may also
                    // set hasConflicts.
                    result.Add(kvp.Key, ProduceElementMerge(elementValue, kvp.Value, trace, kvp.Key, ref hasConflicts));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// ThereOp and NewValue are copied from the diff first. For nested merges NewValue is then
    /// replaced by the nested merge result, so what NewValue holds depends on State.
    /// </summary>
    private static DictionaryMergeResult.ElementMergeResult ProduceElementMerge(object                      currentValue
        , DictionaryDiff.ElementDiff kvp
        , Trace                      trace
        , string                     elementName
        , ref bool                   hasConflicts)
    {
        DictionaryMergeResult.ElementMergeResult result = new()
            { ThereOp = kvp.Op, NewValue = kvp.NewValue };
        switch (kvp.Op)
        {
            case DictionaryDiff.ElementOp.UnitChange:
            case DictionaryDiff.ElementOp.TotalChange:
                // If current value is the same as old value, no further actions required
                if (CompareElements(currentValue, kvp.OldValue, trace, elementName) == null)
                {
                    // Current still equals the old value, so the change applies cleanly and apply
                    // writes NewValue.
                    result.State = DictionaryMergeResult.ElementState.UnitResolved;
                }
                // If current value is the same as new value, no further actions required
                else if (CompareElements(currentValue, kvp.NewValue, trace, elementName) == null)
                {
                    // Both sides made the same change. Apply writes the same value again.
                    result.State = DictionaryMergeResult.ElementState.UnitResolved;
                }
                else
                {
                    // Both sides changed the value differently, so the old, current and new values
                    // are all kept for resolution.
                    result.State        = DictionaryMergeResult.ElementState.UnitConflict;
                    result.HereOp       = DictionaryDiff.ElementOp.UnitChange;
                    result.CurrentValue = currentValue;
                    result.OldValue     = kvp.OldValue;
                    hasConflicts        = true;
                }
                break;
            case DictionaryDiff.ElementOp.DictionaryChange:
                // Check if the element is a dictionary or a non builtin class. Note that DictionaryDiff
                // is only build for collection types and for classes, so if  type of NewValue is
                // DictionaryDiff, currentValue must also be a dictionary or class, unless there is a
                // bug in the code.
                if (currentValue != null && (currentValue is IDictionary || currentValue.GetType().IsClass &&
                                                                         !IsUnitType(currentValue.GetType())))
                {
                    // The key is pushed before recursing so that errors in the nested merge report
                    // the full path. The finally pops it even when an exception escapes, which
                    // keeps the shared Path correct for later keys.
                    trace.Path.Add(elementName);
                    try
                    {
                        result.State = DictionaryMergeResult.ElementState.DictionaryMerge;
                        result.NewValue =
                            ProduceDictionaryMerge(currentValue, kvp.NewValue as DictionaryDiff, trace, ref hasConflicts);
                    }
                    finally
                    {
                        trace.Path.RemoveAt(trace.Path.Count - 1);
                    }
                }
                else
                {
                    // A null or unit-type current value cannot take a structural diff, so the
                    // whole element is a conflict.
                    result.State        = DictionaryMergeResult.ElementState.UnitConflict;
                    result.HereOp       = DictionaryDiff.ElementOp.UnitChange;
                    result.CurrentValue = currentValue;
                    result.OldValue     = kvp.OldValue;
                    hasConflicts        = true;
                }
                break;
            case DictionaryDiff.ElementOp.ListChange:
            {
                // If we got list diff then target element value must by of IList<T> type, and
                // element count, as well as T  in target must match count and type in list diff
                Type listElementType = null;
                // IsList also returns the item type, which is checked against the diff below.
                if (currentValue != null && ReflectionUtils.IsList(currentValue.GetType(), out listElementType))
                {
                    IList   currentList = currentValue as IList;
                    ListDiff listDiff    = kvp.NewValue as ListDiff;
                    // A list diff is index-based, so it is only applied when the current list has
                    // the length and item type the diff was taken from. For example, a diff taken
                    // from 3 items against a current list of 4 makes the whole list a conflict.
                    if (currentList.Count != listDiff.OldListSize || listDiff.ElementTypeName != listElementType.FullName)
                    {
                        result.State        = DictionaryMergeResult.ElementState.UnitConflict;
                        result.HereOp       = DictionaryDiff.ElementOp.UnitChange;
                        result.CurrentValue = currentValue;
                        result.OldValue     = kvp.OldValue;
                        hasConflicts        = true;
                    }
                    else
                    {
                        trace.Path.Add(elementName);
                        try
                        {
                            result.State = DictionaryMergeResult.ElementState.ListMerge;
                            result.NewValue = ProduceListMerge(currentList, listElementType, listDiff, trace
                                , ref hasConflicts);
                        }
                        finally
                        {
                            trace.Path.RemoveAt(trace.Path.Count - 1);
                        }
                    }
                }
                else
                {
                    // Current is null or not a list, so the list diff cannot be applied to it.
                    result.State        = DictionaryMergeResult.ElementState.UnitConflict;
                    result.HereOp       = DictionaryDiff.ElementOp.UnitChange;
                    result.CurrentValue = currentValue;
                    result.OldValue     = kvp.OldValue;
                    hasConflicts        = true;
                }
                break;
            }
            default:
                // ProduceDictionaryMerge handles Add and Delete itself. Any op not handled above
                // is reported with the current path.
                throw new CompareException("ProduceElementMerge: bug: all other cases should be handled before"
                    , trace);
        }
        return result;
    }

    /// <summary>
    /// Builds one entry per list diff element, in diff order, and that order becomes the order of
    /// the rebuilt list in ApplyListResult. Element identity, not value equality, confirms that the
    /// item at OldIndex is still the one the diff means. A clean delete produces no entry, so that
    /// item disappears when the list is rebuilt.
    /// </summary>
    private static ListMergeResult ProduceListMerge(IList      currentList
        , Type                                               itemType
        , ListDiff                                           listDiff
        , Trace                                              trace
        , ref bool                                           hasConflicts)
    {
        ListMergeResult result                = new();
        // The delegate maps an item and its index to an id string. How the id is derived depends
        // on itemType.
        ElementIdentity elementIdentityDeletage = GetElementIdentityDelegate(itemType, trace);
        foreach (ListDiff.ElementDiff ed in listDiff.Elements)
        {
            ListMergeResult.ElementMergeResult emr = new()
                { NewIndex = ed.NewIndex, OldIndex = ed.OldIndex, ThereOp = ed.Op, ThereId = ed.ElementId };
            switch (ed.Op)
            {
                case ListDiff.ElementOp.Insert:
                    // An insert needs no check against the current list; its value comes straight
                    // from the diff.
                    emr.State = ListMergeResult.ElementState.Inserted;
                    emr.Value = ed.Changes.NewValue;
                    result.Add(emr);
                    break;
                case ListDiff.ElementOp.Delete:
                {
                    // Check that list has ee.OldIndex element and it has the same elementId
                    string currentElementId = null;
                    // Position conflict when OldIndex is out of range or the item there has
                    // another id, for example when the diff deletes id a at index 2 but current[2]
                    // has id b. The assignment inside the condition captures the id for reporting
                    // and stays null when the index was out of range.
                    if (ed.OldIndex < 0 || ed.OldIndex >= currentList.Count || (currentElementId
                                                                                    = elementIdentityDeletage(
                                                                                        currentList[ed.OldIndex]
                                                                                      , ed.OldIndex)) != ed.ElementId)
                    {
                        emr.State  = ListMergeResult.ElementState.PositionConflict;
                        emr.HereId = currentElementId;
                        result.Add(emr);
                        hasConflicts = true;
                    }
                    else if (CompareElements(currentList[ed.OldIndex], ed.Changes.OldValue, trace
                                                 , "[" + ed.OldIndex + "]") != null)
                    {
                        // It is the same item, but its value changed after the diff was taken, so
                        // deleting it would lose the current edit.
                        emr.State  = ListMergeResult.ElementState.DeleteConflict;
                        emr.HereId = currentElementId;
                        emr.Value  = ed.Changes.OldValue;
                        result.Add(emr);
                        hasConflicts = true;
                    }
                    // A matching, unchanged item falls through with no entry, which is how the
                    // delete takes effect on apply.
                    break;
                }
                case ListDiff.ElementOp.Change:
                {
                    // Check that list has ee.OldIndex element and it has the same elementId
                    string currentElementId = null;
                    // The same identity check as for deletes: the index must be in range and the
                    // id must match.
                    if (ed.OldIndex < 0 || ed.OldIndex >= currentList.Count || (currentElementId
                            = elementIdentityDeletage(currentList[ed.OldIndex], ed.OldIndex)) != ed.ElementId)
                    {
                        emr.State  = ListMergeResult.ElementState.PositionConflict;
                        emr.HereId = currentElementId;
                        result.Add(emr);
                        hasConflicts = true;
                    }
                    else
                    {
                        // We used to check that current element value equals to element old value. In new implementation
                        // we check that element identity property is the same, so if old and new indexes in list are the
                        // same, it's just a value change. If old and new indexes are different, it's a move, which may
                        // optionally come with a change.
                        if (ed.Changes == null)
                        {
                            // Null Changes means the item only moved or stayed in place. Apply
                            // copies the current item from OldIndex to its new position.
                            emr.State = ListMergeResult.ElementState.Moved;
                            result.Add(emr);
                        }
                        else
                        {
                            emr.State = ListMergeResult.ElementState.Changed;
                            // Value changes go through ProduceElementMerge, so a list item can
                            // itself hold a nested dictionary or list merge. The bracketed old
                            // index serves as the element name pushed onto the trace.
                            emr.Value = ProduceElementMerge(currentList[ed.OldIndex], ed.Changes, trace
                                , "[" + ed.OldIndex + "]", ref hasConflicts);
                            result.Add(emr);
                        }
                    }
                    break;
                }
                default:
                    throw new CompareException("ProduceListMerge: bug: unknown ListDiff.ElementOP", trace);
            }
        }
        return result;
    }

    /// <summary>
    /// Applies one level. Target is either an IDictionary, written by key, or a non-unit class,
    /// written through the field or property named by the key. Only UnitResolved, DictionaryMerge
    /// and ListMerge entries are accepted; any other state throws, so conflicts must be replaced
    /// before applying.
    /// </summary>
    private static void ApplyDictionaryResult(object target, DictionaryMergeResult mergeResult, Trace trace)
    {
        System.Collections.IDictionary targetDict = target as System.Collections.IDictionary;
        // If this is not a dictionary, then this class must be just a plain class
        if (targetDict == null && (!target.GetType().IsClass || IsUnitType(target.GetType())))
        {
            throw new CompareException("DefinitionMerge.ApplyDictionaryResult: bug: target should be a dictionary"
                , trace);
        }
        // Declared outside the loop but reset for every key on a class, so a member found for one
        // key never carries over to the next.
        FieldInfo    fi = null;
        PropertyInfo pi = null;
        foreach (KeyValuePair<string, DictionaryMergeResult.ElementMergeResult> merge in mergeResult)
        {
            if (targetDict == null)
            {
                // This is not a dictionary. It must be a class then. We need to find corresponding field or property
                MemberInfo[] mi          = target.GetType().GetMember(merge.Key);
                // GetMember can return several members with the same name, and then the key cannot
                // name a single target.
                if (mi.Length > 1)
                {
                    throw new CompareException("DefinitionMerge.ApplyDictionaryResult: ambiguous member name", trace);
                }
                fi = null;
                pi = null;
                if (mi.Length != 0)
                {
                    fi = (mi[0] as FieldInfo);
                    pi = (mi[0] as PropertyInfo);
                    // An indexed property needs index arguments, which a member name cannot
                    // supply.
                    if (pi != null && pi.GetIndexParameters().Length != 0)
                    {
                        throw new CompareException(
                            "DefinitionMerge.ApplyDictionaryResult: indexed properties are not supported", trace);
                    }
                }
            }
            switch (merge.Value.State)
            {
                case DictionaryMergeResult.ElementState.UnitResolved:
                    if (targetDict != null)
                    {
                        switch (merge.Value.ThereOp)
                        {
                            case DictionaryDiff.ElementOp.Add:
                            case DictionaryDiff.ElementOp.UnitChange:
                            case DictionaryDiff.ElementOp.TotalChange:
                                // The indexer both adds a missing key and replaces an existing
                                // one.
                                targetDict[merge.Key] = merge.Value.NewValue;
                                break;
                            case DictionaryDiff.ElementOp.Delete:
                                targetDict.Remove(merge.Key);
                                break;
                            default:
                                throw new CompareException(
                                    "DefinitionMerge.ApplyDictionaryResult: bug: shouldn't be there", trace);
                        }
                    }
                    // This is a class
                    else
                    {
                        switch (merge.Value.ThereOp)
                        {
                            case DictionaryDiff.ElementOp.UnitChange:
                            case DictionaryDiff.ElementOp.TotalChange:
                                // At most one of fi and pi is non-null, because the member lookup
                                // returned exactly one entry.
                                if (fi != null)
                                    fi.SetValue(target, merge.Value.NewValue);
                                else if (pi != null)
                                    pi.SetValue(target, merge.Value.NewValue, null);
                                else
                                    throw new CompareException(
                                        $"DefinitionMerge.ApplyResult: class member not found: {merge.Key}", trace);
                                break;
                            case DictionaryDiff.ElementOp.Add:
                            case DictionaryDiff.ElementOp.Delete:
                                // Class members cannot be created or removed, so a resolved Add or
                                // Delete on a class is an error.
                                throw new CompareException(
                                    "DefinitionMerge.ApplyResult: unable to add/delete class member", trace);
                            default:
                                throw new CompareException(
                                    "DefinitionMerge.ApplyResult: bug: shouldn't be there", trace);
                        }
                    }
                    break;
                case DictionaryMergeResult.ElementState.DictionaryMerge:
                case DictionaryMergeResult.ElementState.ListMerge:
                {
                    // Nested merges mutate the existing nested object in place, so its value is
                    // fetched here and never assigned back.
                    object targetValue;
                    if (targetDict != null)
                        targetValue = targetDict[merge.Key];
                    else
                    {
                        if (pi != null)
                            targetValue = pi.GetValue(target, null);
                        else if (fi != null)
                            targetValue = fi.GetValue(target);
                        else
                            throw new CompareException(
                                $"DefinitionMerge.ApplyResult: class member not found: {merge.Key}", trace);
                    }
                    trace.Path.Add(merge.Key);
                    try
                    {
                        if (merge.Value.State == DictionaryMergeResult.ElementState.DictionaryMerge)
                            ApplyDictionaryResult(targetValue, merge.Value.NewValue as DictionaryMergeResult, trace);
                        if (merge.Value.State == DictionaryMergeResult.ElementState.ListMerge)
                            ApplyListResult(targetValue as System.Collections.IList
                                , merge.Value.NewValue as ListMergeResult, trace);
                    }
                    finally
                    {
                        trace.Path.RemoveAt(trace.Path.Count - 1);
                    }
                    break;
                }
                default:
                    // UnitConflict, and any other state not listed above, stops the apply.
                    throw new CompareException("DefinitionMerge.ApplyResult: attempt to apply unresolved merge result"
                        , trace);
            }
        }
    }

    /// <summary>
    /// Rebuilds the list in place: it copies the current items, clears the list, then appends one
    /// item per merge entry in order. Entry order alone sets the final order; NewIndex is used only
    /// in the trace. Example: old [A,B,C] with entries Moved(old 2), Inserted X and Moved(old 0)
    /// becomes [C,X,A], and B is dropped because it has no entry.
    /// </summary>
    private static void ApplyListResult(System.Collections.IList target, ListMergeResult mergeResult, Trace trace)
    {
        // Collect old values
        object[] oldValues = new object[target.Count];
        for (int i = 0, n = target.Count; i < n; i++)
        {
            // The copy is needed because OldIndex refers to positions from before the Clear.
            oldValues[i] = target[i];
        }
        target.Clear();
        foreach (ListMergeResult.ElementMergeResult emr in mergeResult)
        {
            switch (emr.State)
            {
                case ListMergeResult.ElementState.Inserted:
                    target.Add(emr.Value);
                    break;
                case ListMergeResult.ElementState.Moved:
                    target.Add(oldValues[emr.OldIndex]);
                    break;
                case ListMergeResult.ElementState.Changed:
                    // Starts from the old item. A nested merge mutates it in place before it is
                    // re-added; a resolved unit change replaces it with NewValue.
                    object newValue = oldValues[emr.OldIndex];
                    DictionaryMergeResult.ElementMergeResult cumr = emr.Value as
                        DictionaryMergeResult.ElementMergeResult;
                    // The trace here uses the new index, while producing the merge used the old
                    // index.
                    trace.Path.Add("[" + emr.NewIndex + "]");
                    try
                    {
                        switch (cumr.State)
                        {
                            case DictionaryMergeResult.ElementState.UnitResolved:
                                newValue = cumr.NewValue;
                                break;
                            case DictionaryMergeResult.ElementState.DictionaryMerge:
                                ApplyDictionaryResult(newValue, cumr.NewValue as DictionaryMergeResult, trace);
                                break;
                            case DictionaryMergeResult.ElementState.ListMerge:
                                ApplyListResult(newValue as System.Collections.IList
                                    , cumr.NewValue as ListMergeResult, trace);
                                break;
                            default:
                                throw new CompareException(
                                    "DefinitionMerge.ApplyResult: attempt to apply unresolved merge result", trace);
                        }
                    }
                    finally
                    {
                        trace.Path.RemoveAt(trace.Path.Count - 1);
                    }
                    target.Add(newValue);
                    break;
                default:
                    // PositionConflict, DeleteConflict and any other state cannot be applied.
                    throw new CompareException(
                        "DefinitionMerge.ApplyResult: attempt to apply unresolved merge result", trace);
            }
        }
    }
}
