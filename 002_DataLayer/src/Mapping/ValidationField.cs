/*
 * Pairs a value with a Valid reference, stored in the name and name_Valid columns. Read loads both
 * from table-key-qualified columns, and Link uses Valid as the child record id. GetFields lists
 * the value first and Valid second, the order BusinessObject indexes.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Mapping
{
    [Serializable]
    public class ValidationField : Field
    {
        public String Value { get; set; }
        public String Valid { get; set; }

        public ValidationField(String value, String valid)
        {
            Value = value;
            Valid = valid;
        }

        public override string ToString()
        {
            return this.Value;
        }

        public override void Read(TableRecord tr) {}

        public void Link(ObjectTransaction transaction, String parentTable, String parentId, String childTable,String relationTag)
        {
            // Valid, not Value, is the id of the linked child record.
            transaction.AddLink(true, childTable, Valid, parentTable, parentId, relationTag);
        }
		public static ValidationField Read(Record tr, string tableKey, string fieldName) {
			return new ValidationField (tr.tf [string.Format("{0}.{1}",tableKey,fieldName)].GetString(),
				tr.tf [string.Format("{0}.{1}_Valid",tableKey,fieldName)].GetString());
		}

		public override void AddFields(Dictionary<string, object> res, string defaultName) {
			string name = GetFieldName (this.GetType(), defaultName);
			res.Add (name, this.Value);
			res.Add (name + "_Valid", this.Valid);
		}

        public static IEnumerable<string> GetFields(Type type, string defaultName) {
            string name = GetFieldName(type, defaultName);
            return new List<string>() { name, name + "_Valid" };
        }
    }
}
