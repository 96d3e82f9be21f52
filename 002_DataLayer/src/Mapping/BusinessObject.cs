/*
 * Maps record classes to query columns and value dictionaries through reflection. Members are
 * found by GetMembers: public instance fields, and optionally properties, that carry
 * BOFieldAttribute or whose type derives from Field. Field subtypes expand into several columns
 * through their static GetFields or AddFields methods, called by reflection. Query building
 * (FillObjectQuery, AddToQuery) uses those column names. Fetch reads them back from a Record under
 * a prefix, after a view-permission check per member. Enumerate turns an object into a dictionary
 * for writes, UpdateValues computes a change set, and To converts values, including Nullable
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Permissions;
using System.Linq;
using SharedUtil;
using ServiceManager.Logging;
using System.Collections;
using System.Dynamic;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using DataLayer.Security;

namespace DataLayer.Mapping {
	/// <summary>
	/// FieldName overrides the column name, and a null or empty value falls back to the member name
	/// through Field.GetFieldName. NullValue is substituted whenever a read or written value is
	/// null.
	/// </summary>
	[AttributeUsage (AttributeTargets.Field | AttributeTargets.Property)]
	public class BOFieldAttribute : Attribute
	{
		public string FieldName {
			get ;
			set ;
		}
        public object NullValue
        {
            get;
            set;
        }
		//ForceOriginal if true ,ignors localization for the value of the field, default: false
		public bool ForceOriginal
		{
			get;
			set;
		}
		public BOFieldAttribute(string fieldName = null,object nullValue = null, bool forceOriginal = false)
		{
			FieldName = fieldName;
            NullValue = nullValue;
			ForceOriginal = forceOriginal;
        }
	}
	public class BusinessObject {
        /// <summary>
        /// A single static logger is shared by every call, for the entity lookup failure and denied
        /// field access in Fetch.
        /// </summary>
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();
        /// <summary>
        /// A throwaway instance is created only so its class attribute and mapped members can be
        /// inspected.
        /// </summary>
        public static ObjectTable FillObjectQuery<T>(ObjectQuery q) where T : BusinessObjectRecord, new() {
			return BusinessObject.FillObjectQuery(new T(), q);
		}
        public static ObjectTable FillRelatedObjectQuery<T>(ObjectQuery q, string tableKey, ObjectTable parentTable, 
                string relationShipTag, QueryJoinKind joinKind,System.Linq.Expressions.Expression<System.Func<Record, bool>> condition = null) 
                where T : BusinessObjectRecord, new() {
            return BusinessObject.FillRelatedObjectQuery(new T(), q, tableKey, parentTable, relationShipTag, joinKind,condition);
        }
		/// <summary>
		/// Returns null without adding a table when the class has no BusinessObjectAttribute of its
		/// own or its ObjectRef is empty.
		/// </summary>
		private static ObjectTable FillObjectQuery(BusinessObjectRecord o, ObjectQuery q) {
			string tableRef = BusinessObject.GetBusinessObjectRef (o);
			if (string.IsNullOrEmpty (tableRef)) {
				return null;
			}
			ObjectTable table = q.AddTable (tableRef);
			AddFieldsToQuery (o.GetType (), q, table);
			return table;
		}
        private static ObjectTable FillRelatedObjectQuery(BusinessObjectRecord o, ObjectQuery q, string tableKey, ObjectTable parentTable, 
                string relationShipTag, QueryJoinKind joinKind,System.Linq.Expressions.Expression<System.Func<Record, bool>> condition = null) {
			string tableRef = BusinessObject.GetBusinessObjectRef (o);
			if (string.IsNullOrEmpty (tableRef)) {
				return null;
			}
            // Without a condition a plain related join is added; with one,
            // AddRelatedTableWithCondition also applies the record predicate.
            ObjectTable table = condition == null ? q.AddRelatedTable(tableKey, tableRef, parentTable, relationShipTag, joinKind) : 
                    q.AddRelatedTableWithCondition(tableKey, tableRef, parentTable, relationShipTag, joinKind, condition);
			AddFieldsToQuery (o.GetType (), q, table);
			return table;
		}
        /// <summary>
        /// dboid replaces the "RecId" column name, so a record whose key column is "ContactId"
        /// reads into RecId with dboid "ContactId".
        /// </summary>
        public static T Fetch<T>(Record r, string prefix, ISessionContext sessioncontext, bool fetchLocalizedValues = true,String dboid ="RecId")
				where T : BusinessObjectRecord, new() {
			T o = new T ();
			Fetch (r, o, prefix, fetchLocalizedValues, sessioncontext,dboid);
			return o;
		}
        public static void Fetch(Record r, BusinessObjectRecord o, string prefix, ISessionContext sessioncontext, bool fetchLocalizedValues = true,string dboid ="RecId") {
			Fetch (r, o, prefix, fetchLocalizedValues, sessioncontext,dboid);
		}
        /// <summary>
        /// For each mapped member it checks view rights, expands the member into one or more
        /// columns, reads them from the record and assigns the converted result. Members that are
        /// skipped keep whatever value the instance already had.
        /// </summary>
        private static void Fetch(Record r, BusinessObjectRecord o, string prefix, bool fetchLocalizedValues, 
                ISessionContext sessioncontext ,string dboid){		
			// Prefix "Contact" gives "Contact.", so member Name is read from column
			// "Contact.Name".
			string _prefix = GetFullPrefix (prefix);

			Type type = o.GetType ();

            string entityName = null;
            // If resolving the entity throws, the error is logged and entityName stays null, which
            // forces the prefix-based permission check below.
            try
            {
                entityName = GetBusinessObjectRef(o);
            }
            catch(Exception ex)
            {
                _logger.LogError("DAT-LYR-002500", SubSystemID.DAT, LoggingContext.FromSessionContext(sessioncontext), ex.Message);
            }
            // The constant is read once per fetch. Enhanced per-entity checks apply only when its
            // value is "True" (any case) and an entity name was resolved.
            GlobalConstant gc = GlobalConstants.getGlobalConstantByName("EnableEnhancedObjectPermission", sessioncontext, false);
			foreach (MemberInfo p in GetMembers<BOFieldAttribute> (type, true).ToList<MemberInfo>()) {
				BOFieldAttribute fr;
				string name = GetCorrectedFieldName (p,dboid,out fr);
                if (gc == null || !gc.Value.Equals("True", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entityName))
                {
                    // The permission object is the raw prefix plus "#", e.g. "Contact#". The
                    // dotted _prefix is not used here.
                    if (!Authorization.HasFieldRight(sessioncontext, prefix + "#", name, SecurityRight.View))
                    {
                        continue;
                    }
                }
                else
                {
                    if (!Authorization.HasFieldRight(sessioncontext, entityName, name, SecurityRight.View))
                    {
                        _logger.LogError("DAT-LYR-002501", SubSystemID.DAT, LoggingContext.FromSessionContext(sessioncontext), "View Access Denied for field : "+name + " of Table : "+ entityName);
                        continue;
                    }
                }
                Type memberType = GetMemberType(p);
                List<string> fields;
				// A plain member maps to one column. A Field subtype's static GetFields is
				// invoked, so a CurrencyField member Price yields Price, Price_Currency and
				// Price_CurrencyValid, in that order.
				if (!memberType.IsSubclassOf(typeof(Field))) {				
					fields = new List<string> () { name };
				} else {
					fields = new List<string>(memberType.GetMethod("GetFields").Invoke(null, new object[] { memberType, p.Name }) as IEnumerable<string>);
				}
				// Localized values are used unless the caller turns them off or the member's
				// attribute sets ForceOriginal. Members without the attribute follow the caller's
				// flag alone.
				bool _fetchLocalized = fr == null ? fetchLocalizedValues : (fetchLocalizedValues && !fr.ForceOriginal);
				// Values keep the order of the fields list, which SetPropertyOrFieldValue relies
				// on when it indexes ov[0] and ov[1].
				List<DataValue> ov = (from field in fields select _fetchLocalized ? r.tf [_prefix + field] : r.original_tf [_prefix + field]).ToList ();
				SetPropertyOrFieldValue (o, fr, ov, p, sessioncontext);
			}
		}
        /// <summary>
        /// Only acts on ILocalizable objects. For each field and each language pack value, it reads
        /// the culture-specific column into the translation table, then stores the untranslated
        /// value under an empty culture key.
        /// </summary>
        public static void FetchTranslations(Record r, object o, string prefix, 
            List<string> localizedFields, Dictionary<string,string> supportedLanguagePacks) {
			string _prefix = GetFullPrefix (prefix);
            ILocalizable loc_o = o as ILocalizable;
            if(loc_o != null) {
                TranslationTable tt = loc_o.dctTranslations;
                foreach(string f in localizedFields) {
                    foreach(KeyValuePair<string, string> lang in supportedLanguagePacks){
                        string localized_f = ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(_prefix+f,lang.Value); 
                        tt.SetValue(f, lang.Value,r.tf[localized_f].FetchString());
                    }
                    tt.SetValue(f, string.Empty,r.original_tf[_prefix + f].FetchString());
                }
            }
        }
        /// <summary>
        /// Adds every mapped column, prefixed as in Fetch, to a plain Query.
        /// </summary>
        public static void AddToQuery (Query q, Type t, string prefix) {
			string _prefix = GetFullPrefix (prefix);
			AddFields(t, fields =>
                      q.AddFields(fields.Select(field => _prefix + field).ToList<string>()));
		}
		/// <summary>
		/// Each column goes through AddFieldIfHasViewAccess, so columns the session may not view
		/// are dropped when the query is built.
		/// </summary>
		private static void AddFieldsToQuery(Type t, ObjectQuery q, ObjectTable table) {
			AddFields(t, fields => {
                foreach(string f in fields)
                    q.AddFieldIfHasViewAccess(table.TableKey,f,null,true);
            });
		}
		/// <summary>
		/// Shared expansion for both query builders. A Field subtype contributes its GetFields
		/// list, or nothing if that returns null. Any other member contributes its single column
		/// name.
		/// </summary>
		private static void AddFields(Type t, Action<IEnumerable<string>> addFields) {
			List<MemberInfo> members = GetMembers<BOFieldAttribute>(t, true).ToList<MemberInfo>();
			foreach (MemberInfo m in members) {
				Type type = GetMemberType (m);
				if (type.IsSubclassOf (typeof(Field))) {					
					IEnumerable<string> fields = type.GetMethod ("GetFields").
                        Invoke (null, new object[] { type, m.Name }) as IEnumerable<string>;
					if (fields != null) {
						addFields (fields);
					}
				} else {
                    // Members reaching this branch were selected for carrying BOFieldAttribute, so
                    // index 0 exists.
                    string name = Field.GetFieldName((BOFieldAttribute)m.GetCustomAttributes(typeof(BOFieldAttribute), true)[0], m.Name);
					addFields(new List<string>() { name });
				}
			}
		}
        /// <summary>
        /// Only public fields are visited, and keys are member names rather than column names. Keys
        /// absent from values leave the field unchanged.
        /// </summary>
        public static void SetObjectValues(BusinessObjectRecord o, Dictionary<string, object> values) {
            Type type = o.GetType();
            foreach (MemberInfo p in GetMembers<BOFieldAttribute, SerializableFieldAttribute>(type, false)) {
                string name = p.Name;
                if(values.ContainsKey(name)) {
                    FieldInfo f = type.GetField(name);
                    object v;
                    object o_value = values[name];
                    // A null value becomes 0 for decimal fields and stays null for every other
                    // type.
                    if (o_value == null) 
                    {
                        if (f.FieldType == typeof(Decimal) || f.FieldType.IsSubclassOf(typeof(Decimal)))
                            v = Convert.ToDecimal(0);
                        else
                            v = null;
                    }
                    else {
                       v = To(o_value, f.FieldType);
                    }
                    f.SetValue(o, v);
                }
            }
        }
        /// <summary>
        /// Adds to values each mapped field whose new value differs from the old one and returns
        /// the same dictionary. Only public fields are compared. Dictionary.Add throws if a changed
        /// column name is already present.
        /// </summary>
        public static Dictionary<string, object> UpdateValues(object newObj, object oldObj, Dictionary<string,object> values,ISessionContext context, Func<string> currencyfn)
        {
            //Strategy: find the largest shared type between 2 objects, assume that the objects class hierarchy is linear
            Type newObjType = newObj.GetType();
            Type oldObjType = oldObj.GetType();

            Type largestSharedType;

            // With identical types, or old derived from new, the new type's fields are compared.
            // With new derived from old, only the base fields are compared. Anything else throws.
            if(newObjType == oldObjType || oldObjType.IsSubclassOf(newObjType))
            {
                largestSharedType = newObjType;
            }
            else if(newObjType.IsSubclassOf(oldObjType))
            {
                largestSharedType = oldObjType;
            }
            else
            {
                throw new ApplicationException(S._S("Update failed: {0} and {1} are unrelated",oldObjType.Name,newObjType.Name));
            }

            foreach (MemberInfo p in GetMembers<BOFieldAttribute>(largestSharedType, false))
            {
                BOFieldAttribute fr;
                string name = GetCorrectedFieldName(p, "RecId", out fr);
				if (name == "RecId")
					continue;
                
                FieldInfo f = largestSharedType.GetField(p.Name);
                object newValue = f.GetValue(newObj);

                //record value is null we don't need to insert it
                if (newValue == null)
                    continue;
                    
                object oldValue = f.GetValue(oldObj);

                // Both values are promoted to a common type before ValuesEqual compares them;
                // currencyfn is passed through for currency comparisons.
                DataValue.PromoteToCommonType(ref newValue, ref oldValue, context);
                //if not equal add to values, this goes by reference
                if (!DBDataTypeConversion.ValuesEqual(newValue, oldValue, currencyfn))
                    values.Add(name, newValue);
            }

            return values;
        }
        /// <summary>
        /// Keys are member names and properties are included, as DeserializeFromDictionary expects
        /// back.
        /// </summary>
        public static Dictionary<string,object> GetObjectValues(BusinessObjectRecord o) {
            Dictionary<string,object> dic = new Dictionary<string, object>();
            Enumerate(o, dic.Add, true);            
            return dic;
        }
        /// <summary>
        /// Keys are column names. Given a context and a BusinessObjectAttribute, the id column
        /// takes the metadata primary key name instead of RecId.
        /// </summary>
        public static Dictionary<string, object> GetTableValues(BusinessObjectRecord o, ISessionContext context=null) {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            Enumerate(o, dic.Add, false, context);
            return dic;
        }        
        /// <summary>
        /// Merges column values into an existing dictionary, where duplicate keys throw, then
        /// removes the RecId entry.
        /// </summary>
        public static void AddValues(BusinessObjectRecord o, Dictionary<string, object> values) {
            Enumerate(o, values.Add, false);
            values.Remove("RecId");
        }
        /// <summary>
        /// forObject picks member-name keys (true) or column-name keys (false). In member-name mode
        /// no attribute is looked up, so NullValue substitution only happens for column-name
        /// output.
        /// </summary>
        private static void Enumerate(BusinessObjectRecord obj, Action<string,object> fn, bool forObject, ISessionContext context=null){
            Type type = obj.GetType();
            object[] attr = type.GetCustomAttributes(typeof(BusinessObjectAttribute),true);
            // The primary key comes from metadata only when both a context and the class attribute
            // exist; otherwise "RecId".
            string primaryKey = context != null && attr.Length > 0 ? GetPrimaryKey (context, attr) : "RecId";
            List<MemberInfo> members = GetMembers<BOFieldAttribute, SerializableFieldAttribute>(type, true).ToList<MemberInfo>();
            foreach (MemberInfo m in members) {
                Type type_1 = GetMemberType (m);
                // For a Field subtype, its AddFields method is invoked by reflection into a
                // temporary dictionary, and each entry is forwarded to fn.
                if (type_1.IsSubclassOf (typeof(Field))) {
                    Dictionary<string, object> res = new Dictionary<string, object> ();
                    type_1.GetMethod ("AddFields").Invoke (null, new object[] { res, m.Name });
                    foreach (KeyValuePair<string, object> KVP in res) {
                        fn (KVP.Key, KVP.Value);
                    }
                } else {
                    BOFieldAttribute attribute = null;
                    String key;
                    if (forObject) {
                        key = m.Name;
                    } else {
                        key = GetCorrectedFieldName (m, primaryKey, out attribute);
                    }
                    // The four audit columns are never emitted here, in either mode.
                    if (key != "CreatedBy" && key != "LastModBy" && key != "CreatedDateTime" && key != "LastModDateTime") {
                        fn (key, GetPropertyOrFieldValue(obj, type_1, m, attribute));
                    }
                }
            }
        }       
        
        /// <summary>
        /// Only properties and fields reach this, since GetMembers asks for nothing else.
        /// </summary>
        private static Type GetMemberType(MemberInfo m) {
            return m.MemberType == MemberTypes.Property ? ((PropertyInfo)m).PropertyType : ((FieldInfo)m).FieldType;
        }
        /// <summary>
        /// A null or empty prefix yields no prefix at all, rather than a lone ".".
        /// </summary>
        private static string GetFullPrefix(string prefix) {
            return !string.IsNullOrEmpty (prefix) ? prefix + "." : string.Empty;
        }
        /// <summary>
        /// Inherited attributes are ignored, so a subclass without its own BusinessObjectAttribute
        /// yields null.
        /// </summary>
        public static string GetBusinessObjectRef(object o) {
            object[] attr = o.GetType().GetCustomAttributes(typeof(BusinessObjectAttribute),false);
            return attr.Length > 0 ? ((BusinessObjectAttribute)attr[0]).ObjectRef : null;
        }
        /// <summary>
        /// Looks up the table metadata for the first attribute's ObjectRef and returns its primary
        /// key field name. A null or empty array yields null.
        /// </summary>
        public static string GetPrimaryKey(ISessionContext context, object[] ta){
            return ta == null || ta.Length == 0 ? null : 
                Meta.Readonly.Get<ITableMetaData>(((BusinessObjectAttribute)ta[0]).ObjectRef, context).PrimaryKeyFieldRef;         
        }
        /// <summary>
        /// Uses the first BOFieldAttribute, searching inherited declarations. Example: member RecId
        /// with dboid "OrderId" returns "OrderId"; a member whose attribute names "Amt" returns
        /// "Amt".
        /// </summary>
        private static string GetCorrectedFieldName(MemberInfo m, String dboid, out BOFieldAttribute attribute) {
        	object[] attributes = m.GetCustomAttributes(typeof(BOFieldAttribute),true);
        	attribute = attributes.Length > 0 ? (BOFieldAttribute)attributes[0] : null;
            String name = Field.GetFieldName(attribute, m.Name);
			    if (name == "RecId" && dboid!="RecId")
			    	name = dboid;
            return name; 
        }
        /// <summary>
        /// A member matches if it carries T (inherited lookup) or its type strictly derives from
        /// Field. A member typed exactly as Field does not match on type.
        /// </summary>
        private static IEnumerable<MemberInfo> GetMembers<T>(Type type, bool includeProperties = false) {
            return type.FindMembers(
                (includeProperties ? MemberTypes.Field | MemberTypes.Property : MemberTypes.Field), 
                BindingFlags.Instance | BindingFlags.Public, ((rm, o) => 
                    rm.IsDefined(typeof(T), true) ||GetMemberType(rm).IsSubclassOf(typeof(Field))), null);
        }       
        /// <summary>
        /// Same as GetMembers&lt;T&gt;, but also matches T1; T1 is checked without inheritance.
        /// </summary>
        private static IEnumerable<MemberInfo> GetMembers<T, T1>(Type type, bool includeProperties = false) {
            return type.FindMembers(
                (includeProperties ? MemberTypes.Field | MemberTypes.Property : MemberTypes.Field), 
                BindingFlags.Instance | BindingFlags.Public, ((rm, o) => 
                	rm.IsDefined(typeof(T), true) || 
                    rm.IsDefined(typeof(T1), false) || GetMemberType(rm).IsSubclassOf(typeof(Field))), null);
        }     
        /// <summary>
        /// Returns null for Field-typed members. Otherwise it reads the value, applies the
        /// attribute's NullValue when the value is null, or converts the value to the member type
        /// through To.
        /// </summary>
        private static object GetPropertyOrFieldValue(object obj, Type memberType, MemberInfo m, BOFieldAttribute attribute )
        {
            Type type = obj.GetType();
            //Not a Custom Field
            if (!memberType.IsSubclassOf(typeof(Field)))
            {
                object returnValue;
                if (m.MemberType == MemberTypes.Property)
                    returnValue = type.GetProperty(m.Name).GetValue(obj);
                else
                    returnValue = type.GetField(m.Name).GetValue(obj);
           
                // NullValue only applies when an attribute was passed in, which happens in
                // column-name mode.
                if (attribute != null && returnValue == null && attribute.NullValue != null)
                {
                    if (memberType == typeof(Decimal) || memberType.IsSubclassOf(typeof(Decimal)))
                        returnValue = Convert.ToDecimal(attribute.NullValue);
                    else
                        returnValue = attribute.NullValue;
                }
                else
                {
                    returnValue = To(returnValue, memberType);
                }
                return returnValue;
            }
            return null;
        }
		/// <summary>
		/// ov holds the column values in GetFields order. Field subtypes other than the three
		/// handled here are assigned null.
		/// </summary>
		private static void SetPropertyOrFieldValue(object o, BOFieldAttribute fr, List<DataValue> ov,MemberInfo p, ISessionContext sessioncontext){
			object v = null;
			Type valueType = GetMemberType (p);
			if (valueType.IsSubclassOf (typeof(Field))) {
				// For a currency, ov[0] is the amount and ov[1] the currency code. A null amount
				// takes NullValue when one is set; otherwise it is parsed from the string form.
				if (valueType == typeof(CurrencyField)) {
                    Decimal amt;
                    if (fr != null && ov[0].IsNull() && fr.NullValue != null)
                    {
                        amt = Convert.ToDecimal(fr.NullValue);
                    }
                    else
                    {
                        amt = Convert.ToDecimal(ov[0].GetString());
                    }
                    v = new CurrencyField (amt, ov [1].GetString (), sessioncontext);
				}
				if (valueType == typeof(LinkField)) {
					v = new LinkField (ov [0].GetString (), ov [1].GetString (), "");
				}
				if (valueType == typeof(ValidationField)) {
					v = new ValidationField (ov [0].GetString (), ov [1].GetString ());
				}
			} else {
                // For plain members, a null database value becomes NullValue when one is
                // configured; otherwise the raw value is converted to the member's type.
                if (fr != null && ov[0].IsNull() && fr.NullValue != null)
                {
                    if (valueType == typeof(Decimal) || valueType.IsSubclassOf(typeof(Decimal)))
                        v = Convert.ToDecimal(fr.NullValue);
                    else
                        v = fr.NullValue;
                }
                else
                {
                    v = (To(ov[0].GetValue(), valueType));
                }
			}				
			// Properties are set through InvokeMember with SetProperty, and fields through
			// FieldInfo.SetValue.
			if (p.MemberType == MemberTypes.Property) {
				o.GetType().InvokeMember(p.Name, System.Reflection.BindingFlags.SetProperty, null, o, new object[] {
					v
				});
			} else {
				o.GetType().GetField(p.Name).SetValue(o, v);
			}
		}
        /// <summary>
        /// For Nullable targets, null or whitespace input gives null, e.g. To("", typeof(int?)) is
        /// null and To("5", typeof(int?)) is boxed 5. Other targets go straight to
        /// Convert.ChangeType.
        /// </summary>
        public static object To(object obj, Type t)
        {
            Type u = Nullable.GetUnderlyingType(t);
            if (u != null)
            {
                return (obj == null || string.IsNullOrWhiteSpace(obj.ToString())) ? null : Convert.ChangeType(obj, u);
            }
            return Convert.ChangeType(obj, t);
        }
    }
}
