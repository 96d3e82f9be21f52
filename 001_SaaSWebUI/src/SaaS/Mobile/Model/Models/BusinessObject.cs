/*
 * Models records on the mobile client and the data needed to save them. A BusinessObject holds
 * Field name/value pairs and named Relationship groups of child objects. GetValue resolves a field
 * reference, including the "[Relationship]Field" form, which returns a value array when the
 * relationship holds several objects. FilteredFieldCondition matches such an array when any of its
 * elements passes. Field raises FieldValueChanged only when its value really changes. Cloning
 * copies the fields and, when deep, recursively the relationships. CurrencyData parses a currency
 * field and its "_Currency" companion into a nullable amount and a code. SaveObjectChange and
 * SaveObjectBatch carry edits and prompt values to a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SaaS.Mobile.Model.Metadata;

namespace SaaS.Mobile.Model.Models {
    [DataContract]
	public class ObjectIdentifier {
		[DataMember]
		public string ObjectType;
		[DataMember]
		public string ObjectId;
		[DataMember]
		public string MasterObjectId;
		[DataMember]
		public string MasterObjectType;
		[DataMember]
		public string RelationshipTag;
        [DataMember]
        public string Rel2Name;
		[DataMember]
		public string LinkDataRecId;
	}

    [DataContract]
    public class SaveObjectChange {
        [DataMember]
        public EditOperator Op;
        [DataMember]
        public ObjectIdentifier ObjectInfo;
        [DataMember]
        public BusinessObject CurrentData;
        [DataMember]
        public List<Field> Values;
        [DataMember]
        public List<Field> OriginalValues;
        [DataMember]
        public List<Field> PureValues;
    }
    /// <summary>
    /// No data contract attributes, so this batch is not part of the serialized contract like its
    /// members are.
    /// </summary>
    public class SaveObjectBatch {
        public List<SaveObjectChange> Changes;
        public List<QuickActionPromptValue> Prompts;
    }

    public class CurrencyData {
        private decimal? _value;
        public decimal? Value => _value;

        private string _code;
        public string Code => _code;

        /// <summary>
        /// Formats with two decimals in the current culture, so 12.5 reads "12.50". A missing value
        /// reads as an empty string.
        /// </summary>
        public string ValueString {
            get {
                if (!_value.HasValue) {
                    return "";
                }

                return _value.Value.ToString("F2");
            }
            set {
                // A successful parse also defaults an empty code to "USD". A failed parse,
                // including null input, clears both the value and the code.
                if (decimal.TryParse(value, out var tempValue)) {
                    _value = tempValue;
                    if (string.IsNullOrEmpty(_code)) {
                        _code = "USD";
                    }

                    return;
                }

                _value = null;
                _code = null;
            }
        }

        public string CodeString {
            get {
                return _code ?? "";
            }
            set {
                _code = value;
            }
        }
    }

    [DataContract]
    [Serializable]
    public class BusinessObject : ICloneable{

        [DataMember]
        public string RecId { get; set; }
        [DataMember]
        public string TableRef { get; set; }
        [DataMember]
        public Field[] Fields { get; set; }
        [DataMember]
        public Relationship[] Relationships { get; set; }
        /// <summary>
        /// Case-insensitive match that returns the first field found. Returns null when Fields is
        /// null or no field matches.
        /// </summary>
        public Field GetField(string fieldRef) {
            return Fields?.FirstOrDefault(fld => fld.Name.Equals(fieldRef, StringComparison.InvariantCultureIgnoreCase));
        }
        /// <summary>
        /// Resolution order: empty references give null, "RecId" maps to the property, bracketed
        /// references go through relationships, and everything else goes through GetField.
        /// </summary>
        public object GetValue(string fieldRef) {
            if (string.IsNullOrEmpty(fieldRef)) {
                return null;
            }
            if (fieldRef.Equals("RecId", StringComparison.InvariantCultureIgnoreCase)) {
                return RecId;
            }
            //look for embedded relationship value
            if (fieldRef.StartsWith("[") && Relationships != null) {
                int indexOfClosingChar = fieldRef.LastIndexOf(']');
                string relationName = fieldRef.Substring(1, indexOfClosingChar - 1);
                string embeddedFieldName = fieldRef.Substring(indexOfClosingChar + 1);
                Relationship relationship = Relationships.FirstOrDefault(r => r.Name == relationName);
                if (relationship != null) {
                    // Exactly one related object gives a plain value. Zero or several objects give
                    // an object array, which may be empty, that callers must test for.
                    if (relationship.BusinessObjects.Length == 1) {
                        return relationship.BusinessObjects[0].GetValue(embeddedFieldName);
                    }
                    List<object> values = new List<object>(relationship.BusinessObjects.Length);
                    foreach (BusinessObject bo in relationship.BusinessObjects) {
                        object value = bo.GetValue(embeddedFieldName);
                        values.Add(value);
                    }
                    return values.ToArray();
                }
                return null;
            }
            Field fld = this.GetField(fieldRef);
            if (fld == null)
                return null;
            return fld.Value;
        }

        /// <summary>
        /// Reads fieldRef and fieldRef + "_Currency". Any exception is swallowed and returns
        /// whatever was filled so far.
        /// </summary>
        public CurrencyData GetCurrencyFieldValue(string fieldRef) {
            CurrencyData retVal = new CurrencyData();
            try {
                object value = GetValue(fieldRef);
                retVal.ValueString = value?.ToString();
                object code = GetValue(fieldRef + "_Currency");
                // Runs after ValueString. With an amount of "10" but no currency field, the "USD"
                // default set there is overwritten with null, so CodeString reads "".
                retVal.CodeString = code?.ToString();
                GetValue(fieldRef + "_CurrencyValid");
            }
            catch (Exception) {
                //don't show prompt for troublesome currency field
            }

            return retVal;
        }

        /// <summary>
        /// Fields are always copied as new Field objects, but their Value references are shared.
        /// Relationships are copied recursively only when deep is true; a shallow clone has none,
        /// not a shared array.
        /// </summary>
        public BusinessObject Clone(bool deep) {
            IEnumerable<Field> fields = Fields?.Select(f => f.Clone());
            Relationship[] rels = null;
            if (deep && Relationships != null) {
                rels = Relationships.Select(r => r.Clone()).ToArray();
            }
            return new BusinessObject {
                RecId = RecId,
                TableRef = TableRef,
                Fields = fields?.ToArray(),
                Relationships = rels
            };
        }
        /// <summary>
        /// The interface form always performs a deep clone.
        /// </summary>
        object ICloneable.Clone() {
            return Clone(true);
        }
        /// <summary>If a given relationship is loaded in object, returns it; else returns null</summary>
        /// <param name="relationshipName">relationship name</param>
        /// <returns>The requested relationship</returns>
        public Relationship GetRelationship(string relationshipName) {
            // Matches names with case-sensitive equality, unlike the case-insensitive lookup in
            // GetField.
            if (this.Relationships == null) {
                return null;
            }
            return this.Relationships.FirstOrDefault(f => f.Name == relationshipName);
        }
    }

	/// <summary>Name value pair of a field name and the field value</summary>
    [DataContract]
    [Serializable]
	public class Field : ICloneable {
		/// <summary>
		/// The field-targeted NonSerialized attribute keeps subscribers out of binary
		/// serialization, and clones start with no handlers.
		/// </summary>
		[field: NonSerialized]
		public event EventHandler<FieldChangeEventArgs> FieldValueChanged;

        [DataMember]
		public string Name { get; set; }

		private object _value;
        [DataMember]
		public object Value {
			get => _value; 
			set {
				// Uses Object.Equals, so assigning a boxed 5 over a boxed 5 raises nothing. The
				// event fires after the new value is stored and carries the old one in its
				// arguments.
				if (!Equals(_value, value)) {
					var oldval = _value;
					_value = value;
					FieldValueChanged?.Invoke(this, new FieldChangeEventArgs(this, oldval));
				}
			}
		}
        public Field Clone() {
            return new Field {
                Name = Name,
                Value = Value,
            };
        }
        object ICloneable.Clone() {
            return Clone();
        }
	}
    public class FieldChangeEventArgs : EventArgs {
		public FieldChangeEventArgs(Field field, object oldValue) {
			this.FieldThatChanged = field;
			this.OldValue = oldValue;
		}
		public Field FieldThatChanged { get; private set; }
		public object OldValue { get; private set; }
	}
    [DataContract]
    [Serializable]
    public class Relationship : ICloneable {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public BusinessObject[] BusinessObjects { get; set; }
        /// <summary>
        /// Builds each child with a deep clone, so the copy shares no BusinessObject with the
        /// original.
        /// </summary>
        public Relationship Clone() {
            var boClone = BusinessObjects.Select(bo => bo.Clone(true));
            return new Relationship {
                Name = this.Name,
                BusinessObjects = boClone.ToArray()
            };
        }
        object ICloneable.Clone() {
            return Clone();
        }
    }
}
