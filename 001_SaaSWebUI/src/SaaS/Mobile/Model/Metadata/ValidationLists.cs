/*
 * Holds validation list data exchanged with the mobile client. A MobileValidationList names a list
 * and the FilteredFieldCondition entries that narrow it. Its loaded rows arrive in
 * MobileValidationListValues as raw object arrays, with HasMore set when further rows exist.
 * GetData wraps each row as a ValidationListDataRecord, whose positions are store value, display
 * value and an optional record id. The internal comparer treats two records as equal when their
 * store and display values match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using SaaS.Mobile.Model.Models;

namespace SaaS.Mobile.Model.Metadata {
    /// <summary>Represents a validation list of a template instance and set of fields based on which the validationlist is going to be loaded
    /// </summary>
    [DataContract]
    [System.Serializable]
    public class MobileValidationList {
        [DataMember]
        public string Name;

        [DataMember]
        public List<FilteredFieldCondition> FilterFields;

        /// <summary>
        /// Not serialized: a list with a null or empty FilterFields has no condition tying it to
        /// other field values.
        /// </summary>
        [IgnoreDataMember]
        public bool IsConstantValidationList {
            get {
                return FilterFields == null || FilterFields.Count == 0;
            }
        }
    }

    [DataContract]
    [Serializable]
    public class MobileValidationListValues {
        [DataMember]
        public List<object[]> Data;

        [DataMember]
        public string[] FieldNames;

        [DataMember]
        public bool HasMore;

        /// <summary>
        /// Builds new wrapper records on each call, and the rows themselves are shared with Data. A
        /// null Data yields an empty list rather than null.
        /// </summary>
        public List<ValidationListDataRecord> GetData() {
            if (Data == null) {
                return new List<ValidationListDataRecord>(0);
            }
            return this.Data.Select(arr => new ValidationListDataRecord(arr)).ToList();
        }
    }

    /// <summary>Represents a field of an object that has a validation list
    /// </summary>
    [DataContract]
    [Serializable]
    public class MobileValidatedField {
        [DataMember]
        public string Name;

        [DataMember]
        public string ValidationList;
    }

    [DataContract]
    [Serializable]
    public class ValidationListDataRecord {
        /// <summary>
        /// Positional layout: index 0 is the store value, index 1 the display value, and index 2,
        /// when present, the record id. The accessors below rely on this order.
        /// </summary>
        [DataMember]
        public object[] values;

        /// <summary>
        /// Kept local to the client and excluded from the data contract, so it is lost after a
        /// serialization round trip.
        /// </summary>
        [IgnoreDataMember]
        public BusinessObject BusinessObject;

        public ValidationListDataRecord() {
        }
        /// <summary>
        /// Adds the third slot only when recId is non-null, so the array has length 2 or 3. RecId
        /// relies on that length.
        /// </summary>
        public ValidationListDataRecord(object storeValue, object displayValue, string recId) {
            if (recId != null) {
                values = new object[] { storeValue, displayValue, recId };
            } else {
                values = new object[] { storeValue, displayValue };
            }
        }
        public ValidationListDataRecord(object storeValue, object displayValue, string recId, BusinessObject businessObject) :
            this(storeValue, displayValue, recId) {
            this.BusinessObject = businessObject;
        }
        public ValidationListDataRecord(object[] values) {
            this.values = values;
        }
        [IgnoreDataMember]
        public object StoreValue {
            get { return values[0]; }
        }
        [IgnoreDataMember]
        public object DisplayValue {
            get { return values[1]; }
        }
        [IgnoreDataMember]
        public string RecId {
            // Derives the id from the array length. For example, {5, "Five"} gives null, while {5,
            // "Five", 42} gives "42" through invariant conversion.
            get { return values.Length < 3 ? null : Convert.ToString(values[2], CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// Compares records by store and display value only, so rows that differ only in record id or
    /// attached object count as duplicates.
    /// </summary>
    internal class ValidationListDataRecordEqualityComparer : IEqualityComparer<ValidationListDataRecord> {
        private ValidationListDataRecordEqualityComparer() {
        }

        public bool Equals(ValidationListDataRecord x, ValidationListDataRecord y) {
            // Covers the same reference and the case where both are null. The next line then
            // handles a single null.
            if (Object.Equals(x, y)) return true;
            if (x == null || y == null) return false;
            return Object.Equals(x.StoreValue, y.StoreValue) && Object.Equals(x.DisplayValue, y.DisplayValue);
        }

        public int GetHashCode(ValidationListDataRecord obj) {
            if (obj == null) return 0;
            int storeHash = obj.StoreValue != null ? obj.StoreValue.GetHashCode() : 0;
            int displayHash = obj.DisplayValue != null ? obj.DisplayValue.GetHashCode() : 0;
            // XOR of the two hashes. For example, integer store and display values both equal to 3
            // give 3 ^ 3 = 0, the same hash as two null values.
            return storeHash ^ displayHash;
        }

        /// <summary>
        /// The private constructor leaves this shared instance as the only one. The comparer holds
        /// no state.
        /// </summary>
        public static readonly ValidationListDataRecordEqualityComparer Instance = new ValidationListDataRecordEqualityComparer();
    }
}
