/*
 * Specializes ExpressionStatus.Status so GetTableMetaData returns the metadata object passed in,
 * while the base gets md.TableRef and three nulls. Both constructors also set the other table's
 * designator and reference.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using System;

namespace DataLayer
{
    public class NMDStatus : ExpressionStatus.Status
    {
        private MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData m_md;

        public NMDStatus(ISessionContext sc, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData md, string oTDesignator)
            : base(sc, md.TableRef, null, null, null)
        {
            m_md = md;
            this.otherTableDesignator = oTDesignator;
            // Keeps the text before the first dot, so "A.B" gives "A"; a designator without a dot
            // throws ArgumentOutOfRangeException.
            this.otherTableRef = oTDesignator.Substring(0, oTDesignator.IndexOf('.'));
        }
        /// <summary>
        /// Takes the other table reference as given instead of parsing it from the designator.
        /// </summary>
        public NMDStatus(ISessionContext sc, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData md, string otherTableRef, string otherTableDesignator)
            : base(sc, md.TableRef, null, null, null)
        {
            m_md = md;
            this.otherTableDesignator = otherTableDesignator;
            this.otherTableRef = otherTableRef;
        }
        public override MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData GetTableMetaData()
        {
            return m_md;
        }
    }
}
