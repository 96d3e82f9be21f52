/*
 * Base class for mapped records. It carries the RecId key and four audit columns, all mapped with
 * BOFieldAttribute, plus an optional InsertFields whitelist. SetNew and SetUpdate stamp the id,
 * login and UTC times from the session. The serialization methods delegate to BusinessObject, and
 * GetInsertTableValues narrows the table values to InsertFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Mapping
{
    [Serializable]
    public class BusinessObjectRecord
    {
        /// <summary>
        /// Excluded from serialization. Null means GetInsertTableValues returns every column.
        /// </summary>
        [NonSerialized]
        public List<string> InsertFields;

        [BusinessObjectIdAttribute("RecId")]
        [BOFieldAttribute(null, null, false)]
        public string RecId { get; set; }

        [BOFieldAttribute(null, null, false)]
        public string CreatedBy { get; set; }

        [BOFieldAttribute(null, null, false)]
        public DateTime? CreatedDateTime { get; set; }

        [BOFieldAttribute(null, null, false)]
        public string LastModBy { get; set; }

        [BOFieldAttribute(null, null, false)]
        public DateTime? LastModDateTime { get; set; }

        /// <summary>
        /// Has no BOFieldAttribute, so the reflection mapping ignores this alias and only RecId is
        /// mapped.
        /// </summary>
        public string strRecId
        {
            get
            {
                return RecId;
            }
            set
            {
                RecId = value;
            }
        }

        /// <summary>
        /// The id key comes from GetIdName. Null audit values become empty strings or the current
        /// UTC time, so every key is always present.
        /// </summary>
        public virtual Dictionary<string, object> GetValues(ISessionContext context = null)
        {
            Dictionary<string, object> res = new Dictionary<string, object>
                                                 {
                                                     { this.GetIdName(context), this.RecId },
                                                     { "CreatedBy", this.CreatedBy ?? String.Empty },
                                                     { "CreatedDateTime", this.CreatedDateTime ?? DateTime.UtcNow },
                                                     { "LastModBy", this.LastModBy ?? String.Empty },
                                                     { "LastModDateTime", this.LastModDateTime ?? DateTime.UtcNow }
                                                 };
            return res;
        }

        /// <summary>
        /// Issues a new id for the session's application and fills both the created and modified
        /// pairs. The two UtcNow reads may differ slightly.
        /// </summary>
        public void SetNew(ISessionContext context)
        {
            RecId = ODB.NewGuid(context.ApplicationID());
            CreatedBy = context.LoginID();
            CreatedDateTime = DateTime.UtcNow;
            LastModBy = context.LoginID();
            LastModDateTime = DateTime.UtcNow;
        }

        public void SetUpdate(ISessionContext context) {
            LastModBy = context.LoginID ();
            LastModDateTime = DateTime.UtcNow;
        }

		/// <summary>
		/// Throws when the class has no BusinessObjectAttribute of its own or its ObjectRef is
		/// empty.
		/// </summary>
		public string GetTableRef() {
			string tableRef = BusinessObject.GetBusinessObjectRef (this);
			if (string.IsNullOrEmpty (tableRef)) {
				throw new ApplicationException (string.Format (
					S._S("Unknown class '{0}'."), GetType().FullName));
			}
			return tableRef;
		}

        /// <summary>
        /// The metadata primary key is used only with a context and the class attribute; otherwise
        /// "RecId".
        /// </summary>
        public string GetIdName(ISessionContext context = null)
        {
            if (context != null)
            {
                object[] attr = this.GetType().GetCustomAttributes(typeof(BusinessObjectAttribute), false);
                if (attr.Length > 0) return BusinessObject.GetPrimaryKey(context, attr);
            }
            return "RecId";
        }

        public Dictionary<string, object> SerializeToDictionary()
        {
            return BusinessObject.GetObjectValues(this);
        }

        public Dictionary<string, object> SerializeToTableValues(ISessionContext context=null)
        {
            return BusinessObject.GetTableValues(this,context);
        }

        public void DeserializeFromDictionary(Dictionary<string, object> data)
        {
            BusinessObject.SetObjectValues(this, data);
        }

        /// <summary>
        /// No context is passed, so the id stays under "RecId", and the audit columns are already
        /// absent from Enumerate's output.
        /// </summary>
        public Dictionary<string, object> GetInsertTableValues()
        {
            Dictionary<string, object> values = this.SerializeToTableValues();
            return FilterValues(values, InsertFields);
        }

        /// <summary>
        /// Filter the dictionary according to passed list of fields.
        /// </summary>
        /// <param name="allowed">(Optional) If null, then no filtering happens.</param>
        private static Dictionary<string, object> FilterValues(Dictionary<string, object> values,
            IList<string> allowed)
        {
            if (allowed != null)
            {
                // Keys are copied first so removal doesn't disturb enumeration. Example: keys A,
                // B, C with allowed [A] leave only A in the same dictionary.
                foreach (string key in new List<string>(values.Keys).Where(key => allowed.IndexOf(key) <= -1))
                {
                    values.Remove(key);
                }
            }
            return values;
        }
    }
}
