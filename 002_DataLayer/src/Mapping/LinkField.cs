/*
 * A reference to another record, stored as RecID and Category in the name_RecID and name_Category
 * columns. Link adds a transaction link, and Read returns null when no RecID was stored.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Mapping
{
	[Serializable]
	public class LinkField:Field
	{
		public string RecID { get; set; }

		public string Category { get; set; }

        public string Tag { get; set; }

		public LinkField(string recId) {
			RecID = recId;
			Category = null;
            Tag = null;
		}

		public LinkField(string recId, string category, string tag = "") {
			RecID = recId;
			Category = category;
            Tag = tag;
		}

		public void Link(ObjectTransaction transaction, string parentTable, string parentId, string childTable,string relationTag) {
			// One specific child table name is skipped and no link is added for it.
			if(childTable!= "BRADALIN_PriceVariance#")
				transaction.AddLink(true, childTable, RecID, parentTable, parentId, relationTag);
		}

        public override void Read(TableRecord tr) {}

		public static LinkField Read(Record tr, string tableKey, string fieldName) {
			string recId = tr.tf [string.Format("{0}.{1}_RecID",tableKey,fieldName)].GetString();
			// Read always sets Tag to an empty string.
			return string.IsNullOrEmpty (recId) ? null :
				new LinkField (recId,tr.tf [string.Format("{0}.{1}_Category",tableKey,fieldName)].GetString(),"");
		}

		public override void AddFields(Dictionary<string, object> res, string defaultName) {
			string name = GetFieldName (this.GetType(), defaultName);
			res.Add (name + "_RecID", this.RecID);
			// Category "Sales#Order#" loses its trailing '#', and the remaining '#' become '.',
			// giving "Sales.Order".
			res.Add (name + "_Category", this.Category == null ? null : this.Category.TrimEnd(new char[]{'#'}).Replace('#','.'));
		}

		public static void AddFields(ObjectQuery q, string tableKey, string defaultName) {
			q.AddFields(tableKey, GetFields(typeof(LinkField), defaultName));
		}

		/// <summary>
		/// RecID comes first and Category second, matching the ov[0] and ov[1] indexes in
		/// BusinessObject.
		/// </summary>
		public static IEnumerable<string> GetFields(Type type, string defaultName) {
            string name = GetFieldName(type, defaultName);
            return new List<string>() { name + "_RecID", name + "_Category" };
		}

		public override string ToString() {
			return this.RecID;
		}
	}
}
