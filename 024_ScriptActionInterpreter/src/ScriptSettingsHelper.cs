/*
 * Builds the dictionaries that scripts get as their context, and reads a script job from the
 * integration table. BaseContext puts tenant, locale, server, login, business object and a copy of
 * the arguments under case-insensitive keys. The ToHeatContext overloads add the master object on
 * top of that, and then the validation fields. ToDictionary turns table metadata or a validation
 * object into plain values. GetScriptJob reads one integration row by RecId and takes its settings
 * through ReadSetting, which accepts either a JSON object or an array of Key/Value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace ScriptActionInterpreter
{
    public static class ScriptSettingsHelper
    {
        public static Dictionary<string, object> ToHeatContext(string tenantId, string locale, string serverUrl, string loginId,
            Dictionary<string, object> businessObject, string masterObjectName, IDictionary<string, object> masterObject, IDictionary<string, object> args)
        {
            var context = BaseContext(tenantId, locale, serverUrl, loginId, businessObject, args);
            context["MasterObjectName"] = masterObjectName;
            // Takes a shallow copy, so adding or removing keys in the context never changes the
            // caller's dictionary; a null master object stays null.
            context["MasterObject"] = masterObject == null ? null : new Dictionary<string, object>(masterObject);
            return context;
        }

        /// <summary>
        /// The parameter order differs from the first overload: args comes before the master object
        /// name here, and last there.
        /// </summary>
        public static Dictionary<string, object> ToHeatContext(string tenantId, string locale, string serverUrl, string loginId,
            Dictionary<string, object> businessObject, IDictionary<string, object> args, string masterObjectName, IDictionary<string, object> masterObject,
            Dictionary<string, object> validationList, string validatedFieldTableRef, string validatedField)
        {
            // Starts from the first overload's result, so the validation keys are added to a
            // context that already holds every base and master-object key.
            var context = ToHeatContext(tenantId, locale, serverUrl, loginId, businessObject, masterObjectName, masterObject, args);
            context["ValidationList"] = validationList;
            context["ValidatedFieldTableRef"] = validatedFieldTableRef;
            context["ValidatedField"] = validatedField;
            return context;
        }

        /// <summary>
        /// Null metadata gives null. Fields becomes a list of the keys of the Fields map, or an
        /// empty list when that map is null.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(ITableMetaData businessObject)
        {
            if (businessObject == null)
            {
                return null;
            }

            return new Dictionary<string, object>
            {
                { "TableRef", businessObject.TableRef },
                { "Name", businessObject.Name },
                { "DisplayName", businessObject.DisplayName },
                { "Fields", businessObject.Fields == null ? new List<string>() : businessObject.Fields.Keys.ToList() }
            };
        }

        /// <summary>
        /// Copies the readable, non-indexed properties whose values are null, strings, primitives
        /// or enums. A decimal or DateTime property is dropped, for example, because neither type
        /// counts as primitive. MasterObject and Args are written last, so they replace any
        /// property with exactly those names, because this dictionary compares keys
        /// case-sensitively.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(object validationList, IDictionary<string, object> masterObject, IDictionary<string, object> args)
        {
            var result = new Dictionary<string, object>();
            if (validationList != null)
            {
                foreach (var property in validationList.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                {
                    object value = property.GetValue(validationList);
                    if (value == null || value is string || value.GetType().IsPrimitive || value is Enum)
                    {
                        result[property.Name] = value;
                    }
                }
            }

            result["MasterObject"] = masterObject == null ? null : new Dictionary<string, object>(masterObject);
            result["Args"] = args == null ? null : new Dictionary<string, object>(args);
            return result;
        }

        /// <summary>
        /// An empty id returns null without a query, and so does an id with no row. Only the first
        /// matching row is read. Without a TargetObject setting, an integration named "Orders" gets
        /// the TableRef "Orders#". Settings that are not valid JSON make ReadSetting throw, and the
        /// exception leaves this method.
        /// </summary>
        public static ScriptJob GetScriptJob(IConnection connection, string scriptId)
        {
            if (string.IsNullOrEmpty(scriptId))
            {
                return null;
            }

            // A script job is an integration on an external business object's connection: its settings hold the script
            // ("Script") and the business object it reads into ("TargetObject", else the business object the integration is named after).
            var query = new Query { Connection = connection };
            query.AddTable(new QuerySyntax.Table("Bradalin_def_integration", "i"));
            query.AddFields("i.RecId", "i.Name", "i.Settings");
            query.AddWhere(r => r.tf["i.RecId"] == (DataValue)scriptId);
            foreach (Record r in query)
            {
                string name = r.tf["i.Name"].GetString();
                string settings = r.tf["i.Settings"].GetString();
                return new ScriptJob
                {
                    Id = r.tf["i.RecId"].GetString(),
                    Name = name,
                    TableRef = ReadSetting(settings, "TargetObject") ?? name + "#",
                    Script = ReadSetting(settings, "Script")
                };
            }
            return null;
        }

        /// <summary>
        /// Gives null for empty settings. For an array it takes the Value of the first element
        /// whose Key matches ignoring case, so "script" finds "Script". For an object it looks the
        /// key up by its exact name.
        /// </summary>
        private static string ReadSetting(string settings, string key)
        {
            if (string.IsNullOrEmpty(settings))
            {
                return null;
            }
            var token = Newtonsoft.Json.Linq.JToken.Parse(settings);
            if (token is Newtonsoft.Json.Linq.JArray)
            {
                var pair = token.FirstOrDefault(t => string.Equals((string)t["Key"], key, StringComparison.OrdinalIgnoreCase));
                return pair == null ? null : (string)pair["Value"];
            }
            return (string)token[key];
        }

        /// <summary>
        /// The context compares keys ignoring case, so "tenantid" and "TenantId" reach the same
        /// entry. Args is always a dictionary, empty when args is null. The business object is
        /// stored as given, not copied.
        /// </summary>
        private static Dictionary<string, object> BaseContext(string tenantId, string locale, string serverUrl, string loginId,
            Dictionary<string, object> businessObject, IDictionary<string, object> args)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "TenantId", tenantId },
                { "Locale", locale },
                { "ServerUrl", serverUrl },
                { "LoginId", loginId },
                { "BusinessObject", businessObject },
                { "Args", args == null ? new Dictionary<string, object>() : new Dictionary<string, object>(args) }
            };
        }
    }
}
