/*
 * Serializable options for a mobile list: filter prompts, a full-text search pattern and sort
 * fields, each sort field giving its field reference, display name, direction and whether it is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SaaS.Data.DataTypes;
using SaaS.Mobile.Model.Models;

namespace SaaS.Mobile.Model.Metadata
{
    [Serializable]
    [DataContract]
    public class WorkspaceOptions
    {
        [DataMember]
        public List<MobilePromptData> Filter;

        [DataMember]
        public string FullTextSearchPattern;

        [DataMember]
        public List<MobileSortedField> SortFields;
    }

    [Serializable]
    [DataContract]
    public class MobileSortedField
    {
        [DataMember]
        public string FieldRef;

        [DataMember]
        public string DisplayName;

        [DataMember]
        public MetaDataDefinition.OrderByDirection Direction;

        [DataMember]
        public bool IsActive;
    }
}
