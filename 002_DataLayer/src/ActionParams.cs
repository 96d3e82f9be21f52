/*
 * Declares plain data carriers for actions on grids, forms and fields, and for saving, commanding
 * and attaching object records. Apart from a ToString override and field initialisers, they have
 * no behaviour: public mutable fields with no constructors, filled and read by other code.
 * GridActionParams extends FormActionParams, so a grid action carries every form field plus its
 * selected records.
 */
using System;
using System.Collections.Generic;
using SaaS.Shared;
using MetaDataDefinition.Revisions.R1;
namespace DataLayer
{
    /// <summary>
    /// Each of the three scopes stays null until a caller assigns it; nothing here requires exactly
    /// one to be set.
    /// </summary>
    public class ActionParams
    {
        public GridActionParams GridParams;
        public FormActionParams FormParams;
        public FieldActionParams FieldParams;
    }
    public class FormActionParams
    {
        public string actionId;
        /// <summary>
        /// Only this list is created up front, so callers can add form names directly; promptFields
        /// and every other collection here start as null and need a check before use.
        /// </summary>
        public List<string> formNames = new List<string>();
        public string objectId;
        public DataModel clientData;
        public SerializableDictionary<string, object> userParams;
        public List<PromptField> promptFields;
        public bool isnew;
        public string originalRecId;
        public string actualObjectType;
        public string masterObjectType;
        public string masterObjectId;
        public string relationshipTag;
        public string formParamsRel2Name;
    }
    public class PromptException : Exception
    {
        /// <summary>
        /// Starts with the result of PromptData.CreateNullPromptData instead of the field default,
        /// so a thrower that never assigns it still passes that value on.
        /// </summary>
        public PromptData PromptData = PromptData.CreateNullPromptData();
    }
    public class GridActionParams : FormActionParams
    {
        /// <summary>
        /// Each entry pairs a record id with its object type, so one grid action can cover rows of
        /// different types.
        /// </summary>
        public List<TypedGroupObjectReference> recordIds;
    }

    public class TypedGroupObjectReference
    {
        public string RecordId;
        public string ObjectType;
    }
    public class PromptField
    {
        public string PromptValue;
        public string FieldName;
        public string EmailFieldName;
        public int columnIndex;
        public string ActionId;
        public string Label;
        public string FieldType;
        public string ObjectType;
    }
    public class SaveDataItem
    {
        public string op;
        public string objectId;
        public string objectType;
        public SerializableDictionary<string, object> values;
        public SerializableDictionary<string, int> valuesOrder;
        public SerializableDictionary<string, object> pureValues;
        public SerializableDictionary<string, object> originalValues;
        public SerializableDictionary<string, object> pureOriginalValues;
        public SerializableDictionary<string, bool> forceAutoFill;
        public DataModel currentData;
        public string masterObjectType;
        public string masterObjectId;
        public string relationshipTag;
        public string opKind;
        public string saveItemRel2Name;
        public string saveItemLinkDataRecID;
        public SerializableDictionary<string, string> attachementCacheIds;
        public SerializableDictionary<string, string> uploadedImageIds;
        public List<string> textFields;
    }
    public class ObjectFieldValue
    {
        public string Name;
        public object Value;
    }
    public class LinkEntry
    {
        public string Action;
        public string Relation;
        public string RelatedObjectType;
        public string RelationshipName;
        public string RelatedObjectId;
        public List<SearchCondition> SearchCriteria;
    }
    public class ObjectCommandDataFieldValue
    {
        public string Name;
        public string Value;
        public byte[] BinaryData;
        public string HtmlValue;
        public override string ToString()
        {
            // The ?? binds tighter than ?:, so binary data wins over Value: Name "Photo" with
            // bytes gives "Photo == (binary)", while Name "Title" with no bytes and a null Value
            // gives "Title == null".
            return string.Format("{0} == {1}", Name, (BinaryData != null ? "(binary)" : Value ?? "null"));
        }
    }
    public class ObjectCommandData
    {
        public string ObjectId;
        public string ObjectType;
        public List<ObjectCommandDataFieldValue> Fields;
        public List<LinkEntry> LinkToExistent;
    }
    public class ObjectAttachmentCommandData
    {
        public string ObjectId;
        public string ObjectType;
        public string relationshipTag;
        public string hostName;
        public string fileName;
        public string URL;
        public byte[] fileData;
        /// <summary>
        /// Nullable but initialised to false, so it is false unless set; readers must still handle
        /// an explicit null.
        /// </summary>
        public bool? ForceSaveInDatabase = false;
    }
    public class FieldActionParams
    {
        public string DataType;
        /// <summary>
        /// These consts are accessed through the type, as FieldActionParams.EmailData, and give two
        /// possible DataType values.
        /// </summary>
        public const string EmailData = "EmailData";
        public const string Dictionary = "Dictionary";
        public Dictionary<string, Object> Data;
    }
}
