/*
 * List of per-element merge outcomes, each with the ids from both sides, old and new positions,
 * the value, the operation on one side, and a state marking insertion, move, change or a delete or
 * position conflict.
 */
using System;
using System.Collections.Generic;

namespace DataLayer {
    public class ListMergeResult : List<ListMergeResult.ElementMergeResult> {
        public enum ElementState {
            Inserted,
            Moved,
            Changed,
            DeleteConflict,
            PositionConflict
        }

        public class ElementMergeResult {
            public ElementState State;
            public ListDiff.ElementOp ThereOp;
            public string ThereId;
            public string HereId;
            public int OldIndex;
            public int NewIndex;
            public Object Value;
        }
    }
}
