/*
 * Holds plain data shapes for row values and for business object definitions.
 * BusinessObjectDefinition's named constructor fills the key, field-type and filter settings for a
 * fixed set of five designer names, matched case-sensitively. Any other name sets only TableName,
 * DesignerName and TableRef, leaving the key list and field map empty. No validation or database
 * access happens here.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition;

namespace DataLayer
{
    /// <summary>
    /// One row: its id with the id's data type, plus Columns mapping each name to a string and
    /// DBDataType pair, and Uniques mapping names to strings. Every field starts null.
    /// </summary>
    public class RowData
    {
        public string Id;
        public DBDataType IdType;
        public Dictionary<string, KeyValuePair<string, DBDataType>> Columns;
        public Dictionary<string, string> Uniques;

    }

    public class BusinessObjectDefinition
    {
        public string DesignerName;
        public string TableRef;
        public string TableName;
        /// <summary>
        /// Key columns in order. More than one entry means a composite key, and PkField then names
        /// only the first.
        /// </summary>
        public List<KeyValuePair<string, DBDataType>> PrimaryKey = new List<KeyValuePair<string, DBDataType>>();
        public string PkField;
        public DBDataType PkType;
        /// <summary>
        /// For all five known names, TypeSelector and SubTypeName are set to empty strings; SubType
        /// is never set by the constructor and stays false.
        /// </summary>
        public string TypeSelector;
        public string SubTypeName;
        public bool SubType;
        /// <summary>
        /// HasFilter is true exactly for the two definitions that give Filters a key, FusionLink
        /// and FusionAttachments; elsewhere Filters keeps the default pair with a null key.
        /// </summary>
        public bool HasFilter;
        public KeyValuePair<string, List<string>> Filters;

        /// <summary>
        /// Starts empty, and the constructor adds nothing to it.
        /// </summary>
        public HashSet<string> Uniques = new HashSet<string>();
        public Dictionary<string, DBDataType> FieldNameTypes = new Dictionary<string, DBDataType>();
        /// <summary>
        /// Names of the last-modified columns, null unless a case sets them: Frs_def_reports sets
        /// both, Frs_def_images sets only the date.
        /// </summary>
        public string LastModDateTimeName;
        public string LastModByName;

        /// <summary>
        /// Leaves every field at its initializer value, for callers that fill the definition
        /// themselves.
        /// </summary>
        public BusinessObjectDefinition()
        {
        }

        public BusinessObjectDefinition(string designerName)
        {
            this.TableName = designerName;
            this.DesignerName = designerName;
            // TableRef is the designer name with # appended, e.g. FusionLink becomes FusionLink#.
            this.TableRef = designerName + "#";
            switch (designerName)
            {
                case "FusionLink":
                    this.PrimaryKey.Add(new KeyValuePair<string, DBDataType>("RecId", DBDataType.Id));
                    this.PkField = "RecId";
                    this.PkType = DBDataType.Id;
                    this.TypeSelector = "";
                    this.SubTypeName = "";
                    this.HasFilter = true;
                    // Replaces the empty dictionary created by the field initializer.
                    this.FieldNameTypes = new Dictionary<string, DBDataType>
                    {
                        { "RecId", DBDataType.Id },
                        { "SourceId", DBDataType.Id },
                        { "SourceLoc", DBDataType.Id },
                        { "SourceName", DBDataType.Text },
                        { "SourceBase", DBDataType.Text },
                        { "TargetId", DBDataType.Id },
                        { "TargetLoc", DBDataType.Id },
                        { "TargetName", DBDataType.Text },
                        { "TargetBase", DBDataType.Text },
                        { "RelationshipName", DBDataType.Text }
                    };
                    // Filters on RelationshipName, with a value list that starts empty.
                    this.Filters = new KeyValuePair<string, List<string>>("RelationshipName", new List<string>());
                    break;

                case "Frs_def_role_assignment":
                    // Composite key of SourceId and TargetId, while PkField names only SourceId.
                    this.PrimaryKey.Add(new KeyValuePair<string, DBDataType>("SourceId", DBDataType.Id));
                    this.PrimaryKey.Add(new KeyValuePair<string, DBDataType>("TargetId", DBDataType.Id));
                    this.PkField = "SourceId";
                    this.PkType = DBDataType.Id;
                    this.TypeSelector = "";
                    this.SubTypeName = "";
                    this.HasFilter = false;
                    this.FieldNameTypes = new Dictionary<string, DBDataType>
                    {
                        { "SourceId", DBDataType.Id },
                        { "TargetId", DBDataType.Id }
                    };
                    break;

                case "FusionAttachments":
                    this.PrimaryKey.Add(new KeyValuePair<string, DBDataType>("RecId", DBDataType.Id));
                    this.PkField = "RecId";
                    this.PkType = DBDataType.Id;
                    this.TypeSelector = "";
                    this.SubTypeName = "";
                    this.HasFilter = true;
                    this.FieldNameTypes = new Dictionary<string, DBDataType>
                    {
                        { "RecId", DBDataType.Id },
                        { "FileBytes", DBDataType.BytesStream }
                    };
                    // Filters on the key column RecId itself, with a value list that starts empty.
                    this.Filters = new KeyValuePair<string, List<string>>("RecId", new List<string>());
                    break;

                case "Frs_def_reports":
                    this.PrimaryKey.Add(new KeyValuePair<string, DBDataType>("Id", DBDataType.Id));
                    this.PkField = "Id";
                    this.PkType = DBDataType.Id;
                    this.TypeSelector = "";
                    this.SubTypeName = "";
                    this.HasFilter = false;
                    this.LastModDateTimeName = "LastModDateTime";
                    this.LastModByName = "LastModBy";
                    this.FieldNameTypes = new Dictionary<string, DBDataType>
                    {
                        { "Id", DBDataType.Id },
                        { "ReportId", DBDataType.Id },
                        { "ReportName", DBDataType.Text },
                        { "SubscriptionId", DBDataType.Id },
                        { "DisplayName", DBDataType.Text },
                        { "Description", DBDataType.Text },
                        { "RoleScope", DBDataType.BinaryLOB },
                        { "OnDemand", DBDataType.Boolean },
                        { "FromQuickAction", DBDataType.Boolean },
                        { "GroupName", DBDataType.Text },
                        { "ParameterValues", DBDataType.BinaryLOB },
                        { "Schedule", DBDataType.BinaryLOB },
                        { "Distribution", DBDataType.BinaryLOB },
                        { "CreatedBy", DBDataType.Text },
                        { "CreatedDateTime", DBDataType.DateTime },
                        { "LastModBy", DBDataType.Text },
                        { "LastModDateTime", DBDataType.DateTime },
                        { "CanUserSchedule", DBDataType.Boolean },
                        { "Unlocked", DBDataType.Boolean },
                        { "FromExport", DBDataType.Boolean }
                    };
                    break;

                case "Frs_def_images":
                    // Keyed by Name, which is typed as Id like the key columns of the other
                    // definitions.
                    this.PrimaryKey.Add(new KeyValuePair<string, DBDataType>("Name", DBDataType.Id));
                    this.PkField = "Name";
                    this.PkType = DBDataType.Id;
                    this.TypeSelector = "";
                    this.SubTypeName = "";
                    this.HasFilter = false;
                    // Uses LastModified as the modified-date column and sets no modified-by
                    // column.
                    this.LastModDateTimeName = "LastModified";
                    this.FieldNameTypes = new Dictionary<string, DBDataType>
                    {
                        { "Name", DBDataType.Id },
                        { "ContentType", DBDataType.Id },
                        { "Height", DBDataType.Number },
                        { "Width", DBDataType.Number },
                        { "Data", DBDataType.BytesStream },
                        { "LastModified", DBDataType.DateTime }
                    };
                    break;
            }
        }

        
    }



}
