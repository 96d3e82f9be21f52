/*
 * Holds one row pair, source and target, of a single table, and lazily computes the Differences
 * between their definitions. The first call to Differences() builds and caches the diff list, and
 * later calls return that same list. CollapseDiffsToRoot replaces the cached list with a single
 * root diff. The resolver mutates these cached Difference objects in place.
 */
using DataLayer;
using System.Collections.Generic;

namespace SaaS.WebUI.Staging
{
    public class PushRecordState
    {
        public DataRecord Source { get; set; }
        public DataRecord Target { get; set; }

        private List<Difference> _diffs;

        /// <summary>
        /// The fallback to Target happens only when the Source object itself is null, not when
        /// Source.Record is null.
        /// </summary>
        public string TableName => this.GetNonNullRecord().TableName;

        private DataRecord GetNonNullRecord()
        {
            return this.Source ?? this.Target;
        }

        public IEnumerable<Difference> Differences()
        {
            // Both records null leaves an empty list, which is still cached.
            if (_diffs == null)
            {
                _diffs = new List<Difference>();

                if (this.Source.Record != null || this.Target.Record != null)
                {
                    if (this.Source.Record == null)
                    {
                        object targetDefinition = this.Target.ClrDefinition;

                        BuildDefinitionDiffs(null, targetDefinition);
                    }
                    else if (this.Target.Record == null)
                    {
                        object sourceDefinition = this.Source.ClrDefinition;

                        BuildDefinitionDiffs(sourceDefinition, null);
                    }
                    else
                    {
                        object sourceDefinition = this.Source.ClrDefinition;
                        object targetDefinition = this.Target.ClrDefinition;

                        BuildDefinitionDiffs(sourceDefinition, targetDefinition);
                    }
                }
            }

            return _diffs;
        }

        private void BuildDefinitionDiffs(object sourceDefinition, object targetDefinition)
        {
            if (sourceDefinition != null || targetDefinition != null)
            {
                if (sourceDefinition == null)
                {
                    // A missing side yields one diff rooted at the whole definition, with null for
                    // the absent value.
                    _diffs.Add(new Difference(new RootAccessorNode(targetDefinition), null, targetDefinition));
                }
                else if (targetDefinition == null)
                {
                    _diffs.Add(new Difference(new RootAccessorNode(sourceDefinition), sourceDefinition, null));
                }
                else
                {
                    _diffs.AddRange(MetaDataConflicts.FindDifferences(sourceDefinition, targetDefinition));
                }

                RenameRootAccessors();
            }
        }

        private void RenameRootAccessors()
        {
            // Each diff's root accessor is given the table name.
            _diffs.ForEach(d => d.Accessor.GetRoot().RootName = this.TableName);
        }

        /// <summary>
        /// _diffs is created only in Differences(), so that method must already have run on this
        /// state. The single new diff spans the whole row, from source to target.
        /// </summary>
        public void CollapseDiffsToRoot(ConflictResolutionStatus conflictResolutionStatus)
        {
            this._diffs.Clear();

            object target = this.Target.ClrDefinition;
            object source = this.Source.ClrDefinition;

            Difference diffToTarget = new Difference(new RootAccessorNode(target ?? source), source, target);
            diffToTarget.ConflictResolutionStatus = conflictResolutionStatus;
            _diffs.Add(diffToTarget);

            RenameRootAccessors();
        }
    }
}
