/*
 * Data contracts describing mobile UI metadata: form controls, forms with their tabs, list
 * layouts, and workspaces that tie a table to a form layout and a grid. Most types carry
 * DataContract and DataMember for serialization, and computed members are marked IgnoreDataMember
 * so only stored settings travel. KnownType attributes let a member typed by a base class carry
 * the listed subclasses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SaaS.Mobile.Model.Metadata
{
    [DataContract]
    public class CommentListMetadata : ListUIMetadata
    {
        [DataMember]
        public string CommentorFieldRef { get; set; }

        [DataMember]
        public string CommentDateTimeFieldRef { get; set; }

        [DataMember]
        public string CommentFieldRef { get; set; }
    }

    [Serializable]
    [DataContract]
    [KnownType(typeof(LinkFormControlMetadata))]
    public class FormControlMetadata
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ControlType ControlType { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string FieldRef { get; set; }
    }

    [Serializable]
    [DataContract]
    public class LinkFormControlMetadata : FormControlMetadata
    {
        [DataMember]
        public string LinkFieldRef { get; set; }

        [DataMember]
        public string LinkGridName { get; set; }

        /// <summary>
        /// Derived from LinkFieldRef, so it is not serialized; "Owner" gives "Owner_RecID", and a
        /// null LinkFieldRef gives "_RecID".
        /// </summary>
        [IgnoreDataMember]
        public string LinkRecIdFieldRef
        {
            get { return LinkFieldRef + "_RecID"; }
        }

        /// <summary>
        /// Drops a bracketed table prefix, so "[Employee]FullName" gives "FullName"; a name not
        /// starting with '[' is returned unchanged. FieldRef must not be null.
        /// </summary>
        public string GetShortDisplayFieldRef()
        {
            string field = FieldRef;
            if (field.StartsWith("["))
            {
                int pos = field.IndexOf("]");
                field = field.Substring(pos + 1);
            }
            return field;
        }
    }

    [Serializable]
    public class FormUIMetadata
    {
        [DataMember]
        public List<FormTabMetaData> Tabs;

        [DataMember]
        public string MainFormName;
    }

    [Serializable]
    [DataContract]
    public class FormTabMetaData
    {
        [DataMember]
        public string Relationship { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string FormName { get; set; }

        [DataMember]
        public string GridName { get; set; }

        [DataMember]
        public bool IsTab { get; set; }

        [DataMember]
        public bool AllowCreateNewObject { get; set; }

        [DataMember]
        public bool AllowOnlyOneRecord { get; set; }
    }

    [Serializable]
    [DataContract]
    public class MobileFormMetaData
    {
        /// <summary>
        /// Cache built from FieldDependencies; excluded from both serializers, so it is null after
        /// deserialization and rebuilt on first read.
        /// </summary>
        [NonSerialized]
        [IgnoreDataMember]
        private Dictionary<string, List<MobileFieldRule>> dependenciesByField;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayIdentifierField { get; set; }

        [DataMember]
        public string DisplayTitleField { get; set; }

        [DataMember]
        public List<FormControlMetadata> Controls { get; set; }

        [DataMember]
        public List<ActionMetaData> QuickActions { get; set; }

        [DataMember]
        public List<MobileFieldRule> FieldDependencies { get; set; }

        /// <summary>
        /// Built once on first read; later edits to FieldDependencies are not reflected until the
        /// setter replaces the cache, for example with null to force a rebuild.
        /// </summary>
        [IgnoreDataMember]
        public Dictionary<string, List<MobileFieldRule>> DependenciesByField
        {
            get
            {
                if (dependenciesByField == null)
                {
                    dependenciesByField = FieldDependency.GetDependenciesByField(FieldDependencies);
                }
                return dependenciesByField;
            }
            set { dependenciesByField = value; }
        }

        [DataMember]
        public List<MobileValidatedField> ValidatedFields { get; set; }
    }

    [Serializable]
    [DataContract]
    [KnownType(typeof(AdditionalFieldsListMetadata))]
    [KnownType(typeof(TemplatedListMetadata))]
    public abstract class ListUIMetadata
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string GroupByField { get; set; }

        [DataMember]
        public string IdentifierField { get; set; }

        [DataMember]
        public string TitleField { get; set; }

        [DataMember]
        public WorkspaceOptions Options { get; set; }
    }

    [DataContract]
    public class StatusListMetadata : ListUIMetadata
    {
        [DataMember]
        public string StatusFieldRef { get; set; }

        [DataMember]
        public string OwnerFieldRef { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WorkspaceMetadata
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string TableRef { get; set; }

        [DataMember]
        public string LayoutName { get; set; }

        [DataMember]
        public FormUIMetadata FormUIMetadata { get; set; }

        [DataMember]
        public string GridName { get; set; }

        [DataMember]
        public bool IsVisible { get; set; }

        [DataMember]
        public bool AllowCreateNewObject { get; set; }

        [DataMember]
        public bool FullTextSearchEnabled { get; set; }

        [DataMember]
        public DateTime LastSyncDate { get; set; }

        /// <summary>
        /// True only when both a form layout and a grid name are set; an empty grid name still
        /// counts as set.
        /// </summary>
        [IgnoreDataMember]
        public bool HasAllMetaData
        {
            get { return FormUIMetadata != null && GridName != null; }
        }
    }
}
