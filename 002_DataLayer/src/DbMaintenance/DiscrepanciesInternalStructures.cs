using System;
using System.Diagnostics.CodeAnalysis;
using DataLayer.Expressions;
using DataLayer.Modularization;
using Newtonsoft.Json;
using SaaS;
using SaaS.ComponentConfigDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.DbMaintenance
{
    public enum FtsOpKind
    {
        /// <summary>
        /// None is 0, so default(FtsOpKind) means no operation.
        /// </summary>
        None,
        Delete,
        Add
    };

    /// <summary>
    /// Enumerates known types of differences between the desired and actual Full-text index definitions.
    /// </summary>
    internal enum IndexDiscrepancyType : byte
    {
        /// <summary>
        /// Index is not defined in metadata.
        /// </summary>
        IndexIsNotDefinedInMetadata,

        /// <summary>
        /// Index is not defined in DB schema.
        /// </summary>
        IndexIsNotDefinedInSchema,

        /// <summary>
        /// Some index properties are mismatching between schema and metadata.
        /// </summary>
        IndexDiffersInMetadataAndSchema
    };
}
