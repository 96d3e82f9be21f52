/*
 * Defines plain record classes for change-log entries, change transactions, compacted diffs,
 * package items and admin packages. Each of these classes pairs string constants that name
 * database columns with settable properties that hold one row's values, and their constructors do
 * nothing. SourceInfo carries source-tracking values for a change and has no column constants.
 * With nullable warnings disabled, the string properties may hold null without compiler warnings.
 */
using System;
using Mindbox.Data.Linq.Pattern;

#nullable disable warnings

namespace DataLayer
{
    public class ChangeLog
    {
        /// <summary>
        /// This constant spells "DBRevision" while ColDbRevision spells "DbRevision"; both are
        /// plain strings, so whichever one a caller uses is the exact name it sends.
        /// </summary>
        public const string DbRevisionFieldName = "DBRevision";
        /// <summary>
        /// Single-letter codes for the OperationType column: C for insert, U for update, D for
        /// delete.
        /// </summary>
        public const string OpTypeInsert = "C";
        public const string OpTypeUpdate = "U";
        public const string OpTypeDelete = "D";

        /// <summary>
        /// Several of these column names, such as UserId, SessionId, DbRevision, OperationDateTime,
        /// ProjId, Source and TxId, have no matching property on this class.
        /// </summary>
        public const string ColRecId = "RecId";
        public const string ColUserId = "UserId";
        public const string ColSessionId = "SessionId";
        public const string ColDbRevision = "DbRevision";
        public const string ColOperationType = "OperationType";
        public const string ColObjectType = "ObjectType";
        public const string ColBusinessObject = "BusinessObject";
        public const string ColEntityName = "EntityName";
        public const string ColOldDefinition = "OldDefinition";
        public const string ColNewDefinition = "NewDefinition";
        public const string ColDiff = "Diff";
        public const string ColOperationDateTime = "OperationDateTime";
        public const string ColProjId = "ProjId";
        public const string ColSource = "Source";
        public const string ColSourceChangeId = "SourceChangeId";
        public const string ColSourceSequences = "SourceSequences";
        public const string ColTxId = "TxId";
        public const string ColToPublish = "ToPublish";
        public const string ColProjectLinkRecId = "ProjectLink_RecId";
        public const string ColProjectLinkCategory = "ProjectLink_Category";
        public const string ColTxLinkRecId = "TxLink_RecId";
        public const string ColTxLinkCategory = "TxLink_Category";


        public ChangeLog() { }
        public int RecId { get; set; }
        public string OperationType { get; set; }
        public string ObjectType { get; set; }
        public string BusinessObject { get; set; }
        public string EntityName { get; set; }
        public string OldDefinition { get; set; }
        public string NewDefinition { get; set; }
        public string Diff { get; set; }
        public int SourceChangeId { get; set; }
        public string SourceSequences { get; set; }
        public int TxLinkRecId { get; set; }
        public string TxLinkCategory { get; set; }
        public bool ToPublish { get; set; }
        /// <summary>
        /// ParentEntityName is the only property of this class with no column constant.
        /// </summary>
        public string ParentEntityName { get; set; }

    }

    /// <summary>
    /// Row shape for one change transaction: the user and session, the creation time, the
    /// DbRevision, the source and project link, and a package name.
    /// </summary>
    public class ChangeLogTxId
    {
        public const string ColRecId = "RecId";
        public const string ColCreatedDateTime = "CreatedDateTime";
        public const string ColUserId = "UserId";
        public const string ColSessionId = "SessionId";
        public const string ColDbRevision = "DbRevision";
        public const string ColSource = "Source";
        public const string ColSourceChangeId = "SourceChangeId";
        public const string ColTxId = "TxId";
        /// <summary>
        /// This constant ends in "RecID" while ChangeLog's project-link constant ends in "RecId";
        /// each class holds its own strings, so changing one does not change the other.
        /// </summary>
        public const string ColProjectLinkRecId = "ProjectLink_RecID";
        public const string ColProjectLinkCategory = "ProjectLink_Category";
        public const string ColPackageName = "nrn_PackageName";

        public ChangeLogTxId() { }
        /// <summary>
        /// ColSourceChangeId and ColTxId name columns that have no property here, and DbRevision is
        /// held as a string.
        /// </summary>
        public int RecId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string UserId { get; set; }
        public string SessionId { get; set; }
        public string DbRevision { get; set; }
        public string Source { get; set; }
        public string ProjectLinkRecId { get; set; }
        public string ProjectLinkCategory { get; set; }
        public string PackageName { get; set; }

    }

    /// <summary>
    /// Pairs a Diff with an integer StartSequence and a ForSequences string.
    /// </summary>
    public class ChangeLogCompact
    {
        public const string ColStartSequence = "StartSequence";
        public const string ColForSequences = "ForSequences";
        public const string ColDiff = "Diff";


        public int StartSequence { get; set; }
        public string ForSequences { get; set; }
        public string Diff { get; set; }

        public ChangeLogCompact() { }
    }

    /// <summary>
    /// Links a transaction to a package by TxId and PackageId; ColChangeLogId names a column with
    /// no property on this class.
    /// </summary>
    public class PackageItem
    {
        public const string ColChangeLogId = "ChangeLogId";
        public const string ColPackageId = "PackageId";
        public const string ColTxId = "TxId";

        public int TxId { get; set; }
        public string PackageId { get; set; }

        public PackageItem() { }
    }

    public class AdminPackage
    {
        /// <summary>
        /// The four string values defined for a package's Type; Type is a free string property, so
        /// nothing here limits it to these values.
        /// </summary>
        public const string TypeIncremental = "incremental";
        public const string TypeFull = "full";
        public const string TypeMaster = "master";
        public const string TypeFile = "file";

        public const string ColRecId = "RecId";
        public const string ColName = "Name";
        public const string ColIsOpen = "IsOpen";
        public const string ColDescription = "Description";
        public const string ColType = "Type";
        public const string ColTypeValid = "Type_Valid";
        public const string ColAttachmentId = "AttachmentId";
        public const string ColParentLinkRecId = "ParentLink_RecID";
        public const string ColParentLinkCategory = "ParentLink_Category";
        public const string ColPredicate = "Predicate";

        /// <summary>
        /// RecId is a string here, unlike the int RecId of ChangeLog and ChangeLogTxId.
        /// </summary>
        public string RecId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsOpen { get; set; }
        public string Type { get; set; }
        public string TypeValid { get; set; }
        public string AttachmentId { get; set; }
        public string ParentLinkRecId { get; set; }
        public string ParentLinkCategory { get; set; }
        public string Predicate { get; set; }
        public AdminPackage() { }
    }

    /// <summary>
    /// Groups values that match ChangeLog's ProjId, Source, SourceChangeId, SourceSequences, TxId
    /// and ToPublish columns, together with PatchContext and ReleaseUpgrade, which have no column
    /// of that name in this file.
    /// </summary>
    public class SourceInfo
    {
        public string ProjId { get; set; }
        public string Source { get; set; }
        public int SourceChangeId { get; set; }
        public string SourceSequences { get; set; }
        public int TxId { get; set; }
        public bool ToPublish { get; set; }
        public string PatchContext { get; set; }
        public bool ReleaseUpgrade { get; set; }
    }
}
