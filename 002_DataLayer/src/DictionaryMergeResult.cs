/*
 * Per-member merge outcome keyed by name, recording the operation seen on each side (ThereOp,
 * HereOp), the current, old and new values, and whether the member ended as a unit conflict, a
 * unit resolution or a nested merge.
 */
using System;
using System.Collections.Generic;

namespace DataLayer {
    public class DictionaryMergeResult : Dictionary<string, DictionaryMergeResult.ElementMergeResult> {
        public enum ElementState {
            UnitConflict,
            UnitResolved,
            DictionaryMerge,
            ListMerge
        }
        
        public class ElementMergeResult {
            public ElementState State;
            public DictionaryDiff.ElementOp ThereOp;
            public DictionaryDiff.ElementOp HereOp;
            public Object CurrentValue;
            public Object OldValue;
            public Object NewValue;
        }
    }
}
