using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using Newtonsoft.Json;
using SaaS.Mobile.Model.Models;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Class holding the information about business objects data structure and values.
    /// </summary>
    [DataContract, Serializable]
    public class BusinessObjectTable
    {
        /// <summary>
        /// TableRef of the BusinessObjects.
        /// </summary>
        [DataMember]
        public string TableRef;

        /// <summary>
        /// Enumeration of the fields of the BusinessObjects.
        /// </summary>
        [DataMember]
        public Dictionary<string, int> Fields;

        /// <summary>
        /// BusinessObjects data itself.
        /// </summary>
        [DataMember]
        public List<Object[]> Data;

        [IgnoreDataMember]
        internal Dictionary<string, int> indexByRecId;

        /// <summary>
        /// Relationships of the BusinessObjects.
        /// </summary>
        [DataMember]
        public Dictionary<string, RelationshipTable> Relationships;
        
        /// <summary>
        /// The index of the RecId field.
        /// </summary>
        private const int RecIdIndex = 0;
        /// <summary>
        /// This will initialize new instance.
        /// </summary>
        public BusinessObjectTable()
        {
            Fields = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            Fields.Add("RecId", RecIdIndex);
        }

        /// <summary>
        /// Adds a business object to the table
        /// </summary>
        /// <param name="businessObject">The business object.</param>
        /// <param name="checkForExisting">Whether an already stored item with the same recid should be searched in the table and updated.</param>
        /// <returns></returns>
        public int Add(BusinessObject businessObject, bool checkForExisting)
        {
            // add fields
            // search by recId & update
            bool search = businessObject.Fields.Length != Fields.Count - 1 || checkForExisting;
            object[] dest = null;
            int index = -1;
            if(indexByRecId == null)
            {
                indexByRecId = new Dictionary<string, int>();
            }
            bool insert;
            if(!search)
            {
                dest = new object[Fields.Count];
                dest[RecIdIndex] = businessObject.RecId;
                for(int j = 1; j < businessObject.Fields.Length + 1; j++)
                {
                    dest[j] = businessObject.Fields[j-1].Value;
                }
                Data.Add(dest);
                index = Data.Count - 1;
                indexByRecId[businessObject.RecId] = index;
                return index;
            }
            var origCount = Fields.Count;
            foreach(var f in businessObject.Fields)
            {
                if(!Fields.ContainsKey(f.Name))
                {
                    Fields[f.Name] = Fields.Count;
                }
            }
            if(!indexByRecId.TryGetValue(businessObject.RecId, out index))
            {
                index = -1;
            }
            if(index < 0)
            {
                dest = new object[Fields.Count];
                dest[RecIdIndex] = businessObject.RecId;
                Data.Add(dest);
                index = Data.Count - 1;
                indexByRecId[businessObject.RecId] = index;
                insert = true;
            }
            else
            {
                insert = true;
                dest = Data[index];
                if(dest.Length < Fields.Count)
                {
                    var t = new object[Fields.Count];
                    Array.Copy(dest, t, dest.Length);
                    dest = t;
                    Data[index] = dest;
                }
            }
            // insert
            if(insert)
            {
                foreach(var f in businessObject.Fields)
                {
                    var pos = Fields[f.Name];
                    dest[pos] = f.Value;
                }
            }
            return index;
        }

        /// <summary>
        /// Creates a business object from the data object.
        /// </summary>
        /// <param name="index">The index (number of the row in the data)</param>
        /// <returns></returns>
        public BusinessObject CreateObjectFromData(int index)
        {
            var values = Data[index];
            return CreateObjectFromData(values);
        }
        
        /// <summary>
        /// Creates a business object from the data object.
        /// </summary>
        /// <param name="values">The collection of data values.</param>
        /// <returns></returns>
        public BusinessObject CreateObjectFromData(object[] values)
        {
            var businessObject = new BusinessObject { TableRef = TableRef };
            var fields = new List<Field>(Fields.Count);
            foreach (var field in Fields)
            {
                var fieldName = field.Key;
                var pos = field.Value;
                if (pos < values.Length)
                {
                    var val = values[pos];
                    switch (pos)
                    {
                        case RecIdIndex:
                            businessObject.RecId = (string)val;
                            break;
                        default:
                            fields.Add(new Field {Name = fieldName, Value = val});
                            break;
                    }
                }
            }
            businessObject.Fields = fields.ToArray();
            return businessObject;
        }
    }


    /// <summary>
    /// Class holding the information about relationships between records in rows.
    /// </summary>
    [DataContract, Serializable]
    public class RelationshipTable
    {
        /// <summary>
        /// Index of the row followed by index of the related row.
        /// </summary>
        [DataMember]
        public List<int[]> Indexes;
    }
}
