/*
 * Defines the data contracts for mobile actions that may need user input before they run. An
 * ActionMetaData, or a QuickActionResult returned after a save, holds a list of MobilePromptData.
 * Each entry pairs a form control with a QuickActionPromptValue that holds the entered value and
 * the field it targets. Both classes report NeedsPrompt from that list, so null and empty lists
 * mean the same thing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SaaS.Mobile.Model.Metadata {

    [DataContract]
    [Serializable]
    public class ActionMetaData {
        [DataMember]
        public string ActionId { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public List<MobilePromptData> PromptData { get; set; }
        /// <summary>
        /// Not serialized and computed on each read, so it always matches PromptData: true only
        /// when the list is non-null and has at least one entry.
        /// </summary>
        [IgnoreDataMember]
        public bool NeedsPrompt {
            get { return this.PromptData != null && this.PromptData.Count > 0; }
        }
    }

    /// <summary>
    /// Adds prompt data to the save result, so a quick action whose save still needs input can send
    /// the prompts back. Unlike the other types here it is not marked Serializable.
    /// </summary>
    [DataContract]
    public class QuickActionResult : SaaS.Mobile.Model.ServiceProxies.SaveBusinessObjectResult {
        [DataMember]
        public List<MobilePromptData> PromptData;
        [IgnoreDataMember]
        public bool NeedsPrompt {
            get { return this.PromptData != null && this.PromptData.Count > 0; }
        }
    }

    [DataContract]
    [Serializable]
    public class MobilePromptData {
        [DataMember]
        public FormControlMetadata Control;
        [DataMember]
        public QuickActionPromptValue Value;
        [DataMember]
        public bool Hidden;
        /// <summary>
        /// With the data contract serializer, members without an Order come first in alphabetical
        /// order, and this one follows them. IsRequired = false lets older payloads without it
        /// deserialize, with Required left false.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public bool Required;
    }

    [DataContract]
    [Serializable]
    public class QuickActionPromptValue {
        [DataMember]
        public string ActionId;
        [DataMember]
        public string Label;
        [DataMember]
        public string Value;
        [DataMember]
        public string FieldName;
        [DataMember]
        public string FieldType;
        [DataMember]
        public string RecId;
        [DataMember]
        public string ObjectType;
        [DataMember]
        public string ValidList;
        /// <summary>
        /// Resets only the entered value and keeps the field, label and list information, so the
        /// prompt can be shown again empty.
        /// </summary>
        public virtual void Clear() {
            this.Value = null;
        }
        /// <summary>
        /// Maps a null value to an empty string, so display code never receives null.
        /// </summary>
        public override string ToString() {
            return Value == null ? "" : Value;
        }
        /// <summary>
        /// Copies in the opposite direction to its name: all eight fields of this instance
        /// overwrite those of the argument, which must not be null.
        /// </summary>
        public virtual void Fill(QuickActionPromptValue promptValue) {
            promptValue.ActionId = this.ActionId;
            promptValue.Label = this.Label;
            promptValue.FieldName = this.FieldName;
            promptValue.FieldType = this.FieldType;
            promptValue.ObjectType = this.ObjectType;
            promptValue.ValidList = this.ValidList;
            promptValue.Value = this.Value;
            promptValue.RecId = this.RecId;
        }
    }
}
