/*
 * Carries one prompt's definition and value between prompt resolvers and the code that shows or
 * fills prompts. Factory methods build three kinds of prompt: new client prompts with IsNewPrompt
 * true, prompts copied from a PromptField, and the null prompt that resolvers return when nothing
 * is found. IsNullPrompt recognises the null prompt by its empty identifying strings. Equality and
 * hashing use the same seven strings: label, action id, action and prompt object ids and types,
 * and field name. Value and display settings therefore play no part when prompts are compared or
 * used as keys.
 */
using System;
using SaaS.Shared;

namespace DataLayer
{
    public sealed class PromptData : IEquatable<PromptData>
    {
        public class FieldInfo
        {
            public string FieldName { get; set; }
            public string FieldType { get; set; }
            public int FieldLength { get; set; }

            public FieldInfo()
            {
            }
        }

        /// <summary>
        /// IsNewPrompt and IsHtmlPrompt can only be set through a constructor, so this one leaves
        /// both false.
        /// </summary>
        public PromptData()
        {
            IsNewPrompt = false;
        }

        /// <summary>
        /// isOpen becomes IsNewPrompt and hasMore becomes IsHtmlPrompt.
        /// </summary>
        public PromptData(bool isOpen, bool hasMore = false)
        {
            IsNewPrompt = isOpen;
            IsHtmlPrompt = hasMore;
        }

        public static PromptData CreateNewClientPrompt(
            string fieldName = null,
            string fieldType = null,
            string actionObjectType = null,
            string actionObjectId = null,
            string promptObjectType = null,
            string promptObjectId = null,
            string actionId = null,
            object value = null,
            string label = null,
            bool hidden = false,
            string validList = null,
            bool required = false)
        {
            // The result is always marked as a new prompt; any argument left out stays null or
            // false.
            return new PromptData(true)
            {
                FieldName = fieldName,
                FieldType = fieldType,
                ActionObjectType = actionObjectType,
                ActionObjectId = actionObjectId,
                PromptObjectType = promptObjectType,
                PromptObjectId = promptObjectId,
                ActionId = actionId,
                Value = value,
                Label = label,
                Hidden = hidden,
                ValidList = validList,
                Required = required
            };
        }

        public static PromptData CreateNewClientPrompt(string fieldName, string fieldType, string actionObjectType, string actionObjectId,
            string actionParentObjectRelationship, string actionParentObjectRecId, string actionId, object defaultValue, string promptLabel,
            bool required, bool password, string validList)
        {
            // Reuses the first overload with prompt object type and id set to null and Hidden
            // false, then fills the members that overload has no parameter for. defaultValue
            // therefore ends up in both Value and DefaultValue.
            var prompt = CreateNewClientPrompt(fieldName, fieldType, actionObjectType, actionObjectId, null, null, actionId, defaultValue, promptLabel, false, validList, required);
            prompt.DefaultValue = defaultValue;
            prompt.Password = password;
            prompt.ActionParentObjectRelationship = actionParentObjectRelationship;
            prompt.ActionParentObjectRecId = actionParentObjectRecId;
            return prompt;
        }

        public static PromptData FromPromptField(PromptField promptField)
        {
            // Built with the parameterless constructor, so IsNewPrompt stays false, and only six
            // members are copied.
            return new PromptData
            {
                FieldName = promptField.FieldName,
                FieldType = promptField.FieldType,
                PromptObjectType = promptField.ObjectType,
                ActionId = promptField.ActionId,
                Label = promptField.Label,
                Value = promptField.PromptValue,
            };
        }

        public string Label { get; set; }
        public string ActionParentObjectRelationship { get; set; }
        public string ActionParentObjectRecId { get; set; }
        public string ActionId { get; set; }
        public string ActionObjectId { get; set; }
        public string PromptObjectId { get; set; }
        public string ActionObjectType { get; set; }
        public string PromptObjectType { get; set; }
        public object Value { get; set; }
        public string ValidList { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public int FieldLength { get; set; }
        public int Precision { get; set; }
        public int FieldAreaWidth { get; set; }
        public int FieldAreaHeight { get; set; }
        public bool Password { get; set; }
        public bool Required { get; set; }
        public object DefaultValue { get; set; }
        public bool Hidden { get; set; }
        public bool IsNewPrompt { get; private set; }
        public bool IsHtmlPrompt { get; private set; }
        public bool IsStoredPrompt { get; set; }
        public bool IsMultiline { get; set; }
        public bool IsFixedLength { get; set; }
        public short FixedLength { get; set; }
        public bool IsCurrency { get; set; }
        public int PromptBoxHeight { get; set; }
        public int PromptBoxWidth { get; set; }
        public string PromptName { get; set; }
        public string ObjectName { get; set; }
        public string DisplayFieldName { get; set; }
        public string DiffFieldName { get; set; }
        public bool OnlyFromList { get; set; }
        public bool RePrompt { get; set; }
        public string Constraints { get; set; }
        public string DefaultValueExpression { get; set; }
        public SerializableDictionary<string, string> RePromptData { get; set; }
        public string PureValues { get; set; }

        /// <summary>
        /// True when action object id, prompt object type, field name and valid list are all null
        /// or empty. Label, Value and the other members are not checked.
        /// </summary>
        public bool IsNullPrompt()
        {
            return string.IsNullOrEmpty(ActionObjectId)
                   && string.IsNullOrEmpty(PromptObjectType)
                   && string.IsNullOrEmpty(FieldName)
                   && string.IsNullOrEmpty(ValidList);
        }

        public static PromptData CreateNullPromptData()
        {
            // Leaves every string null, so IsNullPrompt returns true for the result.
            return new PromptData(false);
        }

        public override bool Equals(object other)
        {
            if ((other == null))
                return false;

            // This is a reference identity check, since the class defines no == operator.
            if (this == other)
                return true;

            var otherAs = other as PromptData;
            // Any argument that is not a PromptData compares unequal.
            return otherAs != null && this.Equals(otherAs);
        }

        public bool Equals(PromptData other)
        {
            if (other == null)
            {
                return false;
            }

            if (this == other)
                return true;

            // Uses ordinal string comparison, where two nulls compare equal.
            return string.Equals(this.Label, other.Label)
                   && string.Equals(this.ActionId, other.ActionId)
                   && string.Equals(this.ActionObjectId, other.ActionObjectId)
                   && string.Equals(this.PromptObjectId, other.PromptObjectId)
                   && string.Equals(this.ActionObjectType, other.ActionObjectType)
                   && string.Equals(this.PromptObjectType, other.PromptObjectType)
                   && string.Equals(this.FieldName, other.FieldName);
        }

        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                // Each step multiplies by 397 and XORs in the next field's hash, with null
                // counting as 0. Two prompts that differ only in Value get the same hash, which
                // keeps hashing consistent with Equals.
                return ((((((((((((this.Label != null ? this.Label.GetHashCode() : 0)*397)
                           ^ (this.ActionId != null ? this.ActionId.GetHashCode() : 0))*397)
                         ^ (this.ActionObjectId != null ? this.ActionObjectId.GetHashCode() : 0))*397)
                       ^ (this.PromptObjectId != null ? this.PromptObjectId.GetHashCode() : 0))*397)
                       ^ (this.ActionObjectType != null ? this.ActionObjectType.GetHashCode() : 0))*397)
                       ^ (this.PromptObjectType != null ? this.PromptObjectType.GetHashCode() : 0))*397)
                       ^ (this.FieldName != null ? this.FieldName.GetHashCode() : 0);
            }
        }
    }
}
